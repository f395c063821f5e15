/*
 * Presents one installed game version as a list row, combining the version's ID and type with the
 * profile's title, description and icon. Images are decoded through LoadImage, which keeps a
 * shared static cache keyed by path and last write time. A lazily built default icon is used
 * whenever the profile icon is missing or cannot be loaded. Visibility properties let bindings
 * hide the description and the selection marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MCLauncher.Core;
using System.Windows.Media.Imaging;

namespace MCLauncher
{
    // 版本列表的一行：游戏版本 + 对应的 VersionProfile。
    // 标题/描述/图标委托给 Profile，加载器由版本 JSON 识别。
    public class VersionItem
    {
        public MinecraftVersion Version { get; init; } = new();
        public VersionProfile Profile { get; init; } = new();

        public string Title => Profile.Title;
        public string Id => Version.Id;
        /// <summary>
        /// Computed again from the version JSON on every read, not stored.
        /// </summary>
        public string Loader => VersionProfile.DetectLoader(Version.Json);
        // 类型与版本 ID 放在同一行（"正式版  1.21.1"）。
        public string Subtitle => TypeText + "  " + Version.Id;

        /// <summary>
        /// Any type string not listed here is shown unchanged.
        /// </summary>
        public string TypeText => Version.Type switch
        {
            "release" => "正式版",
            "snapshot" => "快照",
            "old_beta" => "远古 Beta",
            "old_alpha" => "远古 Alpha",
            _ => Version.Type,
        };

        public string Description => Profile.Description;

        public System.Windows.Visibility HasDescription =>
            string.IsNullOrWhiteSpace(Profile.Description)
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;

        public BitmapImage? Icon => LoadImage(Profile.IconPath) ?? DefaultIcon;

        // 对外提供默认版本图标，与列表项共用同一实例。
        public static BitmapImage? DefaultIconForUi => DefaultIcon;

        private static BitmapImage? _defaultIcon;
        private static BitmapImage? DefaultIcon
        {
            get
            {
                // A failed load returns null without caching anything, so the next read tries
                // again.
                if (_defaultIcon != null) return _defaultIcon;
                try
                {
                    var img = new BitmapImage();
                    img.BeginInit();
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.UriSource = new Uri("pack://application:,,,/Assets/ver-1.png", UriKind.Absolute);
                    img.EndInit();
                    img.Freeze();
                    _defaultIcon = img;
                    return img;
                }
                catch
                {
                    return null;
                }
            }
        }

        // 选中标记。
        public bool IsSelected { get; set; }
        public System.Windows.Visibility IsSelectedText =>
            IsSelected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        // 图片解码缓存：键包含文件最后修改时间（Ticks），文件被编辑/替换后会重新解码。
        private static readonly Dictionary<string, BitmapImage> ImageCache =
            new(StringComparer.OrdinalIgnoreCase);

        public static BitmapImage? LoadImage(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;

            DateTime stamp;
            try
            {
                var fi = new FileInfo(path);
                // Missing files and unreadable paths both yield null, which lets Icon fall back to
                // the default image.
                if (!fi.Exists) return null;
                stamp = fi.LastWriteTimeUtc;
            }
            catch
            {
                return null;
            }

            // If icon.png is edited later, its write time gives a new tick count, so the old key
            // misses and the file is decoded again.
            string key = $"{path}|{stamp.Ticks}";
            // The dictionary is locked only for each lookup or store; decoding runs outside the
            // lock, so two threads may decode the same key, and the later store overwrites the
            // earlier one.
            lock (ImageCache)
            {
                if (ImageCache.TryGetValue(key, out var cached)) return cached;
            }

            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad：读完即释放文件句柄，文件可以被删除/重命名；
                // IgnoreImageCache：不使用 WPF 内部的图像缓存，替换后的文件能读到新内容。
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // Because of UriKind.Absolute, a relative path throws here and is caught below,
                // returning null.
                img.UriSource = new Uri(path, UriKind.Absolute);
                img.EndInit();
                img.Freeze();

                lock (ImageCache)
                {
                    // Entries are not evicted one by one: once the cache holds more than 200
                    // images, the whole cache is emptied and then the new image is added.
                    if (ImageCache.Count > 200) ImageCache.Clear();
                    ImageCache[key] = img;
                }
                return img;
            }
            catch
            {
                return null;
            }
        }
    }
}
