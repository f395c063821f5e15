/*
 * Supplies bindable list rows for Modrinth search results and for choosing a version. ModrinthItem
 * wraps a project and a file name. It raises change notifications for Title when TitleMode changes
 * and for Icon when icon bytes are decoded. ModVersionItem formats a version's number, game
 * versions, loaders and publish date for display.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using MCLauncher.Core;

namespace MCLauncher
{
    // Modrinth 搜索结果列表项
    public class ModrinthItem : INotifyPropertyChanged
    {
        private int _titleMode; // 2 = 优先显示文件名，其他值 = 优先显示项目标题
        private BitmapImage? _icon;

        public ModrinthProject Project { get; init; } = new();
        public string FileName { get; set; } = "";

        public int TitleMode
        {
            get => _titleMode;
            set
            {
                if (_titleMode == value) return;
                _titleMode = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Title"));
            }
        }

        public string Title
        {
            get
            {
                // Mode 2 prefers the file name but falls back to the project title when the name
                // is empty; any other mode prefers the title and falls back to the file name.
                if (TitleMode == 2)
                    return string.IsNullOrEmpty(FileName) ? Project.Title : FileName;
                if (string.IsNullOrWhiteSpace(Project.Title)) return FileName;
                return Project.Title;
            }
        }

        public string Description => Project.Description;

        public string DownloadsText
        {
            get
            {
                if (Project.Downloads < 1000) return $"↓ {Project.Downloads}";
                // Counts of 1000 or more are shown in thousands with at most one decimal, for
                // example 12345 becomes ↓ 12.3k and 2000 becomes ↓ 2k.
                return $"↓ {Project.Downloads / 1000.0:0.#}k";
            }
        }

        public BitmapImage? Icon
        {
            get => _icon;
            private set
            {
                _icon = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Icon)));
            }
        }

        public void LoadIcon(byte[] bytes)
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = new MemoryStream(bytes);
            // OnLoad decodes the whole stream during EndInit, and Freeze makes the image usable
            // across threads before the setter notifies bindings.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            Icon = img;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    // 模组版本选择列表项
    public class ModVersionItem
    {
        public ModrinthVersion Version { get; init; } = new();
        public string FileName { get; set; } = "";

        public string Name =>
            string.IsNullOrWhiteSpace(Version.VersionNumber) ? Version.Name : Version.VersionNumber;

        public string SubText
        {
            get
            {
                // Shows at most four game versions and adds an ellipsis when there are more, so
                // five versions list the first four followed by ….
                string game = Version.GameVersions.Count == 0
                    ? "未知游戏版本"
                    : string.Join(", ", Version.GameVersions.Take(4)) +
                      (Version.GameVersions.Count > 4 ? " …" : "");
                string loader = Version.Loaders.Count == 0 ? "通用" : string.Join(", ", Version.Loaders);
                return $"{game}   ·   {loader}";
            }
        }

        public string DateText => Version.DatePublished?.ToLocalTime().ToString("yyyy-MM-dd") ?? "";
    }
}
