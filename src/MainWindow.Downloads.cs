/*
 * Runs the launcher's download page and the settings page tabs. For a resource's detail view, it
 * builds game-version and loader filters from _detailVersions, filters the version list, and
 * downloads the chosen file into a folder that depends on the resource type. For the vanilla page,
 * it lists remote versions by type and installs one, then optionally a mod loader, OptiFine and
 * Fabric API. _downloadCts belongs to one OnDlInstall run and is disposed when it ends. Loader
 * build lookups are tagged with _extraBuildRequest so that only the latest response is shown.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using MCLauncher.Core;

namespace MCLauncher;

public partial class MainWindow : Window
{
    /// <summary>从版本列表推导出可选的游戏版本 / 加载器</summary>
    private void RebuildDetailFilters()
    {
        var gameVersions = _detailVersions.SelectMany(v => v.Version.GameVersions)
            .Distinct().ToList();
        var loaders = _detailVersions.SelectMany(v => v.Version.Loaders)
            .Distinct().ToList();
        // The arguments are swapped to sort newest first. For example, with "1.21" against
        // "1.20.4", the second parts 21 and 20 differ, so 1.21 comes first.
        gameVersions.Sort((a, b) => CompareGameVersion(b, a)); // 新版本在前

        // Clearing the items and setting SelectedIndex both raise SelectionChanged. The flag makes
        // OnDlDetailFilterChanged return early during the rebuild, and finally clears it even if
        // filling the lists throws.
        _suppressSearchOptions = true;
        try
        {
            var recommended = CurrentGameVersion();
            var versionLoader = CurrentLoaderSlug();

            DlDetailGameVersion.Items.Clear();
            // Index 0 is always the "all" entry, so the list item at position i sits at combo
            // index i + 1. ApplyDetailFilter reads index 0 as "no filter".
            DlDetailGameVersion.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = recommended == null ? "全部" : $"全部（推荐 {recommended}）",
            });
            foreach (var gv in gameVersions)
                DlDetailGameVersion.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = gv });

            DlDetailLoader.Items.Clear();
            DlDetailLoader.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "全部" });
            foreach (var ld in loaders)
                DlDetailLoader.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = ld });

            DlDetailGameVersion.SelectedIndex = 0;
            DlDetailLoader.SelectedIndex = 0;

            // The current game version and loader are preselected only if they occur in the lists.
            // Because the suppress flag is still set, these selections do not run
            // ApplyDetailFilter by themselves.
            if (recommended != null)
            {
                var idx = gameVersions.IndexOf(recommended);
                if (idx >= 0) DlDetailGameVersion.SelectedIndex = idx + 1;
            }

            if (versionLoader != null)
            {
                var idx = loaders.IndexOf(versionLoader);
                if (idx >= 0) DlDetailLoader.SelectedIndex = idx + 1;
            }
        }
        finally
        {
            _suppressSearchOptions = false;
        }
    }

    private void OnDlDetailFilterChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores changes while the rebuild is running, before DlPageDetail is assigned, or while
        // the detail page is hidden.
        if (_suppressSearchOptions || DlPageDetail == null || DlPageDetail.Visibility != Visibility.Visible)
            return;
        ApplyDetailFilter();
    }

    private void ApplyDetailFilter()
    {
        // An index of 0 ("all") or -1 (nothing selected) gives null, which puts no constraint on
        // that field. Otherwise the item's text is the version or loader string.
        var game = (DlDetailGameVersion.SelectedIndex > 0
            ? (DlDetailGameVersion.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()
            : null);
        var loader = (DlDetailLoader.SelectedIndex > 0
            ? (DlDetailLoader.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()
            : null);

        // Both conditions must hold. With game "1.20.1" and loader "fabric", only versions listing
        // both are kept.
        var filtered = _detailVersions.Where(v =>
            (game == null || v.Version.GameVersions.Contains(game)) &&
            (loader == null || v.Version.Loaders.Contains(loader))).ToList();

        DlDetailVersions.ItemsSource = filtered;
        // Replacing ItemsSource resets the selection, so the first row is reselected whenever
        // there is one.
        if (filtered.Count > 0) DlDetailVersions.SelectedIndex = 0;
        DlDetailStatus.Text = $"共 {filtered.Count} 个版本";
    }

    /// <summary>逐段比较两个游戏版本号（如 1.21）</summary>
    private static int CompareGameVersion(string a, string b)
    {
        var pa = ParseVersionParts(a);
        var pb = ParseVersionParts(b);
        // Parts are compared pairwise until they differ. If one version is a prefix of the other,
        // the shorter one ranks lower, so "1.20" is lower than "1.20.1" because 2 parts are fewer
        // than 3.
        for (int i = 0; i < Math.Min(pa.Length, pb.Length); i++)
            if (pa[i] != pb[i]) return pa[i].CompareTo(pb[i]);
        return pa.Length.CompareTo(pb.Length);
    }

    private async void OnDlDetailDownload(object sender, RoutedEventArgs e)
    {
        // The button lives in a row template, so its DataContext is that row's ModVersionItem.
        if (sender is not System.Windows.Controls.Button btn || btn.DataContext is not ModVersionItem versionItem) return;
        if (_detailItem == null) return;
        if (versionItem.Version.Files.Count == 0) { DlDetailStatus.Text = "该版本没有可下载的文件。"; return; }

        var type = CurrentResourceType();
        // The file marked Primary is preferred, otherwise the first file. The Files.Count check
        // above makes Files[0] valid.
        var file = versionItem.Version.Files.FirstOrDefault(f => f.Primary) ?? versionItem.Version.Files[0];

        DlDetailBar.Visibility = Visibility.Visible;
        DlDetailBar.Value = 0;
        DlDetailStatus.Text = $"正在下载 {file.Filename}…";

        try
        {
            var dir = GetResourceInstallDir(type);
            Directory.CreateDirectory(dir);
            // Format 1 keeps the server's filename. Any other value prefixes the sanitized project
            // title, so title "A/B" with file x.jar becomes "[A_B] x.jar".
            var fileName = _settings.CommunityFileNameFormat == 1
                ? file.Filename
                : $"[{SanitizeFileName(_detailItem.Project.Title)}] {file.Filename}";
            var target = CombineInsideDir(dir, fileName);
            // The progress callback may run off the UI thread, so the bar is updated through
            // Dispatcher.Invoke.
            await ModrinthApi.DownloadFileAsync(file.Url, target,
                percent => Dispatcher.Invoke(() => DlDetailBar.Value = percent));
            versionItem.FileName = fileName;
            _detailItem.FileName = fileName;
            // The bar is set to 100 in case the last progress report was below it.
            DlDetailBar.Value = 100;
            DlDetailStatus.Text = type switch
            {
                "mod" => $"已安装到 {dir}",
                "datapack" => $"已下载到 {dir}，请自行放入世界的 datapacks 文件夹",
                "modpack" => $"整合包已下载到 {dir}，导入功能开发中",
                _ => $"已下载到 {dir}",
            };
            AppendLog($"[下载] {_detailItem.Title} {versionItem.Name} → {target}");
        }
        catch (Exception ex)
        {
            // This covers folder creation, a rejected path and download errors. The bar stays
            // visible at its last value.
            DlDetailStatus.Text = $"下载失败：{ex.Message}";
        }
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid filename character becomes '_' and the result is trimmed. A name that ends
        // up empty falls back to "resource".
        var s = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrEmpty(s) ? "resource" : s;
    }

    /// <summary>拼接文件路径，并确认结果仍位于目标文件夹内</summary>
    private static string CombineInsideDir(string dir, string fileName)
    {
        var baseDir = Path.GetFullPath(dir);
        // The trailing separator stops a sibling folder from passing. Without it, "C:\mc\mods2\x"
        // would match the prefix "C:\mc\mods".
        var prefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        // GetFullPath resolves "..": dir "C:\mc\mods" with "..\x.jar" gives "C:\mc\x.jar", which
        // fails the prefix check and throws. A rooted fileName replaces baseDir in Combine and is
        // rejected the same way.
        var full = Path.GetFullPath(Path.Combine(baseDir, fileName));
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"文件名无效：{fileName}");
        // The path returned is built from the dir as passed, not from the resolved full path.
        return Path.Combine(dir, fileName);
    }

    /// <summary>按资源类型确定安装位置</summary>
    private string GetResourceInstallDir(string type)
    {
        // Mods follow this order: the profile's own ModsDir, then per-version isolation (profile
        // setting, or the global setting when the profile's is null), then the shared folder.
        var minecraftDir = TxtMcDir.Text.Trim();
        if (type == "mod" && _selected != null)
        {
            if (!string.IsNullOrWhiteSpace(_selected.Profile.ModsDir))
                return _selected.Profile.ModsDir!;
            if (_selected.Profile.Isolated == true || (_selected.Profile.Isolated == null && _settings.IsolateAllVersions))
                return Path.Combine(minecraftDir, "versions", _selected.Version.Id, "mods");
        }
        // Datapacks, modpacks and unknown types all go to "downloads".
        return type switch
        {
            "mod" => Path.Combine(minecraftDir, "mods"),
            "resourcepack" => Path.Combine(minecraftDir, "resourcepacks"),
            "shader" => Path.Combine(minecraftDir, "shaderpacks"),
            _ => Path.Combine(minecraftDir, "downloads"),
        };
    }

    // ---------------------- 下载页·原版 ----------------------

    private async void OnDlRefresh(object sender, RoutedEventArgs e)
    {
        await LoadDownloadVersions();
    }

    private async Task LoadDownloadVersions()
    {
        // The refresh button is disabled so loads cannot overlap, and finally re-enables it. If
        // the fetch fails, the previous _downloadVersions is kept.
        DlBtnRefresh.IsEnabled = false;
        DlStatus.Text = "正在获取版本列表…";
        ShowDlLoading("正在获取版本列表…", "正在从版本清单服务器获取游戏版本，请稍候");
        try
        {
            _downloadVersions = await VersionManifest.FetchBySourceAsync(_settings.VersionListSource);
            ApplyDownloadFilter();
        }
        catch (Exception ex)
        {
            DlStatus.Text = $"获取失败：{ex.Message}";
        }
        finally
        {
            DlBtnRefresh.IsEnabled = true;
            HideDlLoading();
        }
    }

    private void OnDlFilterChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ApplyDownloadFilter();
    }

    private void ApplyDownloadFilter()
    {
        // DlVersions is null while the window is still being built. With an empty list, nothing is
        // shown and the status text is left as it is.
        if (DlVersions == null || _downloadVersions.Count == 0) return;
        // Index 0 shows releases, 2 snapshots, and 3 old beta and alpha versions. Index 1 and any
        // other index show everything.
        IEnumerable<RemoteVersion> filtered = DlFilter.SelectedIndex switch
        {
            0 => _downloadVersions.Where(v => v.Type == "release"),
            2 => _downloadVersions.Where(v => v.Type == "snapshot"),
            3 => _downloadVersions.Where(v => v.Type is "old_beta" or "old_alpha"),
            _ => _downloadVersions,
        };
        var list = filtered.ToList();
        DlVersions.ItemsSource = list;
        if (list.Count > 0) DlVersions.SelectedIndex = 0;
        DlStatus.Text = $"共 {list.Count} 个版本";
    }

    // ---------------------- 下载页·加载器 ----------------------

    private System.Windows.Controls.CheckBox[] ExclusiveExtraBoxes()
        => new[] { ChkDlWithFabric, ChkDlWithQuilt, ChkDlWithForge, ChkDlWithNeoForge, ChkDlWithPapi };

    /// <summary>加载器复选框互斥</summary>
    private void OnDlExtraLoaderChanged(object sender, RoutedEventArgs e)
    {
        // Only checking a box does anything. Unchecking the other boxes in the loop below
        // re-enters here and returns at once because IsChecked is false.
        if (!_uiReady || sender is not System.Windows.Controls.CheckBox current || current.IsChecked != true) return;
        foreach (var box in ExclusiveExtraBoxes())
            if (!ReferenceEquals(box, current)) box.IsChecked = false;
        // The task is not awaited. LoadExtraBuildsAsync catches its own fetch errors.
        _ = LoadExtraBuildsAsync();
    }

    /// <summary>当前选中的加载器：Fabric / Quilt / Forge / NeoForge / PAPI，未选为 null</summary>
    private string? SelectedExtraLoader()
    {
        // The order only matters if several boxes are checked. OnDlExtraLoaderChanged keeps at
        // most one checked.
        if (ChkDlWithFabric.IsChecked == true) return "Fabric";
        if (ChkDlWithQuilt.IsChecked == true) return "Quilt";
        if (ChkDlWithForge.IsChecked == true) return "Forge";
        if (ChkDlWithNeoForge.IsChecked == true) return "NeoForge";
        if (ChkDlWithPapi.IsChecked == true) return "PAPI";
        return null;
    }

    /// <summary>需要选择版本的加载器（PAPI 不需要，返回 null）</summary>
    private string? ExtraLoaderWithBuilds()
    {
        var loader = SelectedExtraLoader();
        return loader is "Fabric" or "Quilt" or "Forge" or "NeoForge" ? loader : null;
    }

    /// <summary>按已选加载器和当前游戏版本获取可用的加载器版本</summary>
    private async Task LoadExtraBuildsAsync()
    {
        var loader = ExtraLoaderWithBuilds();
        // With no loader that has builds (none or PAPI) or no version selected, the build row is
        // hidden and emptied.
        if (loader == null || DlVersions.SelectedItem is not RemoteVersion remote)
        {
            DlExtraVersionRow.Visibility = Visibility.Collapsed;
            CmbDlExtraBuild.ItemsSource = null;
            return;
        }
        DlExtraVersionRow.Visibility = Visibility.Visible;
        // Each call takes a new number. If requests 3 and 4 overlap and 3 finishes last, 3 no
        // longer equals 4, so its result is dropped.
        var request = ++_extraBuildRequest;
        CmbDlExtraBuild.ItemsSource = null;
        TxtDlExtraBuildStatus.Text = $"正在获取 {loader} 版本…";
        try
        {
            // While an install is running, its token also cancels this lookup. Otherwise the
            // lookup cannot be cancelled.
            var builds = await LoaderInstaller.FetchBuildsAsync(loader, remote.Id, _downloadCts?.Token ?? CancellationToken.None);
            if (request != _extraBuildRequest) return; // 期间下载的版本或加载器已切换，丢弃
            if (builds.Count == 0)
            {
                TxtDlExtraBuildStatus.Text = $"{loader} 没有适用于 {remote.Id} 的版本";
                return;
            }
            CmbDlExtraBuild.ItemsSource = builds;
            CmbDlExtraBuild.SelectedIndex = 0;
            TxtDlExtraBuildStatus.Text = $"共 {builds.Count} 个版本";
        }
        catch (Exception ex)
        {
            // Failures of outdated requests are dropped too, so they cannot overwrite the status
            // of the current one.
            if (request != _extraBuildRequest) return;
            TxtDlExtraBuildStatus.Text = $"获取失败：{ex.Message}";
        }
    }

    private void OnDlVersionSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_uiReady) return; // 界面初始化完成前不处理
        _ = LoadExtraBuildsAsync();
    }

    private void OnDlExtraBuildRefresh(object sender, RoutedEventArgs e) => _ = LoadExtraBuildsAsync();

    private void OnDlExtraBuildChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (CmbDlExtraBuild.SelectedItem is LoaderBuild build)
            TxtDlExtraBuildStatus.Text = $"{build.Name} {build.Version}";
    }

    private async void OnDlInstall(object sender, RoutedEventArgs e)
    {
        if (DlVersions.SelectedItem is not RemoteVersion remote)
        {
            DlStatus.Text = "请先选择一个版本。";
            return;
        }
        var loader = ExtraLoaderWithBuilds();
        // The build is captured before the install starts, so later changes to the combo box do
        // not affect this run.
        var chosenBuild = CmbDlExtraBuild.SelectedItem as LoaderBuild;

        DlBtnInstall.IsEnabled = false;
        DlBar.Visibility = Visibility.Visible;
        DlBar.Value = 0;
        _downloadCts = new CancellationTokenSource();

        var installer = new VersionInstaller(_settings.DownloadThreads, _settings.DownloadSpeedLimit, _settings.DownloadSource);
        installer.OnLog += AppendLog;
        installer.OnProgress += progress => Dispatcher.Invoke(() => UpdateDownloadProgress(progress));

        try
        {
            // The vanilla version is installed first, and the loader is installed on top of it.
            await installer.InstallAsync(TxtMcDir.Text.Trim(), remote, _downloadCts.Token);

            // 原版安装完成后再安装加载器
            var finalId = remote.Id;
            if (loader != null)
            {
                DlBar.Value = 0;
                DlBtnInstall.Content = $"安装 {loader}";
                AppendLog($"[安装] 原版 {remote.Id} 完成，开始安装 {loader}…");
                // If no build was chosen, the builds are fetched again and the first one is taken.
                var build = chosenBuild ?? (await LoaderInstaller.FetchBuildsAsync(loader, remote.Id, _downloadCts.Token)).FirstOrDefault();
                if (build == null)
                {
                    // 加载器暂不支持该版本
                    DlStatus.Text = $"{remote.Id} 安装完成，但 {loader} 没有可用版本。";
                    AppendLog($"[警告] {loader} 不支持 {remote.Id}，已跳过。");
                }
                else
                {
                    // finalId becomes the version id returned by the loader install, and that id
                    // is selected at the end.
                    finalId = await LoaderInstaller.InstallAsync(loader, remote.Id, build.Version, TxtMcDir.Text.Trim(),
                        AppendLog, _downloadCts.Token,
                        _settings.DownloadThreads, _settings.DownloadSpeedLimit, _settings.DownloadSource);
                    AppendLog($"[安装] {loader} {build.Version} 安装完成：{finalId}");
                }
            }

            // PAPI is only logged and skipped. Nothing is installed for it.
            if (ChkDlWithPapi.IsChecked == true)
            {
                DlBtnInstall.Content = "安装 PAPI 前置";
                AppendLog("[提示] PAPI 前置需要进游戏后用 /papi 或插件管理安装，这里已跳过。");
            }

            // 按游戏版本查找，文件放进 finalId 启动时读取的 mods 文件夹；新版本还没有版本设置，按全局版本隔离
            var modsDir = _settings.IsolateAllVersions
                ? Path.Combine(TxtMcDir.Text.Trim(), "versions", finalId, "mods")
                : Path.Combine(TxtMcDir.Text.Trim(), "mods");
            // OptiFine's returned id, when it is not null, replaces finalId.
            if (ChkDlWithOptiFine.IsChecked == true)
            {
                DlBtnInstall.Content = "安装 OptiFine";
                var optiFineId = await InstallOptiFineAsync(remote.Id, modsDir);
                if (optiFineId != null) finalId = optiFineId;
            }

            // Fabric API：有 Modrinth API，直接按游戏版本匹配 Fabric 的文件
            if (ChkDlWithFabricApi.IsChecked == true)
            {
                DlBtnInstall.Content = "安装 Fabric API";
                // InstallFabricApiAsync catches its own errors, so a failure there only logs a
                // warning and does not fail the whole install.
                await InstallFabricApiAsync(remote.Id, modsDir);
            }

            DlStatus.Text = $"{finalId} 安装完成";
            RefreshVersions();
            SelectVersion(finalId);
        }
        catch (OperationCanceledException)
        {
            // This catch must stay before the general Exception catch, or cancellation would be
            // reported as a failure.
            DlStatus.Text = "安装已取消。";
        }
        catch (Exception ex)
        {
            DlStatus.Text = $"安装失败：{ex.Message}";
        }
        finally
        {
            DlBtnInstall.IsEnabled = true;
            DlBtnInstall.Content = "下载并安装";
            // Setting the field to null makes LoadExtraBuildsAsync fall back to
            // CancellationToken.None.
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    /// <summary>从 Modrinth 获取适用于该游戏版本的 Fabric API，放入 modsDir。</summary>
    private async Task InstallFabricApiAsync(string mcVersionId, string modsDir)
    {
        try
        {
            DlBtnInstall.Content = "获取 Fabric API";
            // The first file of the best matching version is downloaded. Unlike
            // OnDlDetailDownload, the Primary flag is not checked.
            var version = await ModrinthApi.GetBestVersionAsync("fabric-api", mcVersionId, "fabric");
            if (version == null || version.Files.Count == 0)
            {
                AppendLog($"[警告] Fabric API 没有适用于 {mcVersionId} 的文件，已跳过。");
                return;
            }
            Directory.CreateDirectory(modsDir);
            DlBtnInstall.Content = "下载 Fabric API";
            AppendLog($"[下载] Fabric API {version.VersionNumber}");
            await ModrinthApi.DownloadFileAsync(version.Files[0].Url,
                CombineInsideDir(modsDir, version.Files[0].Filename));
            AppendLog($"[安装] Fabric API 已放入 {modsDir}");
        }
        catch (Exception ex)
        {
            AppendLog($"[警告] Fabric API 安装失败：{ex.Message}");
        }
    }

    private void UpdateDownloadProgress(DownloadProgress p)
    {
        DlBar.Value = p.Percent;
        // F0 rounds the percentage to a whole number for the button label.
        DlBtnInstall.Content = $"下载中 {p.Percent:F0}%";
        DlProgressText.Text = $"{p.Completed}/{p.Total}  {p.CurrentFile}";
    }

    // ---------------------- 设置界面左部分类 ----------------------

    private void OnCloseSettings(object sender, RoutedEventArgs e)
    {
        SettingsPanel.Visibility = Visibility.Collapsed;
        UpdateLaunchSummary();
    }

    private void OnSettingsNavChanged(object sender, RoutedEventArgs e)
    {
        // The page fields can still be null when the radio buttons raise events during window
        // construction.
        if (SetPageLaunch == null || SetPagePersonalize == null || SetPageOther == null) return;
        bool toLaunch = SetNavLaunch.IsChecked == true;
        bool toPersonalize = SetNavPersonalize.IsChecked == true;
        SetPageLaunch.Visibility = toLaunch ? Visibility.Visible : Visibility.Collapsed;
        SetPagePersonalize.Visibility = toPersonalize ? Visibility.Visible : Visibility.Collapsed;
        // The third page shows when neither of the first two tabs is checked, and its cache info
        // is refreshed then.
        SetPageOther.Visibility = (toLaunch || toPersonalize) ? Visibility.Collapsed : Visibility.Visible;
        if (!toLaunch && !toPersonalize) RefreshCacheInfo();
    }
}
