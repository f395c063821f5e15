/*
 * Defines the persisted launcher settings and loads and saves them as JSON in the data folder.
 * Property initializers supply the defaults, so a missing file, a null document or absent keys all
 * fall back to them. Load then clamps a few values into range before returning the object. Save
 * writes the whole object indented and swallows errors, so a failed write is silent and the next
 * Load still sees the previous file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MCLauncher.Core;

/// <summary>启动器设置（持久化到数据目录下的 launcher-settings.json）</summary>
public class AppSettings
{
    public bool StartMaximized { get; set; }
    public bool Animations { get; set; } = true;
    public int BackdropIndex { get; set; }
    public bool OfflineSkinLookup { get; set; } = true;
    public bool MusicEnabled { get; set; } = true;
    public int MusicVolume { get; set; } = 35;
    public int MusicTrack { get; set; }

    // —— 游戏设置 ——
    public int WindowWidth { get; set; } = 854;
    public int WindowHeight { get; set; } = 480;
    public string GameWindowTitle { get; set; } = "";
    public string CustomInfo { get; set; } = "";
    public string ExtraGameArgs { get; set; } = "";
    public string PreLaunchCommand { get; set; } = "";      // 游戏启动前执行的命令
    public bool IsolateAllVersions { get; set; }
    public int LauncherVisibility { get; set; }
    public int ProcessPriority { get; set; }
    public int WindowPreset { get; set; }
    public double LauncherWidth { get; set; }
    public double LauncherHeight { get; set; }
    public int MemoryMode { get; set; }      // 0 自适应 / 1 手动 / 2 高级
    public bool DisableWrapper { get; set; }   // 禁用 DXVK / dgVoodoo 版本包装
    public bool DisableUnsafeAgent { get; set; }    // 禁用启动器增强补丁
    public bool OptimizeBeforeLaunch { get; set; }    // 启动游戏前先做优化
    public int DownloadSource { get; set; }    // 0 自动 / 1 BMCLAPI / 2 Mojang
    public int VersionListSource { get; set; }   // 版本列表源：0 自动 / 1 BMCLAPI / 2 Mojang
    public int DownloadSpeedLimit { get; set; }    // 下载速度上限（KB/s，0 = 不限速）
    public int CommunitySource { get; set; }    // 社区内容（模组 / 资源 / 整合包）来源（0 官方优先 / 1 镜像优先 / 2 仅官方）
    public int CommunityFileNameFormat { get; set; }   // 社区内容文件名格式（0 下载源默认 / 1 名称-版本-加载器-游戏版本）
    public int ModTitleMode { get; set; }   // 模组标题显示（0 自动 / 1 中文 / 2 原名）
    public bool NotifyReleaseUpdate { get; set; }   // 启动器版本更新通知
    public bool NotifySnapshotUpdate { get; set; }  // 预览版通知

    public int DownloadThreads { get; set; } = 32;     // 下载线程数
    public bool AutoChineseLanguage { get; set; }    // 新建配置自动写入中文语言 zh_cn
    public bool LogAutoScroll { get; set; } = true;    // 日志自动滚动

}

public static class AppSettingsStore
{
    /// <summary>
    /// Lenient reading: key case is ignored, trailing commas are accepted, and numbers stored as
    /// strings, e.g. "35", still parse.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    /// <summary>
    /// Goes through AppPaths.DataFile, so the data folder is created whenever the path is read.
    /// </summary>
    private static string FilePath => AppPaths.DataFile("launcher-settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new();
            // A literal null in the file deserializes to null and is replaced by a default
            // instance.
            var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), ReadOptions) ?? new();
            // E.g. BackdropIndex 9 becomes 5 and MusicVolume -10 becomes 0; the other numeric
            // fields are taken as stored.
            s.BackdropIndex = Math.Clamp(s.BackdropIndex, 0, 5);
            s.MusicVolume = Math.Clamp(s.MusicVolume, 0, 100);
            s.MusicTrack = BackgroundMusic.NormalizeTrack(s.MusicTrack);
            return s;
        }
        catch
        {
            // Any read or parse error discards every stored value, not just the bad one, and
            // returns all defaults.
            return new();
        }
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            // Values are written as they are, without clamping; they are only corrected on the
            // next Load.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, WriteOptions));
        }
        catch
        {
        }
    }
}
