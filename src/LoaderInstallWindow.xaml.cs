/*
 * Runs a dialog that installs a mod loader onto an already installed game version. Once the window
 * has loaded, the base game version is resolved and the loader's builds for it are fetched into
 * the list, with the first build selected. Installing resolves the game version again, reads the
 * saved download settings and calls LoaderInstaller.InstallAsync. On success it stores the new
 * version ID and closes with a true result. The _installing flag and the disabled buttons stop a
 * second install, or closing the window, while an install is running.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using MCLauncher.Core;

namespace MCLauncher
{
    // “为已安装版本安装加载器”对话框：选择游戏版本对应的原版版本号（默认自动识别）
    // 和加载器版本号，然后调用 LoaderInstaller 安装。安装完成后返回新生成的版本 ID。
    public partial class LoaderInstallWindow : Window
    {
        private readonly string _loader;
        private readonly MinecraftVersion _version;
        private readonly string _minecraftDir;
        private bool _installing;

        // 安装成功后的版本 ID（对话框 DialogResult = true 时可读）。
        public string InstalledVersionId { get; private set; } = "";

        public LoaderInstallWindow(string loader, MinecraftVersion version, string minecraftDir)
        {
            InitializeComponent();
            _loader = loader;
            _version = version;
            _minecraftDir = minecraftDir;

            TxtTitle.Text = $"{loader} 安装";
            TxtTarget.Text = $"{version.Id}（需要 Java {version.RequiredJavaMajor}）";
            Title = $"{loader} 安装 - {version.Id}";

            // Builds are fetched once, after the window has loaded, so construction does not wait
            // on the network.
            Loaded += async (_, _) => await LoadBuildsAsync();
        }

        // 取游戏版本对应的原版版本号：开头是数字版本号就取它，
        // 否则含多个数字版本号时取最后一个，再否则直接用原字符串。
        // 返回 null 表示无法识别（TxtStatus 已写明原因）。
        private string? ResolveMcVersion()
        {
            string mcVersion = _version.BaseVersion;
            // For a BaseVersion such as 1.20.1-custom, this anchored pattern returns 1.20.1
            // directly.
            var numeric = Regex.Match(mcVersion, @"^\d+\.\d+(?:\.\d+)?");
            if (numeric.Success)
                return numeric.Value;

            // 字符串中含多个数字版本号时取末尾的那个。
            var matches = Regex.Matches(mcVersion, @"\d+\.\d+(?:\.\d+)?");
            // Without a leading number, as in pack-1.0-for-1.20.1, the last of several matches
            // (1.20.1) is used; a single non-leading match is not taken, and the whole string is
            // returned instead.
            if (matches.Count > 1) return matches[^1].Value;

            if (!string.IsNullOrWhiteSpace(mcVersion)) return mcVersion;

            TxtStatus.Text = "无法识别该版本对应的原版版本号，请先安装对应的原版版本。";
            return null;
        }

        private async Task LoadBuildsAsync()
        {
            // Install stays disabled until builds are found, so an empty, unresolved or failed
            // fetch leaves nothing to install.
            BtnInstall.IsEnabled = false;
            LstLoaderVersions.ItemsSource = null;
            TxtStatus.Text = "正在获取可用版本…";
            try
            {
                string? mcVersion = ResolveMcVersion();
                if (mcVersion is null) return;

                List<LoaderBuild> builds = await LoaderInstaller.FetchBuildsAsync(_loader, mcVersion);
                if (builds.Count == 0)
                {
                    TxtStatus.Text = $"{_loader} 没有适用于 {mcVersion} 的版本。";
                    return;
                }
                LstLoaderVersions.ItemsSource = builds;
                LstLoaderVersions.SelectedIndex = 0;
                TxtStatus.Text = $"找到 {builds.Count} 个可用版本（游戏 {mcVersion}）。";
                BtnInstall.IsEnabled = true;
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"获取失败：{ex.Message}";
            }
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        private async void OnInstall(object sender, RoutedEventArgs e)
        {
            // Stops re-entry, because with async void a second click can arrive while the first
            // install is still awaiting.
            if (_installing) return;
            if (LstLoaderVersions.SelectedItem is not LoaderBuild build) return;

            _installing = true;
            BtnInstall.IsEnabled = false;
            BtnClose.IsEnabled = false;

            try
            {
                string? mcVersion = ResolveMcVersion();
                if (mcVersion is null)
                {
                    // Resolution failed before any work began, so the controls are unlocked again
                    // and the reason written by ResolveMcVersion stays shown.
                    _installing = false;
                    BtnInstall.IsEnabled = true;
                    BtnClose.IsEnabled = true;
                    return;
                }

                var settings = AppSettingsStore.Load();
                // Progress messages are passed through Dispatcher.Invoke so each one is written to
                // TxtStatus on the UI thread; this call is given no way to be cancelled.
                string versionId = await LoaderInstaller.InstallAsync(
                    _loader, mcVersion, build.Version, _minecraftDir,
                    message => Dispatcher.Invoke(() => TxtStatus.Text = message),
                    System.Threading.CancellationToken.None,
                    settings.DownloadThreads, settings.DownloadSpeedLimit, settings.DownloadSource);

                InstalledVersionId = versionId;
                TxtStatus.Text = $"安装完成：{versionId}";
                // Setting DialogResult closes a window opened with ShowDialog; on this path the
                // buttons are left disabled.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"安装失败：{ex.Message}";
                // On failure, the flag and buttons are reset so the user can choose another build
                // or close the dialog.
                _installing = false;
                BtnInstall.IsEnabled = true;
                BtnClose.IsEnabled = true;
            }
        }
    }
}
