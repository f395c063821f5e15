/*
 * Implements the launcher's settings page: it loads the saved `_settings` into the controls,
 * writes control changes back, and applies their side effects (music, backdrop, community source,
 * update tips, avatar). ApplyPersonalizeSettings must run first. Until it sets `_uiReady`, every
 * guarded handler returns without saving, and `_applyingSettings` stops the change events its own
 * control updates raise from writing half-filled state. Each change handler copies its group of
 * controls into `_settings` and calls AppSettingsStore.Save. The page also clears the skin cache,
 * exports and imports the settings files, and runs the memory slider with its usage bar and the
 * offline player-name picker.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using MCLauncher.Core;

namespace MCLauncher;

public partial class MainWindow
{
    /// <summary>
    /// Fills every settings control from `_settings`, then sizes the window, enables the handlers,
    /// and applies the backdrop, music and maximized state.
    /// </summary>
    private void ApplyPersonalizeSettings()
    {
        // ChkAnimations is null before the XAML controls exist, so the method does nothing that
        // early.
        if (ChkAnimations == null) return;
        // While this flag is set, the change events raised by the control updates below return
        // early and save nothing.
        _applyingSettings = true;
        ChkAnimations.IsChecked = _settings.Animations;
        ChkStartMaximized.IsChecked = _settings.StartMaximized;
        ChkOfflineSkin.IsChecked = _settings.OfflineSkinLookup;
        // Out-of-range stored indexes are clamped to the items present. For example, BackdropIndex
        // 9 with four items selects index 3, and -1 selects 0.
        CmbBackdrop.SelectedIndex = Math.Clamp(_settings.BackdropIndex, 0, CmbBackdrop.Items.Count - 1);
        ChkMusic.IsChecked = _settings.MusicEnabled;
        // Track titles are added only when the list is empty, so a second call after an import
        // does not duplicate them.
        if (CmbMusicTrack.Items.Count == 0)
            foreach (var track in BackgroundMusic.Tracks) CmbMusicTrack.Items.Add(track.Title);
        CmbMusicTrack.SelectedIndex = BackgroundMusic.NormalizeTrack(_settings.MusicTrack);
        SldMusicVolume.Value = Math.Clamp(_settings.MusicVolume, 0, 100);
        // The label reads the slider rather than `_settings`, so it shows the clamped value.
        TxtMusicVolume.Text = ((int)SldMusicVolume.Value).ToString();
        CmbIsolation.SelectedIndex = _settings.IsolateAllVersions ? 1 : 0;
        CmbVisibility.SelectedIndex = Math.Clamp(_settings.LauncherVisibility, 0, 2);
        CmbPriority.SelectedIndex = Math.Clamp(_settings.ProcessPriority, 0, 3);
        // Any stored preset other than 1 is shown as the standard preset, with the custom size
        // panel hidden.
        CmbWindowPreset.SelectedIndex = _settings.WindowPreset == 1 ? 1 : 0;
        PanelWindowSize.Visibility = _settings.WindowPreset == 1 ? Visibility.Visible : Visibility.Collapsed;
        // Only the displayed text is clamped; `_settings.WindowWidth` keeps its stored value. A
        // stored width of 100 shows as 320.
        TxtWidth.Text = Math.Clamp(_settings.WindowWidth, 320, 7680).ToString();
        TxtHeight.Text = Math.Clamp(_settings.WindowHeight, 240, 4320).ToString();
        ChkMemoryOptimize.IsChecked = _settings.OptimizeBeforeLaunch;
        CmbMemoryMode.SelectedIndex = Math.Clamp(_settings.MemoryMode, 0, 2);
        TxtGameTitle.Text = _settings.GameWindowTitle;
        TxtCustomInfo.Text = _settings.CustomInfo;
        TxtExtraGameArgs.Text = _settings.ExtraGameArgs;
        TxtPreLaunchCmd.Text = _settings.PreLaunchCommand;
        ChkDisableWrapper.IsChecked = _settings.DisableWrapper;
        ChkDisableUnsafeAgent.IsChecked = _settings.DisableUnsafeAgent;
        CmbDownloadSource.SelectedIndex = Math.Clamp(_settings.DownloadSource, 0, 2);
        CmbManifestSource.SelectedIndex = Math.Clamp(_settings.VersionListSource, 0, 2);
        // The thread slider accepts 4 to 256. The speed limit is in KB/s, where 0 means unlimited
        // and 51200 is 50 MB/s.
        SldDownloadThreads.Value = Math.Clamp(_settings.DownloadThreads, 4, 256);
        SldSpeedLimit.Value = Math.Clamp(_settings.DownloadSpeedLimit, 0, 51200);
        TxtDownloadThreads.Text = ((int)SldDownloadThreads.Value).ToString();
        // Must follow the slider assignment above, because the label text is built from
        // SldSpeedLimit.Value.
        UpdateSpeedLimitText();
        CmbCommunitySource.SelectedIndex = Math.Clamp(_settings.CommunitySource, 0, 2);
        CmbFileNameFormat.SelectedIndex = Math.Clamp(_settings.CommunityFileNameFormat, 0, 1);
        CmbModTitleMode.SelectedIndex = Math.Clamp(_settings.ModTitleMode, 0, 2);
        ChkNotifyRelease.IsChecked = _settings.NotifyReleaseUpdate;
        ChkNotifySnapshot.IsChecked = _settings.NotifySnapshotUpdate;
        ChkAutoChinese.IsChecked = _settings.AutoChineseLanguage;
        TxtLauncherVersion.Text = "当前版本：" + Updater.CurrentVersionText;
        // The flag is cleared before the window size is set. Only control values needed guarding.
        _applyingSettings = false;
        if (_settings.LauncherWidth > 0 && _settings.LauncherHeight > 0)
        {
            // The saved launcher size is used only when both sides are positive. It is kept
            // between the window minimum and the work area; a work area below the minimum gives the minimum.
            Width = Math.Clamp(_settings.LauncherWidth, MinWidth, Math.Max(MinWidth, SystemParameters.WorkArea.Width));
            Height = Math.Clamp(_settings.LauncherHeight, MinHeight, Math.Max(MinHeight, SystemParameters.WorkArea.Height));
        }
        // From here on, the change handlers save user edits.
        _uiReady = true;
        ApplyBackdrop();
        // Music is started with the raw stored values, not the clamped slider value.
        BackgroundMusic.Apply(_settings.MusicEnabled, _settings.MusicVolume, _settings.MusicTrack);
        if (_settings.StartMaximized)
            WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Shared by several combo boxes. Each call rewrites all four values, whichever box changed.
    /// </summary>
    private void OnLaunchOptionsChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady || _applyingSettings || CmbIsolation == null) return;
        _settings.IsolateAllVersions = CmbIsolation.SelectedIndex == 1;
        // Math.Max turns a SelectedIndex of -1 (no selection) into 0, so -1 is never saved.
        _settings.LauncherVisibility = Math.Max(0, CmbVisibility.SelectedIndex);
        _settings.ProcessPriority = Math.Max(0, CmbPriority.SelectedIndex);
        _settings.MemoryMode = Math.Max(0, CmbMemoryMode.SelectedIndex);
        AppSettingsStore.Save(_settings);
        UpdateLaunchSummary();
    }

    /// <summary>
    /// Runs on every keystroke in any of the four boxes, saving trimmed copies while the boxes keep
    /// their untrimmed text.
    /// </summary>
    private void OnLaunchTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_uiReady || _applyingSettings) return;
        // Text events can fire while the XAML is still loading and some boxes are still null.
        if (TxtGameTitle == null || TxtCustomInfo == null || TxtExtraGameArgs == null || TxtPreLaunchCmd == null) return;
        _settings.GameWindowTitle = TxtGameTitle.Text.Trim();
        _settings.CustomInfo = TxtCustomInfo.Text.Trim();
        _settings.ExtraGameArgs = TxtExtraGameArgs.Text.Trim();
        _settings.PreLaunchCommand = TxtPreLaunchCmd.Text.Trim();
        AppSettingsStore.Save(_settings);
    }

    /// <summary>
    /// Both toggles are read and saved together, whichever one raised the event.
    /// </summary>
    private void OnAdvancedToggleChanged(object sender, RoutedEventArgs e)
    {
        if (!_uiReady || _applyingSettings || ChkDisableWrapper == null) return;
        _settings.DisableWrapper = ChkDisableWrapper.IsChecked == true;
        _settings.DisableUnsafeAgent = ChkDisableUnsafeAgent.IsChecked == true;
        AppSettingsStore.Save(_settings);
    }

    // 窗口尺寸预设：标准（854×480）或自定义宽高。
    private void OnWindowPresetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady || _applyingSettings || CmbWindowPreset == null || PanelWindowSize == null) return;
        // Any index other than 1 is stored as 0, the standard preset.
        _settings.WindowPreset = CmbWindowPreset.SelectedIndex == 1 ? 1 : 0;
        PanelWindowSize.Visibility = _settings.WindowPreset == 1 ? Visibility.Visible : Visibility.Collapsed;
        if (_settings.WindowPreset == 0)
        {
            // Setting the text raises OnWindowSizeChanged. The flag makes that handler return, so
            // it does not save twice or flash the hint.
            _applyingSettings = true;
            TxtWidth.Text = "854";
            TxtHeight.Text = "480";
            _applyingSettings = false;
            // The standard size is also written into `_settings` here, because OnWindowSizeChanged
            // skipped it.
            _settings.WindowWidth = 854;
            _settings.WindowHeight = 480;
        }
        AppSettingsStore.Save(_settings);
    }

    private void OnWindowSizeChanged(object sender, TextChangedEventArgs e)
    {
        if (!_uiReady || _applyingSettings || TxtWidth == null || TxtHeight == null) return;
        // Only the minimums are checked here. For example, "1920" × "1080" is saved, while "abc"
        // or 300 × 200 leaves `_settings` unchanged and shows the red hint.
        bool okW = int.TryParse(TxtWidth.Text.Trim(), out int w);
        bool okH = int.TryParse(TxtHeight.Text.Trim(), out int h);
        bool valid = okW && okH && w >= 320 && h >= 240;
        if (valid)
        {
            _settings.WindowWidth = w;
            _settings.WindowHeight = h;
            AppSettingsStore.Save(_settings);
        }
        // The hint is flashed whether or not the input was valid, blue on success and red on
        // failure.
        FlashWindowHint(valid
            ? "已保存，启动游戏时按这个尺寸打开游戏窗口"
            : "宽高需要是数字（≥ 320 × 240）", valid ? "#1E6FD9" : "#DC2626");
    }

    /// <summary>
    /// Shows a temporary hint. After 1.5 seconds it reverts to the default grey explanatory text.
    /// </summary>
    private void FlashWindowHint(string text, string color)
    {
        if (TxtWindowHint == null) return;
        TxtWindowHint.Text = text;
        TxtWindowHint.Foreground = (Brush)new BrushConverter().ConvertFromString(color)!;
        // The previous timer is stopped first, so its pending tick cannot reset a newer hint
        // early. Rapid edits restart the 1.5 second wait.
        _windowHintTimer?.Stop();
        _windowHintTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        _windowHintTimer.Tick += (_, _) =>
        {
            // Stopping inside the tick makes the reset run once, not every 1.5 seconds.
            _windowHintTimer.Stop();
            TxtWindowHint.Text = "启动游戏时按这个尺寸打开游戏窗口（不影响启动器窗口），改动会自动保存";
            TxtWindowHint.Foreground = (Brush)new BrushConverter().ConvertFromString("#9CA3AF")!;
        };
        _windowHintTimer.Start();
    }

    /// <summary>
    /// Toggles the advanced section and refreshes the Java list only when the section is being
    /// opened.
    /// </summary>
    private void OnToggleAdvanced(object sender, RoutedEventArgs e)
    {
        if (AdvancedBody == null) return;
        bool show = AdvancedBody.Visibility != Visibility.Visible;
        AdvancedBody.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        TxtAdvancedChevron.Text = show ? "\uE70E" : "\uE70D"; // ChevronUp / ChevronDown
        if (show) RefreshJava();
    }

    private void OnRefreshJavaList(object sender, RoutedEventArgs e) => RefreshJava();

    /// <summary>
    /// Shared by five check boxes. All five are saved on every change, and the music is reapplied
    /// in case its on/off state changed.
    /// </summary>
    private void OnPersonalizeChanged(object sender, RoutedEventArgs e)
    {
        if (!_uiReady || _applyingSettings || ChkAnimations == null) return;
        _settings.Animations = ChkAnimations.IsChecked == true;
        _settings.StartMaximized = ChkStartMaximized.IsChecked == true;
        _settings.OfflineSkinLookup = ChkOfflineSkin.IsChecked == true;
        _settings.OptimizeBeforeLaunch = ChkMemoryOptimize.IsChecked == true;
        _settings.MusicEnabled = ChkMusic.IsChecked == true;
        AppSettingsStore.Save(_settings);
        BackgroundMusic.Apply(_settings.MusicEnabled, _settings.MusicVolume, _settings.MusicTrack);
        // 离线模式下切换「国服玩家皮肤」，刷新头像。
        _avatarKey = null;
        UpdateAvatar();
    }

    /// <summary>
    /// Saves the volume as an integer and mirrors it into the label, so 37.6 becomes 37.
    /// </summary>
    private void OnMusicVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_uiReady || _applyingSettings || SldMusicVolume == null || TxtMusicVolume == null) return;
        _settings.MusicVolume = (int)SldMusicVolume.Value;
        TxtMusicVolume.Text = _settings.MusicVolume.ToString();
        AppSettingsStore.Save(_settings);
        BackgroundMusic.Apply(_settings.MusicEnabled, _settings.MusicVolume, _settings.MusicTrack);
    }

    private void OnMusicTrackChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady || _applyingSettings || CmbMusicTrack == null) return;
        // A SelectedIndex of -1 becomes 0 before NormalizeTrack, so an empty selection never
        // reaches the music player.
        _settings.MusicTrack = BackgroundMusic.NormalizeTrack(Math.Max(0, CmbMusicTrack.SelectedIndex));
        AppSettingsStore.Save(_settings);
        BackgroundMusic.Apply(_settings.MusicEnabled, _settings.MusicVolume, _settings.MusicTrack);
    }

    /// <summary>
    /// Makes the wheel scroll the page instead of changing the track while the drop-down is closed.
    /// With the list open, the event is left alone so the list scrolls.
    /// </summary>
    private void OnMusicTrackPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ComboBox combo || combo.IsDropDownOpen)
        {
            return;
        }

        // Marking the event handled keeps the combo box from stepping through its items.
        e.Handled = true;
        if (combo.Parent is UIElement parent)
        {
            // A new event is raised because the original is already handled. Source is set to the
            // combo box so the parent sees where the wheel turned.
            parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = combo
            });
        }
    }

    // 其他设置：下载源 / 社区源 / 语言 / 文件名格式 / 更新检查，切换即保存并生效。
    private void OnOtherSettingsChanged(object sender, RoutedEventArgs e) => SaveOtherSettings();
    /// <summary>
    /// The selection-change overload lets combo boxes and check boxes share SaveOtherSettings.
    /// </summary>
    private void OnOtherSettingsChanged(object sender, SelectionChangedEventArgs e) => SaveOtherSettings();
    /// <summary>
    /// Saves the download, community, naming and update-notice settings, then applies the ones that
    /// take effect at once.
    /// </summary>
    private void SaveOtherSettings()
    {
        if (!_uiReady || _applyingSettings || CmbDownloadSource == null) return;
        _settings.DownloadSource = Math.Max(0, CmbDownloadSource.SelectedIndex);
        _settings.VersionListSource = Math.Max(0, CmbManifestSource.SelectedIndex);
        _settings.CommunitySource = Math.Max(0, CmbCommunitySource.SelectedIndex);
        _settings.CommunityFileNameFormat = Math.Max(0, CmbFileNameFormat.SelectedIndex);
        _settings.ModTitleMode = Math.Max(0, CmbModTitleMode.SelectedIndex);
        _settings.NotifyReleaseUpdate = ChkNotifyRelease.IsChecked == true;
        _settings.NotifySnapshotUpdate = ChkNotifySnapshot.IsChecked == true;
        _settings.AutoChineseLanguage = ChkAutoChinese.IsChecked == true;
        // The new community source is applied before saving, so the next query uses it.
        ModrinthApi.SetSource(_settings.CommunitySource);
        // Items already in the results list get the new title mode in place, without a new search.
        if (DlResults.ItemsSource is IEnumerable<ModrinthItem> loaded)
            foreach (var item in loaded) item.TitleMode = _settings.ModTitleMode;
        AppSettingsStore.Save(_settings);
        if (_selected != null)
        {
            // With both notices off, the tip is hidden and no check runs. Otherwise the selected
            // version is checked again under the new options. Settings are saved either way.
            if (!_settings.NotifyReleaseUpdate && !_settings.NotifySnapshotUpdate) { HideUpdateTip(); return; }
            CheckGameUpdateAsync(_selected);
        }
    }

    /// <summary>
    /// Both sliders are read and saved together, whichever one moved.
    /// </summary>
    private void OnOtherSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_uiReady || _applyingSettings || SldDownloadThreads == null || TxtDownloadThreads == null) return;
        _settings.DownloadThreads = (int)SldDownloadThreads.Value;
        _settings.DownloadSpeedLimit = (int)SldSpeedLimit.Value;
        TxtDownloadThreads.Text = _settings.DownloadThreads.ToString();
        UpdateSpeedLimitText();
        AppSettingsStore.Save(_settings);
    }

    private void UpdateSpeedLimitText()
    {
        if (TxtSpeedLimit == null) return;
        int v = (int)SldSpeedLimit.Value;
        // Examples: 0 shows unlimited, 512 shows "512 KB/s", 1536 shows "1.5 MB/s" and 2048 shows
        // "2 MB/s".
        TxtSpeedLimit.Text = v <= 0 ? "不限速" : v >= 1024 ? $"{v / 1024.0:0.#} MB/s" : $"{v} KB/s";
    }

    // 启动器背景：保存后立即换图。
    private void OnBackdropChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady || _applyingSettings || CmbBackdrop == null) return;
        _settings.BackdropIndex = Math.Max(0, CmbBackdrop.SelectedIndex);
        AppSettingsStore.Save(_settings);
        ApplyBackdrop();
    }

    private void ApplyBackdrop()
    {
        // Index 0 maps to bg-main.png. Index n maps to bg-theme(n+1), so index 2 loads
        // bg-theme3.png.
        string name = _settings.BackdropIndex == 0 ? "bg-main.png" : $"bg-theme{_settings.BackdropIndex + 1}.png";
        var uri = new Uri("pack://application:,,,/Assets/" + name, UriKind.Absolute);
        // If the chosen image cannot be loaded, bg-main.png is tried instead. If that also fails,
        // the current background stays.
        try
        {
            Background = new ImageBrush(new BitmapImage(uri)) { Stretch = Stretch.UniformToFill };
        }
        catch
        {
            try { Background = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Assets/bg-main.png"))) { Stretch = Stretch.UniformToFill }; }
            catch { /* 忽略，保持原背景 */ }
        }
    }

    // ============================ 高级：缓存 / 导出导入设置 ============================

    private static string SkinCacheDir => AppPaths.SkinDir;

    /// <summary>
    /// Counts the .png files in the skin cache and shows their total size in KB. Any read error
    /// shows the unreadable message instead.
    /// </summary>
    private void RefreshCacheInfo()
    {
        if (TxtCacheInfo == null) return;
        try
        {
            string dir = SkinCacheDir;
            if (!Directory.Exists(dir)) { TxtCacheInfo.Text = "皮肤缓存：0 个文件"; return; }
            string[] files = Directory.GetFiles(dir, "*.png");
            // FileInfo.Length is in bytes, so it is divided by 1024 for display.
            long size = files.Sum(f => new FileInfo(f).Length);
            TxtCacheInfo.Text = $"皮肤缓存：{files.Length} 个文件，{size / 1024.0:0.0} KB";
        }
        catch { TxtCacheInfo.Text = "皮肤缓存：无法读取"; }
    }

    /// <summary>
    /// Deletes the cached .png files, then clears the in-memory skin tables so stale skins are not
    /// reused. An exception part-way skips the later steps and is logged.
    /// </summary>
    private void OnClearSkinCache(object sender, RoutedEventArgs e)
    {
        try
        {
            string dir = SkinCacheDir;
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir, "*.png")) File.Delete(f);
            // The in-memory tables are cleared only after the files are deleted, so a failed
            // delete leaves both in step.
            _offlineSkins.Clear();
            _skinChecked.Clear();
            _avatarKey = null;
            UpdateAvatar();
            RefreshCacheInfo();
            AppendLog("[提示] 已清理皮肤缓存。");
        }
        catch (Exception ex) { AppendLog("[错误] 清理皮肤缓存失败：" + ex.Message); }
    }

    private void OnOpenAppFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start("explorer.exe", AppContext.BaseDirectory);
        }
        catch (Exception ex) { AppendLog("[错误] 打开程序目录失败：" + ex.Message); }
    }

    // 导出 / 导入设置：把设置文件复制到或覆盖到你指定的文件夹。
    private void OnExportSettings(object sender, RoutedEventArgs e)
    {
        // Copies each existing settings file into the chosen folder, overwriting files of the same
        // name. Missing files are skipped without notice.
        var dialog = new OpenFolderDialog { Title = "选择导出到的文件夹" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            foreach (string name in SettingsFiles)
            {
                string src = AppPaths.DataFile(name);
                if (File.Exists(src)) File.Copy(src, System.IO.Path.Combine(dialog.FolderName, name), true);
            }
            AppendLog("[提示] 设置已导出到 " + dialog.FolderName);
        }
        catch (Exception ex) { AppendLog("[错误] 导出设置失败：" + ex.Message); }
    }

    /// <summary>
    /// Copies each settings file found in the folder over the data file, counting how many were
    /// copied.
    /// </summary>
    private void OnImportSettings(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择设置所在文件夹" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            int n = 0;
            foreach (string name in SettingsFiles)
            {
                string src = System.IO.Path.Combine(dialog.FolderName, name);
                if (!File.Exists(src)) continue;
                File.Copy(src, AppPaths.DataFile(name), true);
                n++;
            }
            // When nothing was copied, nothing is reloaded and the current state stays as it is.
            if (n == 0) { AppendLog("[错误] 该文件夹里没有可导入的设置文件。"); return; }
            // 重新读回并刷新整个界面。
            _settings = AppSettingsStore.Load();
            VersionProfileStore.Load(reload: true);
            ApplyPersonalizeSettings();
            ModrinthApi.SetSource(_settings.CommunitySource);
            _offlineNames = OfflineAccountStore.Load();
            // An empty imported name list gets the default name "Steve", so the picker always has
            // at least one entry.
            if (_offlineNames.Count == 0) _offlineNames.Add("Steve");
            RefreshOfflineNameList();
            LoadFolders();
            RefreshVersions();
            RefreshCacheInfo();
            AppendLog($"[提示] 已导入 {n} 个设置文件。");
        }
        catch (Exception ex) { AppendLog("[错误] 导入设置失败：" + ex.Message); }
    }
    /// <summary>
    /// Sets the memory slider's maximum from the machine's memory and clamps the current text value
    /// into range.
    /// </summary>
    private void InitMemorySettings()
    {
        if (SldMemory == null || TxtMemory == null) return;
        int totalMb = MemoryInfo.Get().TotalMb;
        // If the first reading is under 2048 MB, the GC's available-memory figure is tried, and
        // 2048 is the floor after that.
        if (totalMb < 2048) totalMb = (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024);
        if (totalMb < 2048) totalMb = 2048;
        // The maximum is rounded down to a multiple of 256 MB. For example, 16000 gives 15872.
        SldMemory.Maximum = (totalMb / 256) * 256;
        // Unparsable text starts at 2048, then the value is clamped to 256 through the maximum.
        int initialMb = int.TryParse(TxtMemory.Text.Trim(), out int current) ? current : 2048;
        initialMb = Math.Clamp(initialMb, 256, (int)SldMemory.Maximum);
        // `_updatingMemory` makes OnMemorySliderChanged ignore this programmatic change.
        _updatingMemory = true;
        SldMemory.Value = initialMb;
        _updatingMemory = false;
        TxtMemory.Text = initialMb.ToString();
        UpdateMemoryUi(true);
    }

    private void OnMemoryModeChanged(object sender, RoutedEventArgs e) => UpdateMemoryUi(true);

    private void OnMemorySliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingMemory || TxtMemory == null) return;
        TxtMemory.Text = ((int)SldMemory.Value).ToString();
        UpdateMemoryUi(false);
    }

    /// <summary>
    /// Refreshes the memory slider, its label and the usage bar. When applyAutoValue is true, the
    /// slider is first reset to the automatic value unless custom mode is checked.
    /// </summary>
    private void UpdateMemoryUi(bool applyAutoValue)
    {
        if (SldMemory == null || TxtMemory == null) return;
        bool custom = RdoMemCustomGlobal?.IsChecked == true;
        // The slider can be dragged only in custom mode.
        SldMemory.IsEnabled = custom;
        if (applyAutoValue)
        {
            // The automatic value is half the maximum, rounded down to 256 MB, with a floor of
            // 1024. A maximum of 15872 gives 7936.
            int auto = Math.Max(1024, ((int)(SldMemory.Maximum / 2) / 256) * 256);
            int value = custom ? (int)SldMemory.Value : auto;
            value = Math.Clamp(value, 256, (int)SldMemory.Maximum);
            _updatingMemory = true;
            SldMemory.Value = value;
            _updatingMemory = false;
            TxtMemory.Text = value.ToString();
        }

        var (totalMb, availableMb) = MemoryInfo.Get();
        // When the memory reading fails, the slider maximum stands in as the total, which also
        // keeps the division below off zero.
        if (totalMb <= 0) totalMb = (int)SldMemory.Maximum;
        // Unparsable text counts as 2048, and values under 256 count as 256.
        int allocMb = int.TryParse(TxtMemory.Text.Trim(), out int currentAlloc) ? Math.Max(256, currentAlloc) : 2048;
        TxtMemAvailable.Text = $"{availableMb / 1024.0:0.0} GB / {totalMb / 1024.0:0.0} GB";
        TxtMemGame.Text = $"{allocMb / 1024.0:0.0} GB";

        // The first segment of the bar is the memory in use (total less available), the second
        // the allocation. The allocation segment is capped at 1 - usedPct, so both together never
        // pass the end of the bar.
        double usedPct = Math.Clamp((double)(totalMb - availableMb) / totalMb, 0, 1);
        // Example: total 16384, available 6144, allocation 8192. usedPct is 0.625, the cap is
        // 0.375, so gamePct 0.5 becomes 0.375 and freeStart is 1.0.
        double gamePct = Math.Clamp((double)allocMb / totalMb, 0, Math.Max(0, 1 - usedPct));
        double freeStart = Math.Min(1.0, usedPct + gamePct);

        var gradient = new System.Windows.Media.LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(1, 0)
        };
        var usedColor = System.Windows.Media.Color.FromRgb(159, 182, 210);
        var gameColor = System.Windows.Media.Color.FromRgb(30, 111, 217);
        var freeColor = System.Windows.Media.Color.FromRgb(223, 231, 241);
        // Each color has two stops, and adjacent colors share an offset, so the bar shows hard
        // edges instead of blends.
        gradient.GradientStops.Add(new System.Windows.Media.GradientStop(usedColor, 0));
        gradient.GradientStops.Add(new System.Windows.Media.GradientStop(usedColor, usedPct));
        gradient.GradientStops.Add(new System.Windows.Media.GradientStop(gameColor, usedPct));
        gradient.GradientStops.Add(new System.Windows.Media.GradientStop(gameColor, freeStart));
        gradient.GradientStops.Add(new System.Windows.Media.GradientStop(freeColor, freeStart));
        gradient.GradientStops.Add(new System.Windows.Media.GradientStop(freeColor, 1));
        BarMem.Background = gradient;
    }

    private void OnPlayerNameChanged(object sender, TextChangedEventArgs e) => UpdateAvatar();

    /// <summary>
    /// ItemsSource is set to null first because assigning the same list again would not make the
    /// ListBox read its changed contents.
    /// </summary>
    private void RefreshOfflineNameList()
    {
        if (LstOfflineNames == null) return;
        LstOfflineNames.ItemsSource = null;
        LstOfflineNames.ItemsSource = _offlineNames;
        if (TxtNoOfflineNames != null)
            TxtNoOfflineNames.Visibility = _offlineNames.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The list is refreshed before the popup opens, so it shows the current names.
    /// </summary>
    private void OnToggleOfflineNames(object sender, RoutedEventArgs e)
    {
        RefreshOfflineNameList();
        OfflineNamePopup.IsOpen = true;
    }

    private void OnPickOfflineName(object sender, RoutedEventArgs e)
    {
        // The picked name comes from the clicked button's Tag. Buttons without a string Tag are
        // ignored.
        if (sender is not Button { Tag: string name }) return;
        TxtPlayer.Text = name;
        // Remember returns the updated name list, which replaces `_offlineNames` before the list
        // is refreshed.
        _offlineNames = OfflineAccountStore.Remember(name);
        RefreshOfflineNameList();
        OfflineNamePopup.IsOpen = false;
        UpdateAvatar();
    }
}
