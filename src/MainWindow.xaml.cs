/*
 * Code-behind for the launcher's main window: the constructor loads the saved settings, offline
 * names, cached Microsoft account and game folder list, then the Loaded handler refreshes
 * versions, Java and the avatar and tries to restore the Microsoft sign-in. The folder list drives
 * TxtMcDir, and choosing a folder reloads that folder's versions. Offline or online mode is kept
 * in the two mode buttons' Tag values, and each mode switch rewrites _accessToken and _uuid
 * together. Account restore refreshes an expired token, and if that fails it drops back to showing
 * the sign-in button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using MCLauncher.Core;
using WpfMessageBox = System.Windows.MessageBox;

namespace MCLauncher;

public partial class MainWindow : Window
{
    private VersionItem? _selected;
    private FolderItem? _currentFolder;
    private CancellationTokenSource? _downloadCts;
    private string? _accessToken;
    private string? _uuid;
    private readonly GameLauncher _launcher = new();
    private List<RemoteVersion> _downloadVersions = [];
    private List<RemoteVersion> _remoteVersions = [];
    private List<string> _offlineNames = [];
    /// <summary>
    /// Keys are compared ignoring case, so "Steve" and "steve" share one cached skin entry.
    /// </summary>
    private readonly Dictionary<string, System.Windows.Media.Imaging.BitmapSource> _offlineSkins = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _skinChecked = new(StringComparer.OrdinalIgnoreCase);
    private AppSettings _settings = new();
    private MsaAccount? _account;
    private System.Windows.Media.Imaging.BitmapSource? _skinAvatar;
    private string? _skinOwner;
    private string? _avatarKey;
    private bool _refreshingAccount;
    private bool _canSwitchAccount;
    private CancellationTokenSource? _skinLookupCts;
    private bool _applyingSettings;
    private bool _uiReady;
    private MsaAccount? _cachedAccount;
    private System.Windows.Threading.DispatcherTimer? _launcherSizeTimer;
    private int _dlLoadingDepth;
    private List<ModVersionItem> _detailVersions = [];
    private string? _communitySearchedType;
    private const int PageSize = 20;
    private int _page;
    private long _totalHits;
    private bool _suppressSearchOptions;
    private ModrinthItem? _detailItem;
    private int _extraBuildRequest;
    private System.Windows.Threading.DispatcherTimer? _windowHintTimer;
    private bool _updatingMemory;
    private System.Action? _tipAction;
    private UpdateFeed? _updateFeed;
    private UpdateInfo? _pendingUpdate;
    private readonly bool _logAutoScroll = true;
    private string _lastUpdateTipVersionId = "";
    private const int MaxLogBlocks = 2000;
    private int _logBlockCount;
    private VersionItem? _pendingDelete;
    private string? _editingVersionId;
    private CancellationTokenSource? _installCts;
    private List<MinecraftVersion> _versions = [];
    private List<VersionItem> _versionItems = [];
    private List<FolderItem> _folders = [];

    public MainWindow()
    {
        // Runs before AppSettingsStore.Load so the settings are read from the migrated layout.
        AppPaths.MigrateLegacyLayout();
        _settings = AppSettingsStore.Load();
        InitializeComponent();
        _launcher.OnLog += AppendLog;
        Closed += (_, _) => BackgroundMusic.Stop();

        _offlineNames = OfflineAccountStore.Load();
        // Guarantees at least one offline name, so SetOfflineMode always has a first name to put
        // in TxtPlayer.
        if (_offlineNames.Count == 0)
            _offlineNames.Add("Steve");
        RefreshOfflineNameList();

        _cachedAccount = MicrosoftAccountStore.Load();
        ModrinthApi.SetSource(_settings.CommunitySource);
        ApplyPersonalizeSettings();
        // Must be set before LoadFolders, which reads TxtMcDir both to pick the current folder and
        // to seed an empty folder list.
        TxtMcDir.Text = DetectDefaultMinecraftDir();
        InitMemorySettings();
        // The window always starts in offline mode; it switches to online only if
        // RestoreAccountAsync finds a saved account that prefers online.
        SetOfflineMode();
        LoadFolders();

        Loaded += async (_, _) =>
        {
            if (_settings.Animations)
            {
                RootGrid.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    });
            }
            RefreshVersions();
            RefreshJava();
            UpdateAvatar();
            UpdateLaunchSummary();
            // Passing false means the saved PreferOnline flag decides whether online mode is
            // entered.
            await RestoreAccountAsync(false);
            CheckLauncherUpdateAsync(false);
        };
    }

    private void LoadFolders()
    {
        var paths = VersionProfileStore.LoadFolders();
        string current = TxtMcDir.Text.Trim();
        // With no saved folders, the directory already in TxtMcDir becomes the only entry; it is
        // not written to the store here.
        if (paths.Count == 0 && !string.IsNullOrWhiteSpace(current))
            paths.Add(current);

        _folders = paths.Select(p => new FolderItem { Path = p }).ToList();
        LstFolders.ItemsSource = _folders;
        // Matching ignores case and falls back to the first folder; with an empty list
        // _currentFolder stays null and nothing is selected.
        _currentFolder = _folders.FirstOrDefault(f => string.Equals(f.Path, current, StringComparison.OrdinalIgnoreCase))
                         ?? _folders.FirstOrDefault();
        if (_currentFolder != null)
            LstFolders.SelectedItem = _currentFolder;
    }

    private void OnFolderChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LstFolders.SelectedItem is not FolderItem folder) return;
        // Ignores re-selection of the active folder, which also covers the selection made during
        // LoadFolders.
        if (ReferenceEquals(_currentFolder, folder)) return;
        _currentFolder = folder;
        TxtMcDir.Text = folder.Path;
        // The previous selection belonged to the old folder, so it is cleared before versions are
        // reloaded.
        _selected = null;
        RefreshVersions();
        RefreshJava();
    }

    private void OnAddFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择 Minecraft 游戏文件夹" };
        if (dialog.ShowDialog() != true) return;
        AddFolder(dialog.FolderName);
    }

    private void AddFolder(string path)
    {
        // Picking the versions folder itself is mapped to its parent, e.g.
        // "C:\Games\.minecraft\versions\" becomes "C:\Games\.minecraft".
        string dir = path.TrimEnd('\\', '/');
        if (string.Equals(Path.GetFileName(dir), "versions", StringComparison.OrdinalIgnoreCase))
            dir = Path.GetDirectoryName(dir) ?? dir;

        // Duplicates are checked after that normalisation and ignoring case, so
        // "C:\Games\.minecraft" and "c:\games\.minecraft\versions" count as the same folder.
        if (_folders.Any(f => string.Equals(f.Path, dir, StringComparison.OrdinalIgnoreCase)))
        {
            AppendLog("[提示] 该文件夹已在列表中。");
            return;
        }

        var item = new FolderItem { Path = dir };
        _folders.Add(item);
        VersionProfileStore.SaveFolders(_folders.Select(f => f.Path));
        // List<T> raises no change notifications, so the source is cleared and reassigned to make
        // the list show the new entry.
        LstFolders.ItemsSource = null;
        LstFolders.ItemsSource = _folders;
        // Selecting the new item fires OnFolderChanged, which makes it the active folder and
        // reloads its versions and Java.
        LstFolders.SelectedItem = item;
        AppendLog("已添加文件夹：" + dir);
    }

    private void OnImportModpack(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择整合包文件夹（.minecraft / PCL 实例目录）" };
        if (dialog.ShowDialog() != true) return;
        // An imported modpack folder is registered exactly like a game folder, including the
        // versions-folder and duplicate handling in AddFolder.
        AddFolder(dialog.FolderName);
    }

    private static string DetectDefaultMinecraftDir()
    {
        // Prefers .minecraft under the roaming application data folder; if that does not exist,
        // falls back to .minecraft beside the executable without creating it.
        string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
        if (!Directory.Exists(appData))
            return Path.Combine(AppContext.BaseDirectory, ".minecraft");
        return appData;
    }

    /// <summary>
    /// Mode is read back from the Tag that SetOfflineMode and SetOnlineMode write, not from any
    /// checked state.
    /// </summary>
    private bool IsOffline => BtnModeOffline.Tag as string == "on";

    private void SetOfflineMode()
    {
        BtnModeOffline.Tag = "on";
        BtnModeOnline.Tag = null;
        BtnModeOffline.Background = ModeAccent;
        BtnModeOffline.BorderBrush = ModeAccent;
        BtnModeOffline.Foreground = System.Windows.Media.Brushes.White;
        BtnModeOnline.ClearValue(Control.BackgroundProperty);
        BtnModeOnline.ClearValue(Control.BorderBrushProperty);
        BtnModeOnline.ClearValue(Control.ForegroundProperty);

        BtnLogin.Visibility = Visibility.Collapsed;
        PlayerNameBar.Visibility = Visibility.Visible;
        BtnOfflineNames.Visibility = Visibility.Visible;
        // Offline mode has no account to switch, so the avatar actions are recomputed with
        // switching turned off.
        _canSwitchAccount = false;
        UpdateAvatarActions(AvatarHost?.IsMouseOver ?? false);
        TxtLoginState.Text = "离线登录：仅本地可用，不能进正版服务器";
        TxtPlayer.IsReadOnly = false;
        // Both credentials are cleared so an earlier Microsoft sign-in does not carry over into
        // offline mode.
        _accessToken = null;
        _uuid = null;

        string? first = _offlineNames.FirstOrDefault();
        // Any name typed earlier is replaced with the first saved offline name whenever offline
        // mode is entered.
        if (!string.IsNullOrWhiteSpace(first) && !string.Equals(TxtPlayer.Text, first, StringComparison.Ordinal))
            TxtPlayer.Text = first;
        UpdateAvatar();
    }

    private void SetOnlineMode()
    {
        BtnModeOnline.Tag = "on";
        BtnModeOffline.Tag = null;
        BtnModeOnline.Background = ModeAccent;
        BtnModeOnline.BorderBrush = ModeAccent;
        BtnModeOnline.Foreground = System.Windows.Media.Brushes.White;
        BtnModeOffline.ClearValue(Control.BackgroundProperty);
        BtnModeOffline.ClearValue(Control.BorderBrushProperty);
        BtnModeOffline.ClearValue(Control.ForegroundProperty);

        // An account signed in this session wins over the one loaded from the store at startup.
        var account = _account ?? _cachedAccount;
        BtnLogin.Content = "正版登录";
        // The sign-in button is hidden as soon as any account is known, even one not yet
        // refreshed.
        BtnLogin.Visibility = account == null ? Visibility.Visible : Visibility.Collapsed;
        PlayerNameBar.Visibility = Visibility.Collapsed;
        BtnOfflineNames.Visibility = Visibility.Collapsed;
        _canSwitchAccount = account != null;
        UpdateAvatarActions(AvatarHost?.IsMouseOver ?? false);
        TxtLoginState.Text = account != null
            ? "正版登录：" + account.Name
            : "微软正版登录：点击下方按钮用微软账号登录";
        TxtPlayer.IsReadOnly = true;

        if (account == null)
        {
            _accessToken = null;
            _uuid = null;
        }
        else
        {
            _accessToken = account.AccessToken;
            _uuid = account.Uuid;
            if (!string.Equals(TxtPlayer.Text, account.Name, StringComparison.Ordinal))
                TxtPlayer.Text = account.Name;
        }
        UpdateAvatar();
    }

    private void OnSelectOfflineMode(object sender, RoutedEventArgs e)
    {
        SetOfflineMode();
        RememberPreferOnline(false);
        UpdateLaunchSummary();
    }

    private async void OnSelectOnlineMode(object sender, RoutedEventArgs e)
    {
        SetOnlineMode();
        UpdateLaunchSummary();
        RememberPreferOnline(true);
        // force is true, so restore is attempted even when the saved account had PreferOnline off.
        await RestoreAccountAsync(true);
    }

    /// <summary>
    /// Only touches the store when a saved account exists and its flag actually changes.
    /// </summary>
    private static void RememberPreferOnline(bool online)
    {
        var account = MicrosoftAccountStore.Load();
        if (account == null || account.PreferOnline == online) return;
        account.PreferOnline = online;
        MicrosoftAccountStore.Save(account);
    }

    private async Task RestoreAccountAsync(bool force = false)
    {
        // Skips when a refresh is already running or an account is already active, so repeated
        // clicks start no second sign-in.
        if (_refreshingAccount || _account != null) return;
        var cached = _cachedAccount ?? MicrosoftAccountStore.Load();
        if (cached == null) return;
        _cachedAccount = cached;
        if (!force && !cached.PreferOnline) return;
        // A forced call comes from the online button, which has already switched modes.
        if (!force)
            SetOnlineMode();

        _refreshingAccount = true;
        TxtLoginState.Text = "正在自动登录微软账号…";
        try
        {
            // Only an expired account triggers a network refresh; otherwise the cached token is
            // reused as is.
            var account = cached.IsExpired
                ? await MicrosoftAuth.RefreshAsync(cached, default)
                : cached;
            // keepPreference keeps the stored PreferOnline value instead of forcing it on.
            ApplyAccount(account, true);
            AppendLog("[正版] 自动登录成功：" + account.Name);
        }
        catch (Exception ex)
        {
            // The saved account can no longer be refreshed: dropping it brings back the sign-in
            // button and clears its expired token, so it is not used for launching.
            _cachedAccount = null;
            SetOnlineMode();
            TxtLoginState.Text = "自动登录失败，请点击「正版登录」重新登录";
            AppendLog("[警告] 微软自动登录失败：" + ex.Message);
        }
        finally
        {
            // Cleared in finally so a failed refresh does not block later restore attempts.
            _refreshingAccount = false;
        }
    }

    private void ApplyAccount(MsaAccount account, bool keepPreference = false)
    {
        // An interactive sign-in marks the account as preferring online, so the next start
        // restores it automatically.
        if (!keepPreference)
            account.PreferOnline = true;
        _account = account;
        _cachedAccount = account;
        _accessToken = account.AccessToken;
        _uuid = account.Uuid;
        // The cached skin is reset only when the UUID changes, so re-applying the same account
        // keeps its avatar and skips reloading the skin below.
        if (!string.Equals(_skinOwner, account.Uuid, StringComparison.OrdinalIgnoreCase))
        {
            _skinAvatar = null;
            _skinOwner = account.Uuid;
            _avatarKey = null;
        }
        SetOnlineMode();
        TxtPlayer.Text = account.Name;
        MicrosoftAccountStore.Save(account);
        UpdateAvatar();
        UpdateLaunchSummary();
        // The skin is fetched only when the account has a skin URL and no avatar is held yet; the
        // call is not awaited.
        if (!string.IsNullOrWhiteSpace(account.SkinUrl) && _skinAvatar == null)
            LoadSkinAsync(account);
    }

    /// <summary>
    /// For example uuid "abc" maps to skin-abc.png in SkinDir, and a blank uuid maps to
    /// skin-local.png.
    /// </summary>
    private static string SkinCachePath(string uuid) =>
        Path.Combine(AppPaths.SkinDir, "skin-" + (string.IsNullOrWhiteSpace(uuid) ? "local" : uuid) + ".png");
}
