/*
 * Code-behind for the main window's panels. It covers the account skin avatar, the
 * installed-version list and its search filter, Java discovery, the borderless window chrome and
 * saving its size, the overlay panels with their slide-in animation, and the download panel's
 * Modrinth search, paging and detail page. The selected version (_selected) feeds the version
 * filter, the community game-version filter and the loader slug. _page and _totalHits drive
 * paging, _dlLoadingDepth is shared by every loading-overlay call, and _suppressSearchOptions
 * keeps programmatic combo edits from starting searches.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MCLauncher.Core;

namespace MCLauncher;

public partial class MainWindow
{
    /// <summary>
    /// Reads the skin bytes from the per-UUID cache file, or downloads them with a 15-second
    /// timeout and writes the cache. It then renders the avatar and stores it with its owner UUID
    /// before calling UpdateAvatar. Any exception, including a failed download, leaves the current
    /// avatar untouched.
    /// </summary>
    private async Task LoadSkinAsync(MsaAccount account)
    {
        if (string.IsNullOrWhiteSpace(account.SkinUrl))
            return;
        try
        {
            var cachePath = SkinCachePath(account.Uuid);
            byte[] bytes;
            if (File.Exists(cachePath))
                bytes = await File.ReadAllBytesAsync(cachePath);
            else
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                bytes = await http.GetByteArrayAsync(account.SkinUrl);
                try { await File.WriteAllBytesAsync(cachePath, bytes); } catch { } // 缓存文件纯属便利，写坏不致命
            }
            // The flat renderer runs only when the 3D renderer returns null. If both return null,
            // the method returns without changing any avatar state.
            var avatar = AvatarGenerator.CreateFromSkin3D(bytes, AvatarPixelSize())
                         ?? AvatarGenerator.CreateFromSkin(bytes, AvatarPixelSize());
            if (avatar is null)
                return;
            _skinAvatar = avatar;
            _skinOwner = account.Uuid;
            _avatarKey = null;
            UpdateAvatar();
        }
        catch
        {
            // 下载皮肤失败，继续使用离线头像
        }
    }

    /// <summary>
    /// Offline mode, or having no signed-in account, takes the trimmed player name box and falls
    /// back to "Steve" when it is blank. Otherwise the account's own name is used.
    /// </summary>
    private string ResolvePlayerName()
    {
        if (IsOffline || _account is null)
        {
            var offlineName = TxtPlayer.Text.Trim();
            return string.IsNullOrWhiteSpace(offlineName) ? "Steve" : offlineName;
        }
        return _account.Name;
    }

    /// <summary>
    /// The selected game folder's path wins over the text box, and the resolved path is written
    /// back to the box. The versions are scanned, stale version profiles are pruned, and each
    /// version is wrapped with its profile. The previous selection is restored where possible, then
    /// the list filter, log and detail texts are refreshed.
    /// </summary>
    private void RefreshVersions()
    {
        var mc = _currentFolder?.Path ?? TxtMcDir.Text.Trim();
        TxtMcDir.Text = mc;
        // _versions is scanned first because Prune reuses it for the current directory, which
        // Except drops from the other folders (ignoring case) so it is not scanned twice.
        _versions = VersionRepository.Scan(mc);
        // 版本隔离设置跟随版本目录走：清理已不存在版本的残留设置（各游戏文件夹的版本都算在内）
        VersionProfileStore.Prune(_folders.Select(f => f.Path).Except([mc], StringComparer.OrdinalIgnoreCase)
            .SelectMany(VersionRepository.Scan).Concat(_versions).Select(v => v.Id));
        _versionItems = _versions.Select(v => new VersionItem
        {
            Version = v,
            Profile = VersionProfileStore.Get(v.Id)
        }).ToList();

        // Items are rebuilt on every call, so the old selection is matched by Id, not by
        // reference. If "1.20.1" was selected and still exists, it is reselected. If it was
        // deleted, the first item is taken instead, and an empty list leaves _selected null.
        var keepId = _selected?.Version.Id;
        _selected = _versionItems.FirstOrDefault(i => i.Version.Id == keepId)
                    ?? _versionItems.FirstOrDefault();
        if (_selected is not null)
            _selected.IsSelected = true;
        ApplyVersionFilter();

        if (_versions.Count == 0)
            AppendLog($"[提示] 未在 {mc} 找到已安装版本。");
        else
            AppendLog($"[提示] 找到 {_versions.Count} 个版本。");

        // With nothing selected, the settings and launch texts are reset, since ShowVersion is not
        // called.
        if (_selected is not null)
            ShowVersion(_selected);
        else
        {
            TxtSettingsVersionInfo.Text = "未选择版本。选中左侧版本后这里显示详细信息。";
            TxtLaunchSummary.Text = "";
            TxtLaunchVersion.Text = "未选择版本";
        }
    }

    /// <summary>
    /// An empty search key shows the full list. Otherwise an item is kept if its Title, Id or
    /// Loader contains the key, ignoring case. For example, "fab" matches the loader "Fabric".
    /// </summary>
    private void ApplyVersionFilter()
    {
        var key = TxtVersionSearch.Text.Trim();
        var list = string.IsNullOrEmpty(key)
            ? _versionItems
            : _versionItems.Where(i => i.Title.Contains(key, StringComparison.OrdinalIgnoreCase)
                                       || i.Id.Contains(key, StringComparison.OrdinalIgnoreCase)
                                       || i.Loader.Contains(key, StringComparison.OrdinalIgnoreCase)).ToList();
        // Clearing ItemsSource first forces the list to rebind even when the same list object is
        // assigned again. With an empty key, it is the same _versionItems reference.
        LstVersions.ItemsSource = null;
        LstVersions.ItemsSource = list;
        // The highlight is cleared in the list when the selected item is filtered out, but
        // _selected itself is left unchanged.
        LstVersions.SelectedItem = _selected != null && list.Contains(_selected) ? _selected : null;
        TxtVersionCount.Text = $"共 {list.Count} 个版本";
        TxtVersionListTitle.Text = $"可安装 Mod ({list.Count})";
    }

    private void OnVersionSearchChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while the window is still initializing, so filtering waits until
        // the window is loaded and TxtVersionCount exists.
        if (IsLoaded && TxtVersionCount is not null)
            ApplyVersionFilter();
    }

    private void OnOpenVersionPicker(object sender, RoutedEventArgs e)
    {
        ShowPanel(VersionPickerPanel);
        TxtVersionSearch.Focus();
    }

    private void OnCloseVersionPicker(object sender, RoutedEventArgs e)
    {
        DeleteConfirmLayer.Visibility = Visibility.Collapsed;
        VersionPickerPanel.Visibility = Visibility.Collapsed;
    }

    private void OnVersionPickerBackdrop(object? sender, MouseButtonEventArgs e)
    {
        VersionPickerPanel.Visibility = Visibility.Collapsed;
    }

    private void OnVersionPicked(object sender, MouseButtonEventArgs e)
    {
        // Clicking in the picker closes it only once a version is actually selected.
        if (_selected != null)
            VersionPickerPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Java is searched relative to the directory in the text box. The first result is selected,
    /// and -1 clears the selection when nothing is found.
    /// </summary>
    private void RefreshJava()
    {
        var mc = TxtMcDir.Text.Trim();
        var list = JavaFinder.FindAll(mc);
        CmbJava.ItemsSource = list;
        CmbJava.SelectedIndex = list.Count > 0 ? 0 : -1;
        if (list.Count == 0)
            AppendLog("[警告] 未找到 Java，请安装 JRE/JDK 或在版本配置中确认。");
        else
            AppendLog($"[提示] 找到 {list.Count} 个 Java，默认选中最新的。");
    }

    private void OnRefreshVersions(object sender, RoutedEventArgs e) => RefreshVersions();

    /// <summary>
    /// Walks up the visual tree from the clicked element. If any ancestor is a button, text box or
    /// scroll viewer, the handler returns so that control keeps its own mouse handling. A
    /// double-click toggles maximize. Otherwise the window is dragged only while the button is
    /// pressed, because DragMove requires a pressed left button.
    /// </summary>
    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        if (source is not null)
        {
            for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is ButtonBase || current is TextBoxBase || current is ScrollViewer)
                    return;
            }
        }
        if (e.ClickCount == 2)
            ToggleMaximize();
        else if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnMaximize(object sender, RoutedEventArgs e) => ToggleMaximize();
    private void OnCloseWindow(object sender, RoutedEventArgs e)
    {
        // The size is saved before closing so a pending debounced save is not lost.
        SaveLauncherSizeNow();
        Close();
    }
    private void ToggleMaximize() => WindowState = WindowState == WindowState.Maximized
        ? WindowState.Normal
        : WindowState.Maximized;

    /// <summary>
    /// Swaps the maximize button's glyph and adds a 7-pixel margin to the root grid only while
    /// maximized. The null checks cover calls made before those elements are assigned.
    /// </summary>
    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        var maximized = WindowState == WindowState.Maximized;
        if (BtnMax is not null)
            BtnMax.Content = maximized ? "\uE923" : "\uE922";
        if (RootGrid is not null)
            RootGrid.Margin = maximized ? new Thickness(7) : new Thickness(0);
    }

    /// <summary>
    /// Debounces saving: every size change restarts a 500 ms timer, so the size is saved only after
    /// resizing pauses. Removing the handler before adding it keeps exactly one subscription across
    /// repeated calls. Sizes are ignored before the UI is ready or when the window is not in the
    /// Normal state.
    /// </summary>
    private void OnLauncherSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!_uiReady || WindowState != WindowState.Normal)
            return;
        _launcherSizeTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _launcherSizeTimer.Tick -= OnLauncherSizeSave;
        _launcherSizeTimer.Tick += OnLauncherSizeSave;
        _launcherSizeTimer.Stop();
        _launcherSizeTimer.Start();
    }

    private void OnLauncherSizeSave(object? sender, EventArgs e)
    {
        // Stopping the timer makes each pause produce a single save.
        _launcherSizeTimer?.Stop();
        SaveLauncherSizeNow();
    }

    private void SaveLauncherSizeNow()
    {
        // Only Normal-state sizes are stored, so maximized or minimized dimensions never overwrite
        // the remembered size.
        if (!_uiReady || WindowState != WindowState.Normal)
            return;
        // WPF 宽度有时落在 .99/.01 上，取整避免无意义保存。
        var width = Math.Round(Width);
        var height = Math.Round(Height);
        // After rounding, a Width of 1019.99 becomes 1020. If 1020 is already stored, the
        // difference is under 1 and nothing is written.
        if (Math.Abs(width - _settings.LauncherWidth) < 1 && Math.Abs(height - _settings.LauncherHeight) < 1)
            return;
        _settings.LauncherWidth = width;
        _settings.LauncherHeight = height;
        AppSettingsStore.Save(_settings);
    }

    /// <summary>
    /// Cancels any running download-panel request, hides every overlay, leaves version editing and
    /// refreshes the launch summary.
    /// </summary>
    private void OnNavHome(object sender, RoutedEventArgs e)
    {
        _downloadCts?.Cancel();
        DownloadPanel.Visibility = Visibility.Collapsed;
        VersionPickerPanel.Visibility = Visibility.Collapsed;
        SettingsPanel.Visibility = Visibility.Collapsed;
        VersionSettingsPanel.Visibility = Visibility.Collapsed;
        _editingVersionId = null;
        UpdateLaunchSummary();
    }

    private void OnOpenSettings(object sender, RoutedEventArgs e)
    {
        ShowPanel(SettingsPanel);
    }

    /// <summary>
    /// Makes the given panel the only visible overlay among the four and animates only that one.
    /// Null entries are skipped.
    /// </summary>
    private void ShowPanel(Grid panel)
    {
        foreach (var overlay in new[] { DownloadPanel, VersionPickerPanel, SettingsPanel, VersionSettingsPanel })
        {
            if (overlay is null)
                continue;
            if (ReferenceEquals(overlay, panel))
            {
                overlay.Visibility = Visibility.Visible;
                PlayOverlayIn(overlay);
            }
            else
                overlay.Visibility = Visibility.Collapsed;
        }
    }

    /// 弹层轻入：透明度 + 微上浮（0.2s cubic ease-out）。
    private void PlayOverlayIn(Grid panel)
    {
        // Panels with no mapped card get no animation at all.
        var card = PanelCard(panel);
        if (card is null) return;
        if (!_settings.Animations) { card.Opacity = 1; return; }
        PlaySlideFade(card, 0, 16, 200);
    }

    private Border? PanelCard(Grid panel)
    {
        if (ReferenceEquals(panel, DownloadPanel))
            return DownloadCard;
        if (ReferenceEquals(panel, VersionPickerPanel))
            return PickerCard;
        if (ReferenceEquals(panel, SettingsPanel))
            return SettingsCard;
        if (ReferenceEquals(panel, VersionSettingsPanel))
            return VersionSettingsCard;
        return null;
    }

    /// <summary>
    /// Reuses the element's TranslateTransform, or installs a new one as its RenderTransform. It
    /// sets the start offset and zero opacity, then animates opacity to 1 and the offset to 0 with
    /// a cubic ease-out. For example, PlayOverlayIn passes (0, 16, 200), so the card rises 16
    /// pixels while fading in over 200 ms.
    /// </summary>
    private void PlaySlideFade(FrameworkElement element, double fromX, double fromY, int milliseconds)
    {
        if (!_settings.Animations) { element.Opacity = 1; return; }
        if (element.RenderTransform is not TranslateTransform translation)
            element.RenderTransform = translation = new TranslateTransform();
        element.Opacity = 0;
        translation.X = fromX;
        translation.Y = fromY;
        var time = TimeSpan.FromMilliseconds(milliseconds);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, time) { EasingFunction = ease });
        translation.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(fromX, 0, time) { EasingFunction = ease });
        translation.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(fromY, 0, time) { EasingFunction = ease });
    }

    private void ShowDlLoading(string message, string? tip = null)
    {
        // Nesting counter: each show adds one, and HideDlLoading collapses the overlay only when
        // the count returns to zero. Overlapping operations therefore keep the spinner up until
        // the last one finishes.
        _dlLoadingDepth++;
        TxtDlLoading.Text = message;
        TxtDlLoadingTip.Text = tip ?? "首次加载需要从服务器获取列表，请稍候";
        DlLoadingOverlay.Visibility = Visibility.Visible;
        var spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.4))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        // The spinner turns 360 degrees every 1.4 seconds indefinitely, and it is restarted on
        // each call.
        DlLoadingRotate.BeginAnimation(RotateTransform.AngleProperty, spin);
    }

    private void HideDlLoading()
    {
        // The guard keeps the depth from going below zero when hides outnumber shows.
        if (_dlLoadingDepth > 0) _dlLoadingDepth--;
        if (_dlLoadingDepth > 0) return;
        DlLoadingOverlay.Visibility = Visibility.Collapsed;
        // Passing null removes the rotation animation, which stops the spinner.
        DlLoadingRotate.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    private async void OnOpenDownload(object sender, RoutedEventArgs e)
    {
        ShowPanel(DownloadPanel);
        // The game version list is fetched only the first time the panel opens, while the list is
        // still empty.
        if (_downloadVersions.Count == 0)
            await LoadDownloadVersions();
    }

    private void OnCloseDownload(object sender, RoutedEventArgs e)
    {
        _downloadCts?.Cancel();
        // Zeroing the depth before hiding closes the overlay at once, whatever operations are
        // still pending. Their later HideDlLoading calls stay at zero thanks to the guard there.
        _dlLoadingDepth = 0;
        HideDlLoading();
        DownloadPanel.Visibility = Visibility.Collapsed;
    }

    private void OnDownloadNavChanged(object sender, RoutedEventArgs e)
    {
        // Returns early because the handler fires during XAML initialization before DlPageGame is
        // assigned.
        if (DlPageGame is null)
            return; // 初始化时
        var gameMode = DlNavGame.IsChecked == true;
        DlPageGame.Visibility = gameMode ? Visibility.Visible : Visibility.Collapsed;
        DlPageDetail.Visibility = Visibility.Collapsed;
        DlPageCommunity.Visibility = gameMode ? Visibility.Collapsed : Visibility.Visible;
        if (!gameMode)
        {
            DlCommunityTitle.Text = CurrentResourceType() switch
            {
                "mod" => "Mod",
                "modpack" => "整合包",
                "datapack" => "数据包",
                "resourcepack" => "资源包",
                _ => "光影包"
            };
            SyncVersionFilter();
            // A search runs, with cleared keywords, only when the tab's type differs from the last
            // successful search. Switching back to the already searched type keeps the earlier
            // results.
            if (_communitySearchedType != CurrentResourceType())
            {
                DlSearchBox.Text = "";
                DoCommunitySearch();
            }
        }
    }

    /// 资源社区当前选中的资源类型
    private string CurrentResourceType()
    {
        // The checks run in this order, and "shader" is the result when none of the first four is
        // checked. The title switch's fallback label matches that case.
        if (DlNavMod?.IsChecked == true) return "mod";
        if (DlNavModpack?.IsChecked == true) return "modpack";
        if (DlNavDataPack?.IsChecked == true) return "datapack";
        if (DlNavResourcePack?.IsChecked == true) return "resourcepack";
        return "shader";
    }

    /// 当前选中版本的游戏版本（如 1.21.1，去掉 Fabric/Optifine 修饰）
    private string? CurrentGameVersion()
    {
        // Takes the first major.minor or major.minor.patch run from BaseVersion. "1.21.1-fabric"
        // gives "1.21.1", "1.20" gives "1.20", and a string with no match gives null.
        if (_selected is null)
            return null;
        var m = System.Text.RegularExpressions.Regex.Match(_selected.Version.BaseVersion, @"\d+\.\d+(?:\.\d+)?");
        return m.Success ? m.Value : null;
    }

    private string? CurrentLoaderSlug()
    {
        if (_selected is null)
            return null;
        // Maps detected loader names to lowercase slugs. Any other result, vanilla included,
        // yields null.
        return VersionProfile.DetectLoader(_selected.Version.Json) switch
        {
            "Fabric" => "fabric",
            "Quilt" => "quilt",
            "Forge" => "forge",
            "NeoForge" => "neoforge",
            _ => null
        };
    }

    private void OnDlSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            DoCommunitySearch();
        }
    }

    private void OnDlCommunitySearch(object sender, RoutedEventArgs e) => DoCommunitySearch();

    /// 从关键词栏回车/点搜索触发：重置到第一页
    private void DoCommunitySearch()
    {
        // Resets to the first page, then starts the search without awaiting it. Failures are
        // handled inside DoCommunitySearchAsync.
        _page = 0;
        _ = DoCommunitySearchAsync();
    }

    private void OnDlSearchOptionChanged(object sender, SelectionChangedEventArgs e)
    {
        // 切类型/版本时重置到第一页重新搜；初始化与程序改写期间不触发
        if (_suppressSearchOptions || DlPageCommunity?.Visibility != Visibility.Visible)
            return;
        DoCommunitySearch();
    }

    private async void OnDlPrevPage(object sender, RoutedEventArgs e)
    {
        if (_page == 0)
            return;
        _page--;
        await DoCommunitySearchAsync();
    }

    private async void OnDlNextPage(object sender, RoutedEventArgs e)
    {
        // With PageSize 20 and 45 hits, the pages are 0 to 2. On page 2, (2+1)*20 = 60 >= 45, so
        // the next-page button does nothing.
        if ((_page + 1) * PageSize >= _totalHits)
            return;
        _page++;
        await DoCommunitySearchAsync();
    }

    /// <summary>
    /// Index 0, or any unexpected index, falls back to relevance.
    /// </summary>
    private string CurrentSort() => DlSort.SelectedIndex switch
    {
        1 => "downloads",
        2 => "follows",
        3 => "newest",
        4 => "updated",
        _ => "relevance"
    };

    /// 版本下拉：第 0 项按当前版本筛选，其余为手选版本
    private string? FilterGameVersion()
    {
        // Any manually chosen entry's text is used as the version. Index 0 (or no selection)
        // follows the selected installed version, which can be null.
        if (DlVersionFilter.SelectedIndex > 0)
            return (DlVersionFilter.SelectedItem as ComboBoxItem)?.Content?.ToString();
        return CurrentGameVersion();
    }

    /// <summary>
    /// Index 0 means no loader filter.
    /// </summary>
    private string? FilterLoader() => DlLoaderFilter.SelectedIndex switch
    {
        1 => "fabric",
        2 => "forge",
        3 => "neoforge",
        4 => "quilt",
        _ => null
    };

    /// 把版本下拉同步为“跟随当前版本 + 当前版本”两项。
    private void SyncVersionFilter()
    {
        var current = CurrentGameVersion();
        var following = "跟随当前版本" + (current is not null ? $"（{current}）" : "");
        // The flag is set so the SelectionChanged events raised by these edits do not start
        // searches. The finally block clears it even if an edit throws.
        _suppressSearchOptions = true;
        try
        {
            var prev = DlVersionFilter.SelectedIndex;
            ((ComboBoxItem)DlVersionFilter.Items[0]).Content = following;
            while (DlVersionFilter.Items.Count > 1)
                DlVersionFilter.Items.RemoveAt(1);
            if (current is not null)
                DlVersionFilter.Items.Add(new ComboBoxItem { Content = current });
            // The previous index is kept while it is still in range. For example, a previous index
            // of 1 with no current version leaves one item, so index 0 is chosen.
            DlVersionFilter.SelectedIndex = prev < DlVersionFilter.Items.Count ? prev : 0;
        }
        finally
        {
            _suppressSearchOptions = false;
        }
    }

    private async Task DoCommunitySearchAsync()
    {
        var type = CurrentResourceType();
        // 搜索期间禁止再次搜索
        DlBtnSearch.IsEnabled = false;
        DlPageDetail.Visibility = Visibility.Collapsed;
        DlPageCommunity.Visibility = Visibility.Visible;
        DlCommunityStatus.Text = "正在搜索…";
        ShowDlLoading("正在搜索资源…", "正在向 Modrinth 请求列表，首次加载会稍慢");
        try
        {
            // The result offset is page times PageSize, so page 2 with a size of 20 requests
            // results starting at 40.
            var result = await ModrinthApi.SearchAsync(DlSearchBox.Text.Trim(), type, FilterGameVersion(),
                FilterLoader(), CurrentSort(), _page * PageSize, PageSize);
            _totalHits = result.TotalHits;
            var titleMode = _settings.ModTitleMode;
            var items = result.Hits.Select(p => new ModrinthItem { Project = p, TitleMode = titleMode }).ToList();
            DlResults.ItemsSource = items;
            if (items.Count > 0)
                DlResults.SelectedIndex = 0;
            // 45 hits at 20 per page gives ceil(2.25) = 3 pages. Zero hits still shows "1 / 1".
            var pages = Math.Max(1, (int)Math.Ceiling(_totalHits / (double)PageSize));
            DlPageText.Text = $"{_page + 1} / {pages}";
            DlBtnPrevPage.IsEnabled = _page > 0;
            DlBtnNextPage.IsEnabled = (_page + 1) * PageSize < _totalHits;
            var noGameVersion = FilterGameVersion() is null ? "（未选择版本，未按版本筛选）" : "";
            DlCommunityStatus.Text = $"共 {_totalHits} 个结果{noGameVersion}";
            // The type is recorded only after a successful search, so a failed search is retried
            // when its tab is selected again.
            _communitySearchedType = type;
            // 图标异步加载，失败不影响列表显示
            foreach (var item in items)
            {
                var url = item.Project.IconUrl;
                // Each icon is fetched on the thread pool and skipped when no bytes come back.
                // LoadIcon runs on the UI thread through the Dispatcher, and its exceptions are
                // logged rather than rethrown.
                _ = Task.Run(async () =>
                {
                    var bytes = await ModrinthApi.DownloadIconAsync(url);
                    if (bytes is null)
                        return;
                    await Dispatcher.InvokeAsync(() =>
                    {
                        try { item.LoadIcon(bytes); }
                        catch (Exception ex) { AppendLog($"[图标] 加载失败：{ex.Message}"); }
                    });
                });
            }
        }
        catch (Exception ex)
        {
            DlCommunityStatus.Text = "搜索失败：" + ex.Message;
        }
        finally
        {
            DlBtnSearch.IsEnabled = true;
            HideDlLoading();
        }
    }

    private void OnDlResultDoubleClick(object sender, MouseButtonEventArgs e) => OpenDetail();

    private async void OnDlCommunityInstall(object sender, RoutedEventArgs e)
    {
        // The install button needs a selected result, then opens the detail page where versions
        // are chosen.
        if (DlResults.SelectedItem is not ModrinthItem)
        {
            DlCommunityStatus.Text = "请先搜索并选择一个项目。";
            return;
        }
        await OpenDetailAsync();
    }

    // --- 详情页 ---

    private void OpenDetail() => _ = OpenDetailAsync();

    /// <summary>
    /// Shows the selected project's details and slides the detail page in from 20 pixels right. It
    /// clears the previous version list, then fetches the project's versions and builds the detail
    /// filters before applying them. Errors appear in the detail status, and the loading overlay is
    /// released in every case.
    /// </summary>
    private async Task OpenDetailAsync()
    {
        if (DlResults.SelectedItem is not ModrinthItem item)
            return;
        _detailItem = item;
        // Clearing the searched type means the next community tab switch runs a fresh search with
        // cleared keywords, even for the same type.
        _communitySearchedType = null;
        DlPageCommunity.Visibility = Visibility.Collapsed;
        DlPageDetail.Visibility = Visibility.Visible;
        PlaySlideFade(DlPageDetail, 20, 0, 180);
        DlDetailTitle.Text = item.Title;
        DlDetailDesc.Text = item.Description;
        DlDetailIcon.Source = item.Icon;
        DlDetailStatus.Text = "正在获取版本列表…";
        DlDetailBar.Visibility = Visibility.Collapsed;
        DlDetailVersions.ItemsSource = null;
        ShowDlLoading("正在获取版本列表…", $"正在加载「{item.Title}」的可用版本");
        try
        {
            var versions = await ModrinthApi.GetVersionsAsync(item.Project.ProjectId);
            _detailVersions = versions.Select(v => new ModVersionItem { Version = v }).ToList();
            RebuildDetailFilters();
            ApplyDetailFilter();
        }
        catch (Exception ex)
        {
            DlDetailStatus.Text = "获取版本列表失败：" + ex.Message;
        }
        finally
        {
            HideDlLoading();
        }
    }

    /// <summary>
    /// Returns to the results, which are still bound, and slides them in from the left to mirror
    /// the detail page's entry.
    /// </summary>
    private void OnDlBackToResults(object sender, RoutedEventArgs e)
    {
        DlPageDetail.Visibility = Visibility.Collapsed;
        DlPageCommunity.Visibility = Visibility.Visible;
        PlaySlideFade(DlPageCommunity, -20, 0, 180);
        DlDetailStatus.Text = "";
    }
}
