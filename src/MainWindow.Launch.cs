using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MCLauncher.Core;

namespace MCLauncher;

public partial class MainWindow
{
    // ============================ 日志 ============================

    private static string LogFilePath => AppPaths.LogFile;

    /// <summary>写一行日志（文件 + 日志框）；GameLauncher 与安装器从其他线程调用，统一切回界面线程。</summary>
    private void AppendLog(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => AppendLog(message));
            return;
        }
        WriteLogFile(message);
        RtbLog.Document.Blocks.Add(BuildLogParagraph(message));
        // 只保留最近 MaxLogBlocks 行，长时间运行的游戏输出不会把日志框拖慢
        if (++_logBlockCount > MaxLogBlocks)
        {
            RtbLog.Document.Blocks.Remove(RtbLog.Document.Blocks.FirstBlock);
            _logBlockCount--;
        }
        if (_logAutoScroll) RtbLog.ScrollToEnd();
    }

    // ============================ 版本 ============================

    private void OnVersionSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // 重新绑定列表时选中项会变成 null，或就是已选的版本（SelectVersion / RefreshVersions 会自己显示）
        if (LstVersions.SelectedItem is not VersionItem item || ReferenceEquals(item, _selected)) return;
        _selected = item;
        ShowVersion(item);
    }

    private void ShowVersion(VersionItem item)
    {
        foreach (var i in _versionItems) i.IsSelected = ReferenceEquals(i, item);
        LstVersions.Items.Refresh();
        TxtLaunchVersion.Text = item.Title;
        var v = item.Version;
        TxtSettingsVersionInfo.Text = $"{v.Id} · {item.TypeText} · {item.Loader} · 需要 Java {v.RequiredJavaMajor}\n{v.VersionDir}";
        UpdateLaunchSummary();
        CheckGameUpdateAsync(item);
    }

    private void UpdateLaunchSummary()
    {
        if (TxtLaunchSummary == null) return;
        if (_selected == null) { TxtLaunchSummary.Text = ""; return; }
        var p = _selected.Profile;
        var javaText = !string.IsNullOrWhiteSpace(p.JavaPath) ? p.JavaPath
            : AutoJava(_selected.Version.RequiredJavaMajor) is { } j ? $"Java {j.MajorVersion}" : "未找到 Java";
        var memory = ProfileMemoryMb(p, int.TryParse(TxtMemory.Text.Trim(), out var m) ? m : 2048);
        var online = LaunchOnline(p);
        var account = online ? "正版 " + (_account?.Name ?? "未登录") : "离线 " + ResolvePlayerName();
        TxtLaunchSummary.Text = $"{_selected.Title} · {_selected.Loader} · {javaText} · {memory} MB · {account}";
    }

    /// <summary>版本设置的登录方式优先；未设置时跟随主页所选模式。</summary>
    private bool LaunchOnline(VersionProfile p) => p.LoginMode switch
    {
        "微软正版登录" => true,
        "离线登录" => false,
        _ => !IsOffline
    };

    /// <summary>Java 自动时：所选 Java 低于版本要求，就换成列表里第一个满足要求的（列表从新到旧）。</summary>
    private JavaInfo? AutoJava(int requiredMajor)
    {
        var java = CmbJava.SelectedItem as JavaInfo;
        if (java == null || java.MajorVersion >= requiredMajor) return java;
        return CmbJava.Items.OfType<JavaInfo>().FirstOrDefault(j => j.MajorVersion >= requiredMajor) ?? java;
    }

    /// <summary>版本设置的内存：1 自动（本机一半，至少 1024 MB，同 UpdateProfileMemoryUi）/ 2 手动 / 其余跟随全局。</summary>
    private static int ProfileMemoryMb(VersionProfile p, int globalMb)
    {
        var totalMb = (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024);
        if (totalMb <= 0) totalMb = 8192;
        return p.MemoryMode switch { 1 => Math.Max(1024, totalMb / 2), 2 => p.MemoryMb, _ => globalMb };
    }

    // ============================ 头像与账号 ============================

    private void UpdateAvatar()
    {
        // TextChanged 可能在 InitializeComponent 期间触发，那时控件还没齐
        if (ImgAvatar == null || BtnModeOffline == null || TxtPlayer == null) return;
        var name = ResolvePlayerName();
        var size = AvatarPixelSize();
        var key = $"{IsOffline}|{name}|{size}";
        if (key == _avatarKey) return;

        BitmapSource? skin = null;
        if (!IsOffline)
            skin = _skinAvatar;
        else if (_settings.OfflineSkinLookup && !_offlineSkins.TryGetValue(name, out skin) && _skinChecked.Add(name))
        {
            // 每个名字只查一次：先读缓存，没有再联网
            var cached = SkinLookup.LoadCached(name);
            if (cached != null) skin = KeepOfflineSkin(name, cached, size);
            else _ = FetchOfflineSkinAsync(name, size);
        }
        ImgAvatar.Source = skin ?? AvatarGenerator.Create(name, size);
        _avatarKey = key;
    }

    private BitmapSource? KeepOfflineSkin(string name, byte[] png, int size)
    {
        BitmapSource? skin = AvatarGenerator.CreateFromSkin3D(png, size) ?? AvatarGenerator.CreateFromSkin(png, size);
        if (skin != null) _offlineSkins[name] = skin;
        return skin;
    }

    private async Task FetchOfflineSkinAsync(string name, int size)
    {
        // 新的查询取消上一个
        _skinLookupCts?.Cancel();
        var cts = _skinLookupCts = new CancellationTokenSource();
        try
        {
            var png = await SkinLookup.FetchAsync(name, cts.Token);
            if (png == null || KeepOfflineSkin(name, png, size) == null) return;
            _avatarKey = null;
            UpdateAvatar();
        }
        catch (OperationCanceledException) { _skinChecked.Remove(name); } // 被取消的名字下次还能再查
        catch { /* 查不到皮肤：保留按名字生成的头像 */ }
    }

    /// <summary>头像在屏幕上的设备像素大小，按它生成位图不会被拉伸发糊。</summary>
    private int AvatarPixelSize()
    {
        var width = double.IsNaN(ImgAvatar.Width) ? ImgAvatar.ActualWidth : ImgAvatar.Width;
        if (width <= 0) width = 88;
        return (int)Math.Ceiling(width * VisualTreeHelper.GetDpi(this).DpiScaleX);
    }

    private void UpdateAvatarActions(bool hovering)
    {
        if (BtnSwitchAccount == null) return;
        BtnSwitchAccount.Visibility = hovering && _canSwitchAccount ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnAvatarMouseEnter(object sender, MouseEventArgs e) => UpdateAvatarActions(true);
    private void OnAvatarMouseLeave(object sender, MouseEventArgs e) => UpdateAvatarActions(false);

    /// <summary>正版登录与「切换账号」：打开设备码登录窗口。</summary>
    private void OnLogin(object sender, RoutedEventArgs e)
    {
        var window = new MicrosoftLoginWindow { Owner = this };
        if (window.ShowDialog() != true || window.Account == null) return;
        ApplyAccount(window.Account);
        AppendLog("[正版] 登录成功：" + window.Account.Name);
    }

    private void OnForgetOfflineName(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string name }) return;
        _offlineNames = OfflineAccountStore.Forget(name);
        RefreshOfflineNameList();
    }

    // ============================ 提示条：游戏与启动器更新 ============================

    private void ShowTip(string text, string? actionText, Action? action)
    {
        TxtTip.Text = text;
        BtnTipAction.Content = actionText;
        BtnTipAction.Visibility = action == null ? Visibility.Collapsed : Visibility.Visible;
        _tipAction = action;
        TipBar.Visibility = Visibility.Visible;
    }

    private void HideUpdateTip()
    {
        TipBar.Visibility = Visibility.Collapsed;
        _tipAction = null;
    }

    private void OnTipAction(object sender, RoutedEventArgs e)
    {
        var action = _tipAction;
        HideUpdateTip();
        action?.Invoke();
    }

    private void OnCloseTip(object sender, RoutedEventArgs e) => HideUpdateTip();

    private void OnCheckLauncherUpdate(object sender, RoutedEventArgs e) => CheckLauncherUpdateAsync(true);

    /// <summary>新的正式版（或快照）没装过且还没提示过时，提示去下载；检查失败不打扰。</summary>
    private async void CheckGameUpdateAsync(VersionItem item)
    {
        if (!_settings.NotifyReleaseUpdate && !_settings.NotifySnapshotUpdate) return;
        try
        {
            var latest = await VersionManifest.FetchLatestAsync(_settings.VersionListSource);
            // 等待期间又选了别的版本：交给那一次检查
            if (!ReferenceEquals(item, _selected)) return;
            bool Installed(string? id) => id == null || _versions.Any(v => v.Id == id || v.BaseVersion == id);
            string? newId = null;
            if (_settings.NotifyReleaseUpdate && !Installed(latest.Release)) newId = latest.Release;
            else if (_settings.NotifySnapshotUpdate && !Installed(latest.Snapshot)) newId = latest.Snapshot;
            if (newId == null || newId == _lastUpdateTipVersionId) return;
            _lastUpdateTipVersionId = newId;
            ShowTip($"Minecraft {newId} 已发布", "去下载", () => OnOpenDownload(this, new RoutedEventArgs()));
        }
        catch { }
    }

    private async void CheckLauncherUpdateAsync(bool manual)
    {
        try
        {
            if (Updater.HasPending)
            {
                // 已下载好的更新：比当前新才提示重启，否则丢弃
                var pending = Updater.PendingVersion;
                if (Version.TryParse(pending, out var v) && v > Updater.CurrentVersion) { OfferLauncherRestart(pending); return; }
                Updater.DiscardPending();
            }
            _updateFeed = Updater.LoadFeed();
            if (_updateFeed == null)
            {
                if (manual) AppendLog("[提示] 程序目录下没有 update.json，无法检查更新。");
                return;
            }
            _pendingUpdate = await Updater.CheckAsync(_updateFeed);
            if (_pendingUpdate == null)
            {
                if (manual) AppendLog($"[提示] 当前已是最新版本（{Updater.CurrentVersionText}）。");
                return;
            }
            ShowTip($"启动器新版本 {_pendingUpdate.Version} 可用", "下载更新", DownloadLauncherUpdate);
        }
        catch (Exception ex) { if (manual) AppendLog("[错误] 检查更新失败：" + ex.Message); }
    }

    private async void DownloadLauncherUpdate()
    {
        if (_pendingUpdate == null || _updateFeed == null) return;
        var info = _pendingUpdate;
        try
        {
            ShowTip($"正在下载新版本 {info.Version}…", null, null);
            var progress = new Progress<double>(p => TxtTip.Text = $"正在下载新版本 {info.Version}… {p:0}%");
            await Updater.DownloadAsync(info, _updateFeed, progress, CancellationToken.None);
            AppendLog($"[下载] 启动器新版本 {info.Version} 已下载。");
            OfferLauncherRestart(info.Version);
        }
        catch (Exception ex)
        {
            HideUpdateTip();
            AppendLog("[错误] 下载更新失败：" + ex.Message);
        }
    }

    private void OfferLauncherRestart(string version) =>
        ShowTip($"新版本 {version} 已下载，点击重启更新", "重启更新", () =>
        {
            if (Updater.ApplyPendingAndRestart()) Close();
            else AppendLog("[错误] 应用更新失败，请重新下载。");
        });

    // ============================ OptiFine ============================

    /// <summary>OptiFine 当作模组：取该游戏版本最新构建放进 modsDir；不产生新版本，返回 null。</summary>
    private async Task<string?> InstallOptiFineAsync(string mcVersionId, string modsDir)
    {
        try
        {
            var api = "https://bmclapi2.bangbang93.com/optifine/" + mcVersionId;
            // BMCLAPI 按 OptiFine 下载页的顺序列出（新的在前），取第一项
            var build = (JsonNode.Parse(await VersionManifest.Http.GetStringAsync(api)) as JsonArray)?.FirstOrDefault();
            if (build == null)
            {
                AppendLog($"[警告] OptiFine 没有适用于 {mcVersionId} 的版本，已跳过。");
                return null;
            }
            string type = (string)build["type"]!, patch = (string)build["patch"]!, fileName = (string)build["filename"]!;
            Directory.CreateDirectory(modsDir);
            AppendLog($"[下载] OptiFine {type} {patch}");
            var bytes = await VersionManifest.Http.GetByteArrayAsync($"{api}/{type}/{patch}");
            await File.WriteAllBytesAsync(CombineInsideDir(modsDir, fileName), bytes);
            AppendLog($"[安装] OptiFine 已放入 {modsDir}");
        }
        catch (Exception ex)
        {
            AppendLog($"[警告] OptiFine 安装失败：{ex.Message}");
        }
        return null;
    }

    // ============================ 启动 ============================

    /// <summary>版本设置覆盖全局选项（只覆盖填了的项）。</summary>
    private void ApplyProfileLaunchSettings(LaunchOptions options)
    {
        var p = options.Profile;
        if (!string.IsNullOrWhiteSpace(p.JavaPath)) options.JavaExe = p.JavaPath;
        options.MaxMemoryMb = ProfileMemoryMb(p, options.MaxMemoryMb);
        options.MinMemoryMb = Math.Min(512, options.MaxMemoryMb / 2);
        if (!string.IsNullOrWhiteSpace(p.GameWidth)) options.GameWidth = p.GameWidth;
        if (!string.IsNullOrWhiteSpace(p.GameHeight)) options.GameHeight = p.GameHeight;
        if (!string.IsNullOrWhiteSpace(p.ExtraJvmArgs)) options.ExtraJvmArgs = (options.ExtraJvmArgs + " " + p.ExtraJvmArgs).Trim();
        options.AutoServer = p.AutoServer;
        if (p.Isolated != null) options.Isolated = p.Isolated.Value;
        options.WindowTitle = string.IsNullOrWhiteSpace(p.WindowTitle) ? _settings.GameWindowTitle : p.WindowTitle;
        options.CustomInfo = string.IsNullOrWhiteSpace(p.CustomInfo) ? _settings.CustomInfo : p.CustomInfo;
    }

    private async void OnLaunch(object sender, RoutedEventArgs e)
    {
        SetLogVisible(true);
        if (_selected == null) { AppendLog("[错误] 请先选择一个版本。"); return; }
        TxtLogStage.Text = "正在检查启动设置…";
        var options = BuildLaunchOptions();
        if (options == null) { TxtLogStage.Text = "启动失败"; return; }
        var version = _selected.Version;
        options.PreLaunchCommand = _settings.PreLaunchCommand;
        options.ProcessPriority = _settings.ProcessPriority;
        options.AutoChineseLanguage = _settings.AutoChineseLanguage;

        var online = LaunchOnline(options.Profile);
        if (online)
        {
            if (_account == null) { AppendLog("[错误] 正版登录需要先登录微软账号。"); TxtLogStage.Text = "启动失败"; return; }
            (options.PlayerName, options.AccessToken, options.Uuid, options.UserType) = (_account.Name, _account.AccessToken, _account.Uuid, "msa");
        }
        else
            (options.AccessToken, options.Uuid, options.UserType) = (null, null, null);

        var required = version.RequiredJavaMajor;
        if (string.IsNullOrWhiteSpace(options.Profile.JavaPath) && AutoJava(required) is { } java)
        {
            if (java.MajorVersion < required) AppendLog($"[警告] {version.Id} 需要 Java {required}，没有找到满足要求的 Java。");
            else if (java.Path != options.JavaExe) AppendLog($"[提示] {version.Id} 需要 Java {required}，已改用 {java}");
            options.JavaExe = java.Path;
        }

        if (_settings.OptimizeBeforeLaunch)
        {
            // 先回收启动器自己的内存，再把工作集交还系统
            TxtLogStage.Text = "正在释放内存…";
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            using var self = Process.GetCurrentProcess();
            SetProcessWorkingSetSize(self.Handle, -1, -1);
        }

        try
        {
            TxtLogStage.Text = "正在启动游戏…";
            AppendLog($"==== 启动 {version.Id}（{options.PlayerName}）====");
            await _launcher.LaunchAsync(version, options);
            TxtLogStage.Text = "游戏已启动";
            if (!online)
            {
                _offlineNames = OfflineAccountStore.Remember(options.PlayerName);
                RefreshOfflineNameList();
            }
            // 启动后：1 最小化，2 关闭启动器
            if (_settings.LauncherVisibility == 1) WindowState = WindowState.Minimized;
            else if (_settings.LauncherVisibility == 2) Close();
        }
        catch (Exception ex)
        {
            TxtLogStage.Text = "启动失败";
            AppendLog("[错误] 启动失败：" + ex.Message);
        }
    }

    [DllImport("kernel32.dll")]
    private static extern bool SetProcessWorkingSetSize(IntPtr process, nint minimum, nint maximum);
}
