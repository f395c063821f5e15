/*
 * Starts the game as a child Java process: it checks the Java and jar paths, picks the game
 * directory, extracts native libraries, optionally seeds options.txt and runs a pre-launch
 * command, then builds JVM and game arguments and starts Java with redirected output. Both output
 * streams and the exit notice go to OnLog, and a background poll sets the window title afterwards.
 * CreateStartInfo is shared with the loader installer, so those child processes also run
 * windowless with captured output.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MCLauncher.Core;

/// <summary>启动游戏：准备目录与原生库，应用启动设置，启动 Java 并转发输出。</summary>
public class GameLauncher
{
    public event Action<string>? OnLog;

    public async Task<Process> LaunchAsync(MinecraftVersion version, LaunchOptions options, CancellationToken ct = default)
    {
        if (!File.Exists(options.JavaExe))
            throw new FileNotFoundException($"找不到 Java：{options.JavaExe}，请在设置中重新选择 Java。");
        if (!File.Exists(version.JarPath))
            throw new FileNotFoundException($"找不到版本 {version.Id} 的游戏文件：{version.JarPath}，请重新安装该版本。");

        // 游戏目录与导出启动脚本相同：配置的独立文件夹 → 版本隔离 → 游戏根目录
        var gameDir = !string.IsNullOrWhiteSpace(options.Profile.VersionDir) ? options.Profile.VersionDir
            : options.Isolated ? Path.Combine(options.MinecraftDir, "versions", version.Id) : options.MinecraftDir;
        Directory.CreateDirectory(gameDir);
        // Natives always live under the version folder in MinecraftDir, whatever game directory
        // was chosen.
        var nativesDir = Path.Combine(options.MinecraftDir, "versions", version.Id, "natives");
        NativeExtractor.Extract(version, options.MinecraftDir, nativesDir);

        var optionsTxt = Path.Combine(gameDir, "options.txt");
        // An existing options.txt is left untouched, so the player's own language choice wins.
        if (options.AutoChineseLanguage && !File.Exists(optionsTxt))
        {
            File.WriteAllText(optionsTxt, "lang:zh_cn\n");
            OnLog?.Invoke("[提示] 已写入中文语言设置 options.txt");
        }

        // Launch waits for this command to finish; its exit code is not checked, but cancelling ct
        // ends the wait by throwing.
        if (!string.IsNullOrWhiteSpace(options.PreLaunchCommand))
            await RunPreLaunchCommandAsync(options.PreLaunchCommand, gameDir, ct);

        var gameArgs = LaunchArguments.BuildGameArgs(version, options, gameDir);
        if (!string.IsNullOrWhiteSpace(options.CustomInfo))
            gameArgs[gameArgs.IndexOf("--versionType") + 1] = options.CustomInfo;

        var psi = CreateStartInfo(options.JavaExe, gameDir);
        // JVM 参数已指定 stdout/stderr 为 UTF-8
        psi.StandardOutputEncoding = psi.StandardErrorEncoding = Encoding.UTF8;
        foreach (var a in LaunchArguments.BuildJvmArgs(version, options, gameDir, nativesDir).Concat(gameArgs))
            psi.ArgumentList.Add(a);

        ct.ThrowIfCancellationRequested();
        OnLog?.Invoke($"[提示] 正在启动 {version.Id}，游戏目录：{gameDir}");
        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Output arrives line by line on background threads once BeginOutputReadLine and
        // BeginErrorReadLine run, so the handlers are attached before Start.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) OnLog?.Invoke(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) OnLog?.Invoke(e.Data); };
        process.Exited += (_, _) =>
        {
            process.WaitForExit(); // 等输出读完，退出记录排在最后
            OnLog?.Invoke($"[提示] 游戏已退出，退出代码：{process.ExitCode}");
        };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Priority can only be set after Start, and changing it can fail, for example when the
        // process has already exited; the failure is logged and the launch goes on.
        try
        {
            // 设置页优先级下拉框：普通 / 较高 / 高 / 较低
            process.PriorityClass = options.ProcessPriority switch
            {
                1 => ProcessPriorityClass.AboveNormal,
                2 => ProcessPriorityClass.High,
                3 => ProcessPriorityClass.BelowNormal,
                _ => ProcessPriorityClass.Normal,
            };
        }
        catch (Exception ex) { OnLog?.Invoke("[警告] 无法设置进程优先级：" + ex.Message); }

        // The title poll is not awaited, so LaunchAsync returns as soon as Java has started.
        if (!string.IsNullOrWhiteSpace(options.WindowTitle))
            _ = SetTitleWhenWindowAppearsAsync(process, options.WindowTitle);
        return process;
    }

    /// <summary>在游戏目录下用 cmd /c 执行启动前命令，等待结束并记录其输出。</summary>
    private async Task RunPreLaunchCommandAsync(string command, string gameDir, CancellationToken ct)
    {
        OnLog?.Invoke("[提示] 执行启动前命令：" + command);
        var psi = CreateStartInfo("cmd", gameDir);
        psi.Arguments = "/c " + command;
        using var p = Process.Start(psi)!;
        // Both pipes are drained concurrently before waiting for exit, so a command writing much
        // output cannot stall on a full pipe; stdout lines are logged before stderr lines rather
        // than interleaved.
        var output = p.StandardOutput.ReadToEndAsync(ct);
        var error = p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        foreach (var line in (await output + await error).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            OnLog?.Invoke(line.TrimEnd('\r'));
    }

    /// <summary>无窗口、重定向输出的进程启动信息（加载器安装器也用它）。</summary>
    internal static ProcessStartInfo CreateStartInfo(string fileName, string workingDir) => new(fileName)
    {
        WorkingDirectory = workingDir,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
    };

    /// <summary>轮询等到游戏窗口出现后设置标题；失败时忽略。</summary>
    private static async Task SetTitleWhenWindowAppearsAsync(Process process, string title)
    {
        try
        {
            // Polls once per second for up to 120 tries, about two minutes, stopping early if the
            // game exits; MainWindowHandle stays zero until Refresh sees a main window.
            for (var i = 0; i < 120 && !process.HasExited; i++)
            {
                await Task.Delay(1000);
                process.Refresh();
                if (process.MainWindowHandle == IntPtr.Zero) continue;
                SetWindowText(process.MainWindowHandle, title);
                return;
            }
        }
        catch { /* 窗口已关闭或非 Windows */ }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetWindowText(IntPtr hWnd, string text);
}
