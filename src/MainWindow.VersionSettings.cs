/*
 * Drives the version area of the launcher's main window. It colours log lines by their tag and
 * appends them to a rolling log file. It handles per-row settings and delete actions, fills the
 * version settings panel from the selected profile, and toggles its sidebar cards. It detects mod
 * loaders from a version's id and main class, builds clickable loader rows, and assembles launch
 * options that it can export as a batch script. Most handlers depend on _selected, which
 * SelectVersion sets. Deleting goes through _pendingDelete in order: the row's delete button fills
 * it, then the confirm or cancel handler clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MCLauncher.Core;
using Microsoft.Win32;

namespace MCLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Colour is taken from the first matching tag in this chain, so order decides mixed
        /// messages: a line holding both "[错误]" and "[下载]" comes out red, not green. Lines that
        /// start with "====" are treated like "[提示]" hints.
        /// </summary>
        private static Paragraph BuildLogParagraph(string message)
        {
            Color color;
            if (message.Contains("[错误]") || message.Contains("[缺失]"))
                color = Color.FromRgb(185, 28, 28);
            else if (message.Contains("[警告]"))
                color = Color.FromRgb(180, 83, 9);
            else if (message.StartsWith("====") || message.Contains("[提示]"))
                color = Color.FromRgb(30, 111, 217);
            else if (message.Contains("[下载]") || message.Contains("[安装]"))
                color = Color.FromRgb(21, 128, 61);
            else
                color = Color.FromRgb(55, 65, 81);

            // Each line is prefixed with a local HH:mm:ss time, for example "[14:03:07] message".
            // The zero margin and fixed 17-unit line height keep consecutive paragraphs packed
            // like plain log lines.
            var paragraph = new Paragraph(new Run($"[{DateTime.Now:HH:mm:ss}] {message}"));
            paragraph.Foreground = new SolidColorBrush(color);
            paragraph.Margin = new Thickness(0, 0, 0, 0);
            paragraph.LineHeight = 17;
            return paragraph;
        }

        /// <summary>
        /// Failures are swallowed so that file logging can never break the caller; the on-screen
        /// log is unaffected.
        /// </summary>
        private static void WriteLogFile(string message)
        {
            try
            {
                var info = new FileInfo(LogFilePath);
                // Rotation happens before the append, so the file can grow past 2 MiB (2,097,152
                // bytes) by one message. The move overwrites any earlier ".old" file, so at most
                // one backup is kept.
                if (info.Exists && info.Length > 2 * 1024 * 1024)
                    File.Move(LogFilePath, LogFilePath + ".old", overwrite: true);
                // The file line carries the full date, unlike the on-screen paragraph, which shows
                // only the time.
                File.AppendAllText(LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch { }
        }

        private void OnClearLog(object sender, RoutedEventArgs e)
        {
            // _logBlockCount is reset together with the blocks so the counter again matches the
            // now empty document.
            RtbLog.Document.Blocks.Clear();
            _logBlockCount = 0;
            TxtLogStage.Text = "已清空";
        }

        private void SetLogVisible(bool visible)
        {
            LaunchLogBox.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnOpenLogFile(object sender, RoutedEventArgs e)
        {
            try
            {
                // If nothing has been logged yet, the log folder is opened in Explorer instead of
                // failing on a missing file.
                if (!File.Exists(LogFilePath))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", AppPaths.LogDir) { UseShellExecute = true });
                    return;
                }
                // UseShellExecute lets the shell open the file with whatever program is associated
                // with its extension.
                Process.Start(new ProcessStartInfo(LogFilePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppendLog("[错误] 打开日志文件失败：" + ex.Message);
            }
        }

        // ================= 版本区 =================

        private void OnVersionItemSettings(object sender, RoutedEventArgs e)
        {
            // The property pattern accepts only an element whose Tag is a VersionItem. The row is
            // selected first because OnVersionSettings reads _selected, not the clicked row.
            if (sender is not FrameworkElement { Tag: VersionItem item }) return;
            SelectVersion(item.Version.Id);
            OnVersionSettings(sender, e);
        }

        private void OnVersionItemDelete(object sender, RoutedEventArgs e)
        {
            // The row is parked in _pendingDelete until the confirmation card is answered; nothing
            // is deleted here.
            if (sender is not FrameworkElement { Tag: VersionItem item }) return;

            // 弹自定义卡片确认，不再用 WPF 自带的对话框
            _pendingDelete = item;
            TxtDeleteConfirm.Text = $"确定要删除版本 {item.Version.Id} 吗？\n将删除目录：{item.Version.VersionDir}\n此操作不可撤销。";
            DeleteConfirmLayer.Visibility = Visibility.Visible;
        }

        private void OnCancelDeleteVersion(object sender, RoutedEventArgs e)
        {
            DeleteConfirmLayer.Visibility = Visibility.Collapsed;
            _pendingDelete = null;
        }

        private void OnConfirmDeleteVersion(object sender, RoutedEventArgs e)
        {
            // The pending row is read and cleared before acting, so a repeated confirm click finds
            // null and does nothing.
            var item = _pendingDelete;
            DeleteConfirmLayer.Visibility = Visibility.Collapsed;
            _pendingDelete = null;
            if (item == null) return;
            SelectVersion(item.Version.Id);   // 删除必须作用于被点的那一行，而不是碰巧选中的行
            DeleteVersionCore();
        }

        /// <summary>直接打开“版本设置”。</summary>
        private void OnVersionSettings(object sender, RoutedEventArgs e)
        {
            // Everything below copies the selected profile into the settings controls.
            // _editingVersionId records which profile the panel is showing.
            if (_selected == null) { AppendLog("[错误] 请先选择一个版本。"); return; }
            var profile = _selected.Profile;

            // ---- 把当前版本的数据灌进设置页 ----
            _editingVersionId = profile.Id;
            TxtVersionSettingsTitle.Text = "版本设置 - " + profile.Title;

            // 版本配置
            TxtProfileId.Text = profile.Id;
            TxtProfileName.Text = profile.DisplayName;
            TxtProfileIcon.Text = profile.IconPath;
            TxtProfileDesc.Text = profile.Description;
            TxtProfileVersionDir.Text = profile.VersionDir;
            TxtProfileSavesDir.Text = profile.SavesDir;
            TxtProfileModsDir.Text = profile.ModsDir;
            TxtProfileScreenshotsDir.Text = profile.ScreenshotsDir;
            // The three-state isolation maps to combo indexes: null gives 0 (follow global), true
            // gives 1, and false gives 2.
            CmbProfileIsolation.SelectedIndex = profile.Isolated == null ? 0 : (profile.Isolated == true ? 1 : 2);
            TxtProfileWindowTitle.Text = profile.WindowTitle;
            TxtProfileCustomInfo.Text = profile.CustomInfo;
            LoadProfileJavaList(profile.JavaPath);
            // 高级设置
            switch (profile.MemoryMode)
            {
                // Mode 1 is auto and 2 is custom; any other stored value, including 0, selects
                // follow-global.
                case 1: RdoMemAuto.IsChecked = true; break;
                case 2: RdoMemCustom.IsChecked = true; break;
                default: RdoMemFollow.IsChecked = true; break;
            }
            // An out-of-range MemoryMb leaves the slider at whatever value it already holds.
            if (profile.MemoryMb >= SldProfileMemory.Minimum && profile.MemoryMb <= SldProfileMemory.Maximum)
                SldProfileMemory.Value = profile.MemoryMb;
            // Only the two exact strings select the login entries 1 and 2; null or any other text
            // falls back to index 0.
            CmbProfileLogin.SelectedIndex = profile.LoginMode switch { "微软正版登录" => 1, "离线登录" => 2, _ => 0 };
            TxtProfileAutoServer.Text = profile.AutoServer;
            TxtProfileWidth.Text = profile.GameWidth;
            TxtProfileHeight.Text = profile.GameHeight;
            TxtProfileJvmArgs.Text = profile.ExtraJvmArgs;
            // These run after every field is loaded, so the memory bar and the Java hint describe
            // this profile rather than the previous one.
            UpdateProfileMemoryUi();
            UpdateProfileJavaHint();

            // 总览卡片：图标 / 标题 / 副标题
            TxtCardTitle.Text = _selected.Title;
            TxtCardSubtitle.Text = _selected.Subtitle;
            ImgVersionCard.Source = _selected.Icon;

            // 图标库：模式 + 分类
            CmbProfileIcon.SelectedIndex = !string.IsNullOrWhiteSpace(profile.IconPath) ? 1 : 0;
            CmbProfileCategory.Text = string.IsNullOrWhiteSpace(profile.Category) ? "自动" : profile.Category;

            // 跳到“总览”并打开设置页
            NavOverview.IsChecked = true;
            UpdateVersionNav(logHint: false);
            ShowPanel(VersionSettingsPanel);
        }

        private void LoadProfileJavaList(string current)
        {
            // Index 0 is always the auto-choice string; detected installs follow it, with
            // duplicates skipped through items.Contains.
            var items = new List<object> { "自动选择" };
            foreach (var java in JavaFinder.FindAll(TxtMcDir.Text.Trim()))
                if (!items.Contains(java)) items.Add(java);
            CmbProfileJava.ItemsSource = items;
            var index = 0;
            if (!string.IsNullOrWhiteSpace(current))
            {
                // The loop matches the saved path case-insensitively. For example,
                // "C:\Java\bin\javaw.exe" matches "c:\java\bin\javaw.exe". With no match, or an
                // empty path, index 0 (auto) is selected.
                for (var i = 1; i < items.Count; i++)
                    if (items[i] is JavaInfo j && string.Equals(j.Path, current, StringComparison.OrdinalIgnoreCase)) { index = i; break; }
            }
            CmbProfileJava.SelectedIndex = index;
        }

        private void OnProfileJavaChanged(object sender, SelectionChangedEventArgs e) => UpdateProfileJavaHint();

        private void UpdateProfileJavaHint()
        {
            // The null check covers calls that arrive before the hint control exists. The "as
            // JavaInfo" cast turns the auto-choice string entry into null, which produces the auto
            // text.
            if (TxtProfileJavaHint == null) return;
            var java = CmbProfileJava?.SelectedItem as JavaInfo;
            TxtProfileJavaHint.Text = java != null
                ? $"将会使用：Java {java.MajorVersion}（{java.Path}）"
                : "将会使用：自动选择（按版本要求挑选合适的 Java）";
        }

        private void OnProfileMemoryModeChanged(object sender, RoutedEventArgs e) => UpdateProfileMemoryUi();
        private void OnProfileMemorySliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateProfileMemoryUi();

        private void UpdateProfileMemoryUi()
        {
            // This guard covers radio and slider events that fire while the window is still being
            // built.
            if (BarProfileMemory == null) return;
            var custom = RdoMemCustom.IsChecked == true;
            SldProfileMemory.IsEnabled = custom;

            // Total memory falls back to 8192 MB when the runtime reports nothing usable.
            var totalMb = (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024);
            if (totalMb <= 0) totalMb = 8192;

            int value;
            // In custom mode the slider value is used. Auto mode takes half of total memory with a
            // 1024 MB floor: 16384 MB total gives 8192 MB, shown as "8.0 GB". Follow-global mode
            // reads the global memory box with a 256 floor, or 2048 if the box does not parse.
            if (custom) value = (int)SldProfileMemory.Value;
            else if (RdoMemAuto.IsChecked == true) value = Math.Max(1024, (int)(totalMb * 0.5));
            else value = int.TryParse(TxtMemory.Text.Trim(), out var m) ? Math.Max(256, m) : 2048;

            TxtProfileMemoryValue.Text = $"{value} MB";
            TxtProfileSysMemory.Text = $"游戏分配     {value / 1024.0:0.0} GB";
            BarProfileMemory.Maximum = totalMb;
            // The bar is capped at total memory so a custom value above physical RAM simply shows
            // full.
            BarProfileMemory.Value = Math.Min(value, totalMb);
        }

        /// <summary>侧栏只是筛选：选中时把相关分组显示出来。</summary>
        private void OnVersionNavChanged(object sender, RoutedEventArgs e) => UpdateVersionNav(logHint: true);

        private void UpdateVersionNav(bool logHint)
        {
            if (CardOverview == null) return;
            var overview = NavOverview.IsChecked == true;
            var settings = NavSettings.IsChecked == true;
            var modify = NavModify.IsChecked == true;
            var mods = NavMods.IsChecked == true;
            var export = NavExport.IsChecked == true;

            // The sidebar works as a filter. Overview shows the first four cards; Settings shows
            // only the paths card; Mods shows shortcuts and advanced; Export shows overview and
            // advanced. Modify swaps the whole settings scroller for the modify view.
            CardOverview.Visibility = (overview || export) ? Visibility.Visible : Visibility.Collapsed;
            CardPersonal.Visibility = overview ? Visibility.Visible : Visibility.Collapsed;
            CardShortcuts.Visibility = (overview || mods) ? Visibility.Visible : Visibility.Collapsed;
            CardAdvanced.Visibility = (overview || mods || export) ? Visibility.Visible : Visibility.Collapsed;
            CardPaths.Visibility = settings ? Visibility.Visible : Visibility.Collapsed;
            ScrollSettings.Visibility = modify ? Visibility.Collapsed : Visibility.Visible;
            ScrollModify.Visibility = modify ? Visibility.Visible : Visibility.Collapsed;
            BtnStartModify.Visibility = modify ? Visibility.Visible : Visibility.Collapsed;
            // The loader list is rebuilt every time Modify is shown, so it reflects the currently
            // selected version.
            if (modify) BuildLoaderList();

            if (logHint && mods) AppendLog("[提示] Mod 管理尚未实现，可先用「Mod 文件夹」快捷方式手动管理。");
        }

        /// <summary>
        /// Checks run in a fixed order and the first hit wins. NeoForge must come before Forge,
        /// because an id like "1.20.1-neoforge-20.1" also contains "forge". A main-class match with
        /// no loader name in the id returns an empty Installed string.
        /// </summary>
        private LoaderInfo DetectLoader(MinecraftVersion v)
        {
            var id = v.Id;
            var mainClass = v.MainClass;
            var fabric = FindLoaderVersion(id, "fabric");
            if (fabric != "" || mainClass.Contains("fabricmc", StringComparison.OrdinalIgnoreCase))
                return new LoaderInfo { Name = "Fabric", Installed = fabric };
            var quilt = FindLoaderVersion(id, "quilt");
            if (quilt != "" || mainClass.Contains("quiltmc", StringComparison.OrdinalIgnoreCase))
                return new LoaderInfo { Name = "Quilt", Installed = quilt };
            var neo = FindLoaderVersion(id, "neoforge");
            if (neo != "" || mainClass.Contains("neoforged", StringComparison.OrdinalIgnoreCase))
                return new LoaderInfo { Name = "NeoForge", Installed = neo };
            var forge = FindLoaderVersion(id, "forge");
            if (forge != "" || mainClass.Contains("minecraftforge", StringComparison.OrdinalIgnoreCase) ||
                mainClass.Contains("forgeclient", StringComparison.OrdinalIgnoreCase))
                return new LoaderInfo { Name = "Forge", Installed = forge };
            return new LoaderInfo { Name = "", Installed = "" };
        }

        private static string FindLoaderVersion(string id, string loader)
        {
            // The search runs on a lowercased copy, but the version text is cut from the original
            // id. "1.20.1-forge-47.2.0" yields "47.2.0", while "1.20.1-fabric" yields "", because
            // the trim strips '-', '_' and spaces from both ends.
            var idx = id.ToLowerInvariant().IndexOf(loader, StringComparison.Ordinal);
            return idx < 0 ? "" : id.Substring(idx + loader.Length).Trim('-', '_', ' ');
        }

        private void BuildLoaderList()
        {
            if (_selected == null || PnlLoaders == null) return;
            TxtModifyVersionName.Text = _selected.Title;
            var core = DetectLoader(_selected.Version);
            // Six rows are always shown. Fabric API and OptiFine are detected from jars in the
            // mods folder; every other row shows a version only when it is the detected core
            // loader.
            string[] rows = { "Forge", "NeoForge", "Fabric", "Fabric API", "OptiFine", "Quilt" };
            PnlLoaders.Children.Clear();
            foreach (var name in rows)
            {
                var installed = name switch
                {
                    "Fabric API" => ModInstalledText("fabric-api"),
                    "OptiFine" => ModInstalledText("optifine"),
                    _ when core.Name == name => core.Installed,
                    _ => ""
                };
                PnlLoaders.Children.Add(BuildLoaderRow(name, installed));
            }
        }

        private string ModInstalledText(string keyword)
        {
            if (_selected == null) return "";
            // The mods folder resolves to the profile's ModsDir if set, otherwise to "mods" under
            // the profile's VersionDir, or under the game root when that is empty too.
            var versionRoot = string.IsNullOrWhiteSpace(_selected.Profile.VersionDir)
                ? TxtMcDir.Text.Trim() : _selected.Profile.VersionDir;
            var modsDir = string.IsNullOrWhiteSpace(_selected.Profile.ModsDir)
                ? Path.Combine(versionRoot, "mods") : _selected.Profile.ModsDir;
            if (!Directory.Exists(modsDir)) return "";
            // Only top-level jars are scanned, using a case-insensitive file-name substring. The
            // result is a fixed installed label, never a version number.
            var found = Directory.GetFiles(modsDir, "*.jar")
                .FirstOrDefault(f => Path.GetFileName(f).Contains(keyword, StringComparison.OrdinalIgnoreCase));
            return found != null ? "已安装" : "";
        }

        private Border BuildLoaderRow(string name, string installed)
        {
            // A non-empty installed text decides the colours, the state caption, and whether the ×
            // button is added.
            var has = !string.IsNullOrEmpty(installed);
            var row = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 6)
            };
            var grid = new Grid();
            // Three columns are laid out: a fixed 110-unit name, a stretching state text, and
            // buttons sized to their content.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameBlock = new TextBlock
            {
                Text = name,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = has ? new SolidColorBrush(Color.FromRgb(55, 65, 81)) : new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(nameBlock);

            var stateBlock = new TextBlock
            {
                Text = has ? installed : "未安装，点击安装",
                FontSize = 12,
                Foreground = has ? new SolidColorBrush(Color.FromRgb(30, 111, 217)) : new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(stateBlock, 1);
            grid.Children.Add(stateBlock);

            var btns = new StackPanel { Orientation = Orientation.Horizontal };
            if (has)
            {
                var del = new Button { Content = "×", Width = 26, Height = 24, Margin = new Thickness(0, 0, 4, 0), ToolTip = "移除该加载器（只从列表移除记录）" };
                // The × button removes nothing; it only logs and explains that the core loader
                // cannot be removed on its own.
                del.Click += (_, _) => { AppendLog("[提示] " + name + " 是版本的核心组成，无法单独移除。"); MessageBox.Show(this, name + " 是当前版本的核心加载器，无法单独删除。\n如需更换加载器，请安装对应的新版本。", "无法移除", MessageBoxButton.OK, MessageBoxImage.Information); };
                btns.Children.Add(del);
            }

            var install = new Button { Content = "›", Width = 26, Height = 24, ToolTip = has ? "升级加载器" : "安装加载器" };
            install.Click += (_, _) => OpenLoaderPage(name);
            btns.Children.Add(install);
            Grid.SetColumn(btns, 2);
            grid.Children.Add(btns);

            row.Child = grid;
            row.Cursor = Cursors.Hand;
            // 空白处也要能点
            row.MouseLeftButtonUp += (_, e) =>
            {
                // Clicks that start inside a button are ignored here, so the › button does not
                // also trigger the row and open the page twice.
                if (e.OriginalSource is DependencyObject src && IsInsideButton(src)) return;
                OpenLoaderPage(name);
            };
            row.MouseEnter += (_, _) => row.Background = new SolidColorBrush(Color.FromRgb(243, 248, 255));
            row.MouseLeave += (_, _) => row.Background = Brushes.White;
            return row;
        }

        private static bool IsInsideButton(DependencyObject src)
        {
            // The loop walks up the visual tree from the click source and stops at the first
            // Button ancestor, or at the root.
            for (var d = src; d != null; d = System.Windows.Media.VisualTreeHelper.GetParent(d))
                if (d is Button) return true;
            return false;
        }

        private void OpenLoaderPage(string name)
        {
            // These two are mods rather than loaders, so they get an explanation instead of the
            // installer window.
            if (name == "OptiFine" || name == "Fabric API")
            {
                MessageBox.Show(this, name + " 属于附属模组，请放入 mods 文件夹，或用整合包安装。", name, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            AppendLog("[提示] 正在打开 " + name + " 安装页。");
            // The installer receives the current folder's path, falling back to the game-root
            // textbox. It assumes a version is selected.
            var window = new LoaderInstallWindow(name, _selected!.Version, _currentFolder?.Path ?? TxtMcDir.Text.Trim()) { Owner = this };
            // Only a confirmed dialog that reports a new version id triggers the refresh, which
            // then selects the newly installed version.
            if (window.ShowDialog() == true && !string.IsNullOrEmpty(window.InstalledVersionId))
            {
                AppendLog("[提示] " + name + " 安装完成：" + window.InstalledVersionId);
                RefreshVersions();
                SelectVersion(window.InstalledVersionId);
            }
        }

        private void OnApplyModify(object sender, RoutedEventArgs e)
        {
            if (_selected == null) return;
            var profile = _selected.Profile;
            // Only the display name from the modify page is saved; an empty box is stored as an
            // empty string.
            profile.DisplayName = TxtModifyVersionName.Text.Trim();
            VersionProfileStore.Save(profile);
            RefreshVersions();
            // After the refresh the version is selected again by id, so the same version stays
            // selected.
            SelectVersion(_selected.Version.Id);
            AppendLog("[提示] 修改已保存。");
        }

        // ================= 设置页的交互 =================
        private void OnProfileIconModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // 选“浏览”且还没有图标时立刻弹文件选择
            if (CmbProfileIcon.SelectedIndex == 1 && string.IsNullOrWhiteSpace(TxtProfileIcon.Text))
                OnBrowseIcon(sender, e);
        }

        private void OnRenameVersion(object sender, RoutedEventArgs e)
        {
            // Prompt returns null on cancel, which leaves the fields unchanged. A blank name shows
            // the version id in the card and panel titles.
            var name = Prompt("修改版本名", "输入新的显示名称（留空则使用版本 ID）：", TxtProfileName.Text);
            if (name == null) return;
            TxtProfileName.Text = name.Trim();
            TxtCardTitle.Text = string.IsNullOrWhiteSpace(name) ? TxtProfileId.Text : name.Trim();
            TxtVersionSettingsTitle.Text = "版本设置 - " + TxtCardTitle.Text;
        }

        private void OnEditDescription(object sender, RoutedEventArgs e)
        {
            var text = Prompt("修改版本描述", "输入版本描述：", TxtProfileDesc.Text);
            if (text != null) TxtProfileDesc.Text = text.Trim();
        }

        /// <summary>收藏：简单做成切换分类。</summary>
        private void OnToggleFavorite(object sender, RoutedEventArgs e)
        {
            // The toggle flips between exactly two category values; any other category becomes the
            // favourite value.
            CmbProfileCategory.Text = CmbProfileCategory.Text == "收藏" ? "自动" : "收藏";
        }

        /// <summary>
        /// All four handlers differ only in the path textbox, the default subfolder name and the
        /// label they pass.
        /// </summary>
        private void OnOpenVersionDir(object sender, RoutedEventArgs e) => OpenProfileFolder(TxtProfileVersionDir.Text, "versions", "版本文件夹");
        private void OnOpenSavesDir(object sender, RoutedEventArgs e) => OpenProfileFolder(TxtProfileSavesDir.Text, "saves", "存档文件夹");
        private void OnOpenModsDir(object sender, RoutedEventArgs e) => OpenProfileFolder(TxtProfileModsDir.Text, "mods", "Mod 文件夹");
        private void OnOpenScreenshotsDir(object sender, RoutedEventArgs e) => OpenProfileFolder(TxtProfileScreenshotsDir.Text, "screenshots", "截图文件夹");

        /// <summary>导出脚本与启动共用：按界面与设置组装启动选项；检查不通过时记日志并返回 null。</summary>
        private LaunchOptions? BuildLaunchOptions()
        {
            // Launch uses the global Java combo and memory box, not the profile fields, and
            // rejects memory under 256.
            if (_selected == null) return null;
            var java = CmbJava.SelectedItem as JavaInfo;
            if (java == null) { AppendLog("[错误] 请先选择 Java。"); return null; }
            if (!int.TryParse(TxtMemory.Text.Trim(), out var memory) || memory < 256)
            { AppendLog("[错误] 最大内存需要是 ≥256 的整数。"); return null; }

            // Minimum memory is half the maximum, capped at 512: 1024 gives 512, and 600 gives
            // 300. Window size is clamped to between 320×240 and 7680×4320. Offline play leaves
            // UserType null.
            var options = new LaunchOptions
            {
                MinecraftDir = TxtMcDir.Text.Trim(),
                JavaExe = java.Path,
                MaxMemoryMb = memory,
                MinMemoryMb = Math.Min(512, memory / 2),
                PlayerName = ResolvePlayerName(),
                ExtraJvmArgs = TxtJvmArgs.Text,
                ExtraGameArgs = _settings.ExtraGameArgs,
                MemoryMode = _settings.MemoryMode,
                DisableWrapper = _settings.DisableWrapper,
                DisableUnsafeAgent = _settings.DisableUnsafeAgent,
                GameWidth = Math.Clamp(_settings.WindowWidth, 320, 7680).ToString(),
                GameHeight = Math.Clamp(_settings.WindowHeight, 240, 4320).ToString(),
                Isolated = _settings.IsolateAllVersions,
                AccessToken = _accessToken,
                Uuid = _uuid,
                UserType = IsOffline ? null : "msa",
                Profile = _selected.Profile
            };
            // Profile launch settings are applied after all global values are filled in.
            ApplyProfileLaunchSettings(options);
            return options;
        }

        private void OnExportLaunchScript(object sender, RoutedEventArgs e)
        {
            var options = BuildLaunchOptions();
            // A null result was already logged by BuildLaunchOptions, so nothing more is reported
            // here.
            if (options == null || _selected == null) return;

            var dialog = new SaveFileDialog
            {
                Title = "导出启动脚本",
                FileName = "启动-" + _selected.Version.Id + ".bat",
                Filter = "批处理文件 (*.bat)|*.bat"
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                var version = _selected.Version;
                // Working directory priority: an explicit profile VersionDir wins, then the
                // isolated per-version folder, then the shared game root. This mirrors how
                // ModInstalledText picks its root, except ModInstalledText ignores isolation.
                var versionDir = !string.IsNullOrWhiteSpace(options.Profile.VersionDir) ? options.Profile.VersionDir
                    : options.Isolated ? Path.Combine(options.MinecraftDir, "versions", version.Id) : options.MinecraftDir;
                // Natives always sit under the shared game root's versions folder, whichever
                // working directory is chosen above.
                var nativesDir = Path.Combine(options.MinecraftDir, "versions", version.Id, "natives");
                var args = new List<string>();
                args.AddRange(LaunchArguments.BuildJvmArgs(version, options, versionDir, nativesDir));
                args.AddRange(LaunchArguments.BuildGameArgs(version, options, versionDir));
                // The script starts with chcp 65001 so the console reads the file as UTF-8,
                // written below without a byte-order mark, which cmd would read as part of the
                // first command; paths with Chinese characters would otherwise garble. cd /d
                // switches drive as well as folder, so relative game paths resolve against
                // versionDir.
                var script = "@echo off\r\nchcp 65001 >nul\r\ncd /d \"" + versionDir + "\"\r\n\"" + options.JavaExe + "\" " +
                    string.Join(" ", args.Select(Quote)) + "\r\n";
                // The UTF-8 encoding is created without a byte-order mark to match the chcp 65001
                // line at the top of the script.
                File.WriteAllText(dialog.FileName, script, new UTF8Encoding(false));
                AppendLog("[提示] 启动脚本已导出：" + dialog.FileName);
            }
            catch (Exception ex)
            {
                AppendLog("[错误] 导出启动脚本失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Only arguments that contain a space are wrapped in quotes; every other argument is
        /// written exactly as given.
        /// </summary>
        private static string Quote(string s) => s.Contains(' ') ? "\"" + s + "\"" : s;
    }
}
