/*
 * Mutable settings holder passed as one object to GameLauncher.LaunchAsync and on to
 * LaunchArguments, so a new option is set here and read there.
 */
namespace MCLauncher.Core;

/// <summary>一次启动（或导出启动脚本）所用的全部选项。</summary>
public class LaunchOptions
{
    public string MinecraftDir { get; set; } = "";
    /// <summary>
    /// LaunchAsync throws FileNotFoundException when this path does not exist.
    /// </summary>
    public string JavaExe { get; set; } = "";
    public int MaxMemoryMb { get; set; } = 2048;
    public int MinMemoryMb { get; set; } = 512;
    public string PlayerName { get; set; } = "Steve";
    public string ExtraJvmArgs { get; set; } = "";
    public string ExtraGameArgs { get; set; } = "";
    public int MemoryMode { get; set; }
    public bool DisableWrapper { get; set; }
    public bool DisableUnsafeAgent { get; set; }
    public string GameWidth { get; set; } = "";
    public string GameHeight { get; set; } = "";
    /// <summary>
    /// Makes versions/&lt;id&gt; under MinecraftDir the game directory, but only while
    /// Profile.VersionDir is blank.
    /// </summary>
    public bool Isolated { get; set; }
    public string? AccessToken { get; set; }
    public string? Uuid { get; set; }
    public string? UserType { get; set; }
    public VersionProfile Profile { get; set; } = new();
    public string? AutoServer { get; set; }

    // —— 以下由 GameLauncher 使用 ——
    public string PreLaunchCommand { get; set; } = "";   // 游戏启动前执行的命令
    public string CustomInfo { get; set; } = "";         // 显示在 --versionType 的自定义信息
    public string WindowTitle { get; set; } = "";        // 游戏窗口标题
    public int ProcessPriority { get; set; }             // 0 普通 / 1 较高 / 2 高 / 3 较低
    public bool AutoChineseLanguage { get; set; }        // 没有 options.txt 时写入 lang:zh_cn
}
