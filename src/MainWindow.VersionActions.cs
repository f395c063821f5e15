/*
 * Runs the version detail panel and the install area of the main window. Picking a version sets
 * _selected, and editing one sets _editingVersionId; the save, cancel, icon and folder handlers
 * read the panel fields and then use or clear these two values. Saving writes a VersionProfile,
 * rebuilds the list with RefreshVersions, and re-selects the id through SelectVersion. Remote
 * versions are fetched into _remoteVersions and filtered into CmbRemote. The chosen entry is
 * installed by VersionInstaller, which reports progress to the UI thread under a cancellation
 * source that exists only while the install runs.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MCLauncher.Core;
using Microsoft.Win32;

namespace MCLauncher;

public partial class MainWindow : Window
{
    #region 版本详细设置

    /// <summary>
    /// Only checks that the jar and json files exist. Each missing file is logged on its own line,
    /// then a single hint follows; if both exist, a success line is logged instead. Nothing is
    /// downloaded here.
    /// </summary>
    private void OnCompleteFiles(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        var v = _selected.Version;
        if (!File.Exists(v.JarPath)) AppendLog("[缺失] 版本 jar：" + v.JarPath);
        if (!File.Exists(v.JsonPath)) AppendLog("[缺失] 版本 json：" + v.JsonPath);
        if (!File.Exists(v.JarPath) || !File.Exists(v.JsonPath))
        {
            AppendLog("[提示] 缺少核心文件，请在设置界面重新下载安装该版本。");
            return;
        }
        AppendLog("[提示] " + v.Id + " 核心文件完整（jar / json 均在）。");
    }

    private void OnDeleteVersion(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        var v = _selected.Version;
        // Only an explicit Yes goes on to the delete; closing the box counts as No.
        var r = MessageBox.Show(this,
            $"确定要删除版本 {v.Id} 吗？\n\n将删除目录：\n{v.VersionDir}\n\n此操作不可撤销。",
            "删除版本", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (r != MessageBoxResult.Yes) return;
        DeleteVersionCore();
    }

    /// <summary>
    /// Reads _selected itself instead of taking a parameter, so it acts on whatever is selected at
    /// the moment of the call.
    /// </summary>
    private void DeleteVersionCore()
    {
        if (_selected == null) return;
        var v = _selected.Version;
        try
        {
            // The delete is recursive. If it throws, for example partway through, the prune and
            // refresh are skipped and only the error is logged, so _selected and the panel stay as
            // they were.
            if (Directory.Exists(v.VersionDir)) Directory.Delete(v.VersionDir, true);
            // The folders are scanned again after the delete, so the deleted id is gone unless
            // another game folder holds it. Every other installed id stays in the store.
            VersionProfileStore.Prune(_folders.Select(f => f.Path).SelectMany(VersionRepository.Scan).Select(x => x.Id));
            AppendLog("[提示] 已删除版本 " + v.Id + "。");
            // The selection is cleared and the panel hidden before the refresh, because the item's
            // folder is gone.
            _selected = null;
            VersionSettingsPanel.Visibility = Visibility.Collapsed;
            RefreshVersions();
        }
        catch (Exception ex)
        {
            AppendLog("[错误] 删除版本失败：" + ex.Message);
        }
    }

    /// <summary>在资源管理器中打开某个设置路径；未填时回退到默认目录。</summary>
    private void OpenProfileFolder(string custom, string? sub, string label)
    {
        // The fallback applies only while a version is being edited. For sub "versions", the
        // selected version's own folder is used when it is non-empty. Otherwise sub is joined to
        // the game folder text: custom "", game folder "D:\mc" and sub "saves" give "D:\mc\saves".
        var path = custom.Trim();
        if (string.IsNullOrWhiteSpace(path) && _editingVersionId != null)
        {
            var mc = TxtMcDir.Text.Trim();
            if (sub == "versions" && _selected?.Version.VersionDir is { Length: > 0 })
                path = _selected.Version.VersionDir;
            else
                path = Path.Combine(mc, sub!);
        }
        if (string.IsNullOrWhiteSpace(path)) return;
        // A missing folder is created first so that Explorer has something to open. If creation
        // fails, the label and path are logged and nothing is opened.
        if (!Directory.Exists(path))
        {
            try { Directory.CreateDirectory(path); }
            catch { AppendLog("[错误] 无法创建" + label + "：" + path); return; }
        }
        Process.Start("explorer.exe", path);
    }

    /// <summary>简易单行输入框（WPF 无内置 InputBox）。</summary>
    private string? Prompt(string title, string label, string initial)
    {
        // Modal dialog owned by this window and centred on it; its height follows its content.
        var win = new Window { Title = title, Width = 420, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, ResizeMode = ResizeMode.NoResize };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 8) });
        var box = new TextBox { Text = initial, Height = 30, VerticalContentAlignment = VerticalAlignment.Center };
        panel.Children.Add(box);
        // Stays null unless OK is clicked. Cancel is the IsCancel button, so Esc also closes the
        // dialog without setting the result.
        string? result = null;
        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0) };
        var ok = new Button { Content = "确定", Width = 80, Height = 30, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancel = new Button { Content = "取消", Width = 80, Height = 30, IsCancel = true };
        // Setting DialogResult closes the modal window, which makes ShowDialog return true.
        ok.Click += (_, _) => { result = box.Text; win.DialogResult = true; };
        btns.Children.Add(ok); btns.Children.Add(cancel);
        panel.Children.Add(btns);
        win.Content = panel;
        // Focus and select-all run after load, so typing replaces the initial text at once.
        win.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        // On OK this returns the box text, which may be empty. On cancel or close it returns null.
        return win.ShowDialog() == true ? result : null;
    }

    private void OnSaveVersionSettings(object sender, RoutedEventArgs e)
    {
        if (_editingVersionId == null) return;
        // Every text field is trimmed, and the profile is rebuilt in full from the panel on each
        // save.
        var profile = new VersionProfile
        {
            Id = _editingVersionId,
            DisplayName = TxtProfileName.Text.Trim(),
            IconPath = TxtProfileIcon.Text.Trim(),
            Description = TxtProfileDesc.Text.Trim(),
            Category = CmbProfileCategory.Text.Trim(),
            VersionDir = TxtProfileVersionDir.Text.Trim(),
            SavesDir = TxtProfileSavesDir.Text.Trim(),
            ModsDir = TxtProfileModsDir.Text.Trim(),
            ScreenshotsDir = TxtProfileScreenshotsDir.Text.Trim(),
            Isolated = CmbProfileIsolation.SelectedIndex switch { 1 => true, 2 => false, _ => null },
            WindowTitle = TxtProfileWindowTitle.Text.Trim(),
            CustomInfo = TxtProfileCustomInfo.Text.Trim(),
            JavaPath = (CmbProfileJava.SelectedItem as JavaInfo)?.Path ?? "",
            MemoryMode = RdoMemCustom.IsChecked == true ? 2 : (RdoMemAuto.IsChecked == true ? 1 : 0),
            MemoryMb = RdoMemCustom.IsChecked == true ? (int)SldProfileMemory.Value : 0,
            LoginMode = CmbProfileLogin.SelectedIndex switch { 1 => "微软正版登录", 2 => "离线登录", _ => "" },
            AutoServer = TxtProfileAutoServer.Text.Trim(),
            GameWidth = TxtProfileWidth.Text.Trim(),
            GameHeight = TxtProfileHeight.Text.Trim(),
            ExtraJvmArgs = TxtProfileJvmArgs.Text.Trim(),
        };
        VersionProfileStore.Save(profile);
        VersionSettingsPanel.Visibility = Visibility.Collapsed;
        // The id is copied before RefreshVersions, so SelectVersion uses the id that was saved;
        // the field itself is cleared only at the end.
        var saved = _editingVersionId;
        RefreshVersions();
        SelectVersion(saved!);
        AppendLog("已保存版本设置：" + profile.Title);
        _editingVersionId = null;
    }

    private void OnCancelVersionSettings(object sender, RoutedEventArgs e)
    {
        VersionSettingsPanel.Visibility = Visibility.Collapsed;
        _editingVersionId = null;
    }

    private void OnBrowseIcon(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "选择图标", Filter = "图片文件|*.png;*.jpg;*.jpeg;*.ico;*.bmp|所有文件|*.*" };
        if (dlg.ShowDialog() == true) TxtProfileIcon.Text = dlg.FileName;
    }

    private void OnPickPresetIcon(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the preset number as text.
        if (sender is not FrameworkElement fe || fe.Tag is not string s) return;
        if (_editingVersionId == null) return;

        // "0" means the default icon: the path is cleared and combo index 0 is selected.
        if (s == "0")
        {
            TxtProfileIcon.Text = "";
            CmbProfileIcon.SelectedIndex = 0;
            ImgVersionCard.Source = VersionItem.DefaultIconForUi;
            return;
        }

        // The preset goes in the version's own folder under the game folder; for example, "D:\mc"
        // and id "1.20.1" give "D:\mc\versions\1.20.1".
        var dir = Path.Combine(TxtMcDir.Text.Trim(), "versions", _editingVersionId);
        var path = MaterializePresetIcon(dir, int.Parse(s));
        if (path == null) { AppendLog("[错误] 内置图标读取失败。"); return; }

        TxtProfileIcon.Text = path;
        // Index 1 marks the icon as a file path.
        CmbProfileIcon.SelectedIndex = 1;
        ImgVersionCard.Source = VersionItem.LoadImage(path);
    }

    /// <summary>把包内预设头像写成版本目录下的真实文件（带内容哈希：
    /// 换资产会换文件名）。返回路径；失败返回 null。</summary>
    private static string? MaterializePresetIcon(string versionDir, int index)
    {
        try
        {
            // Reads the embedded ver-{index}.png from the application's resources.
            var res = Application.GetResourceStream(
                new Uri($"pack://application:,,,/Assets/ver-{index}.png"));
            if (res == null) return null;
            byte[] data;
            using (var ms = new MemoryStream())
            {
                res.Stream.CopyTo(ms);
                data = ms.ToArray();
            }
            // The first 8 hex characters of the SHA-1, lowercased. For index 3 and a hash starting
            // "ab12cd34", this gives icon-preset-3-ab12cd34.png.
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(data))[..8].ToLowerInvariant();
            var path = Path.Combine(versionDir, $"icon-preset-{index}-{hash}.png");

            // An existing file with the same name and the same byte length is reused and not
            // rewritten.
            if (File.Exists(path) && new FileInfo(path).Length == data.Length) return path;

            Directory.CreateDirectory(versionDir);
            // Other files matching this index's name pattern, apart from the target, are removed;
            // a failed delete is ignored.
            foreach (var old in Directory.GetFiles(versionDir, $"icon-preset-{index}*.png"))
                if (!string.Equals(old, path, StringComparison.OrdinalIgnoreCase))
                { try { File.Delete(old); } catch { } }
            File.WriteAllBytes(path, data);
            return path;
        }
        catch { return null; }
    }

    private void OnBrowseVersionDir(object sender, RoutedEventArgs e) =>
        BrowseFolder("选择版本文件夹", TxtProfileVersionDir);
    private void OnBrowseSavesDir(object sender, RoutedEventArgs e) =>
        BrowseFolder("选择存档文件夹", TxtProfileSavesDir);
    private void OnBrowseModsDir(object sender, RoutedEventArgs e) =>
        BrowseFolder("选择 MOD 文件夹", TxtProfileModsDir);
    private void OnBrowseScreenshotsDir(object sender, RoutedEventArgs e) =>
        BrowseFolder("选择截图文件夹", TxtProfileScreenshotsDir);
    private void BrowseFolder(string title, TextBox target)
    {
        var dlg = new OpenFolderDialog { Title = title };
        // A cancelled dialog leaves the text box unchanged.
        if (dlg.ShowDialog() == true) target.Text = dlg.FolderName;
    }
    #endregion

    private void SelectVersion(string id)
    {
        // An id that is not in _versionItems does nothing.
        var item = _versionItems.FirstOrDefault(i => i.Version.Id == id);
        if (item == null) return;
        _selected = item;
        // The list selection is set only when the current ItemsSource is a List that holds the
        // item; the details are shown either way.
        if (LstVersions.ItemsSource is List<VersionItem> list && list.Contains(item))
            LstVersions.SelectedItem = item;
        ShowVersion(item);
    }

    private async void OnLoadRemoteVersions(object sender, RoutedEventArgs e)
    {
        // The button is disabled during the fetch so requests cannot overlap, and finally
        // re-enables it even after an error.
        BtnLoadRemote.IsEnabled = false;
        try
        {
            AppendLog("正在获取官方版本列表…");
            _remoteVersions = await VersionManifest.FetchBySourceAsync(_settings.VersionListSource);
            ApplyRemoteFilter();
            // Counts release versions across the whole fetched list, not only the filtered one.
            var releaseCount = _remoteVersions.Count(v => v.Type == "release");
            AppendLog($"获取到 {_remoteVersions.Count} 个版本，其中正式版 {releaseCount} 个。");
        }
        catch (Exception ex)
        {
            AppendLog("[错误] 获取版本列表失败：" + ex.Message);
        }
        finally
        {
            BtnLoadRemote.IsEnabled = true;
        }
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        if (CmbRemote.SelectedItem is not RemoteVersion remote)
        {
            AppendLog("[错误] 请先获取并选择一个要安装的版本。");
            return;
        }

        BtnInstall.IsEnabled = false;
        BarDownload.Visibility = Visibility.Visible;
        BarDownload.Value = 0;
        // A new token source is made for each install, and finally disposes it and sets it to
        // null.
        _installCts = new CancellationTokenSource();

        var installer = new VersionInstaller(_settings.DownloadThreads, _settings.DownloadSpeedLimit, _settings.DownloadSource);
        installer.OnLog += AppendLog;
        installer.OnProgress += p =>
        {
            // Progress can arrive off the UI thread, so the update is marshalled through the
            // Dispatcher.
            if (!Dispatcher.CheckAccess()) Dispatcher.Invoke(() => UpdateProgress(p));
            else UpdateProgress(p);
            // Logs when Completed is a multiple of 50 (0, 50, 100, ...) and a file name is
            // present.
            if (!string.IsNullOrEmpty(p.CurrentFile) && p.Completed % 50 == 0)
                AppendLog($"进度 {p.Percent:F1}%  ({p.Completed}/{p.Total})  {p.CurrentFile}");
        };

        try
        {
            await installer.InstallAsync(TxtMcDir.Text.Trim(), remote, _installCts.Token);
            // The list is refreshed and the new id selected only after InstallAsync finishes
            // without throwing.
            RefreshVersions();
            SelectVersion(remote.Id);
        }
        catch (OperationCanceledException)
        {
            AppendLog("[提示] 安装已取消。");
        }
        catch (Exception ex)
        {
            AppendLog("[错误] 安装失败：" + ex.Message);
        }
        finally
        {
            BtnInstall.IsEnabled = true;
            // Restores the caption that UpdateProgress replaced during the download.
            BtnInstall.Content = "下载并安装";
            _installCts?.Dispose();
            _installCts = null;
        }
    }

    private void UpdateProgress(DownloadProgress p)
    {
        BarDownload.Value = p.Percent;
        BtnInstall.Content = $"下载中 {p.Percent:F1}%";
    }

    private void OnFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes before the window has loaded or before any list has been fetched.
        if (!IsLoaded || _remoteVersions.Count == 0) return;
        ApplyRemoteFilter();
    }

    private void ApplyRemoteFilter()
    {
        if (_remoteVersions.Count == 0) return;
        // Index 0 shows releases, 2 shows snapshots, and 3 shows old beta and alpha versions;
        // index 1 or any other index shows everything.
        var filtered = CmbFilter.SelectedIndex switch
        {
            0 => _remoteVersions.Where(v => v.Type == "release"),
            2 => _remoteVersions.Where(v => v.Type == "snapshot"),
            3 => _remoteVersions.Where(v => v.Type is "old_beta" or "old_alpha"),
            _ => _remoteVersions,
        };
        CmbRemote.ItemsSource = filtered.ToList();
        // The first entry of the filtered list is selected, and the log names it as the newest, in
        // the order the fetched list holds.
        CmbRemote.SelectedIndex = 0;
        if (CmbRemote.ItemsSource is List<RemoteVersion> list)
            AppendLog(list.Count == 0 ? "当前筛选没有可选版本。" : $"已筛选出 {list.Count} 个版本，最新为 {list[0].Id}（{list[0].Type}）。");
    }
}
