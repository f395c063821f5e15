/*
 * Installs version 24w33a into a temporary folder and launches it with the java found on PATH. It
 * then checks the argument values that come back through GameLauncher.OnLog, the exit line and the
 * options.txt that is written. A second test checks the error message when the client jar is
 * absent.
 */
using System.Text.Json.Nodes;
using MCLauncher.Core;
using Xunit;

namespace MCLauncher.Tests;

/// <summary>Launches the stand-in game (stubs/game, served as the client jar) of the stand-in's version 24w33a,
/// which has no libraries, so its classpath is the jar alone.</summary>
public class GameLauncherTests
{
    /// <summary>
    /// Takes the first PATH folder that holds a file named java; First throws when there is none,
    /// which fails the tests of this class.
    /// </summary>
    private static readonly string Java = Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
        .Select(d => Path.Combine(d, "java")).First(File.Exists);

    [Fact]
    public async Task LaunchPassesArgumentsAndLogsExit()
    {
        using var tmp = new TempDir();
        var mcDir = tmp.Combine(".minecraft");
        var remote = (await VersionManifest.FetchBySourceAsync(2)).Single(v => v.Id == "24w33a");
        await new VersionInstaller(source: 2).InstallAsync(mcDir, remote);
        var version = VersionRepository.Scan(mcDir).Single();

        var lines = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var launcher = new GameLauncher();
        launcher.OnLog += lines.Enqueue;
        var options = new LaunchOptions
        {
            MinecraftDir = mcDir, JavaExe = Java, PlayerName = "Alex", Isolated = true,
            CustomInfo = "零号自定义", AutoChineseLanguage = true,
        };
        using var process = await launcher.LaunchAsync(version, options);
        await process.WaitForExitAsync();
        // The exit line can arrive after WaitForExitAsync returns, so this polls for up to 50 ×
        // 100 ms = 5 s until the last line mentions the exit code.
        for (var i = 0; i < 50 && !lines.LastOrDefault("").Contains("退出代码"); i++) await Task.Delay(100);

        var logs = lines.ToList();
        var gameDir = Path.Combine(mcDir, "versions", "24w33a");
        // Each value is read as the log line that follows its flag.
        Assert.Equal("Alex", logs[logs.IndexOf("--username") + 1]);
        Assert.Equal(LaunchArguments.OfflineUuid("Alex"), logs[logs.IndexOf("--uuid") + 1]);
        Assert.Equal(gameDir, logs[logs.IndexOf("--gameDir") + 1]);
        Assert.Equal("零号自定义", logs[logs.IndexOf("--versionType") + 1]);
        Assert.Equal("[提示] 游戏已退出，退出代码：0", logs[^1]);
        // Isolated makes versions/24w33a the game directory, and AutoChineseLanguage writes the
        // language line into options.txt there.
        Assert.Equal("lang:zh_cn", File.ReadAllText(Path.Combine(gameDir, "options.txt")).Trim());
    }

    [Fact]
    public async Task MissingJarFails()
    {
        using var tmp = new TempDir();
        var version = new MinecraftVersion
        {
            Id = "24w33a", VersionDir = tmp.Combine("versions", "24w33a"),
            Json = new JsonObject { ["mainClass"] = "net.minecraft.client.main.Main" },
        };
        var ex = await Assert.ThrowsAsync<FileNotFoundException>(() =>
            new GameLauncher().LaunchAsync(version, new LaunchOptions { MinecraftDir = tmp.Path, JavaExe = Java }));
        // The message includes the version id and the full JarPath.
        Assert.Equal($"找不到版本 24w33a 的游戏文件：{version.JarPath}，请重新安装该版本。", ex.Message);
    }
}
