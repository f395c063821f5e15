/*
 * Updates the launcher from GitHub releases. LoadFeed reads update.json from the app root and
 * fills default URLs from owner and repo. CheckAsync asks the releases API for the latest release
 * and returns an UpdateInfo only when its version is newer. DownloadAsync stores the verified exe
 * as a pending file. ApplyPendingAndRestart hands the swap to a cmd script. The pending exe and
 * its version file stay in the data directory between runs until they are applied or discarded.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MCLauncher.Core;

/// <summary>
/// 自动更新 —— 完全自建，没有任何云数据库、没有第三方服务。
///
/// 它的工作方式就是一个自托管的更新源：
///   启动器启动后读取 update.json（你放在便携目录里），
///   用里面的地址去 GitHub Releases 取「最新 Release 的 API」，
///   比较版本号 —— 不一样就下载新版 exe。
///
/// 网络策略：
///   - check 只取 releases/latest，15s 超时，
///     断网/超时/解析失败一律静默忽略。
///   - download 走流式写入 .part，完成后原子 Move，末尾做 MZ 头校验（Release 给出摘要时再核对 SHA-256），
///     任何一步失败自动切到镜像端点重试。
///   - 覆盖当前 exe 的动作交给 .cmd 脚本：进程自己无法覆盖自己正在运行的 exe。
/// </summary>
public static class Updater
{
    /// <summary>
    /// The feed file is read from AppPaths.Root, not from the data directory used for pending
    /// files.
    /// </summary>
    private const string FeedFileName = "update.json";
    /// <summary>
    /// Used both to build the latest-release download URL and to pick the matching asset from the
    /// API response.
    /// </summary>
    private const string AssetName = "ZeroLauncher.exe";

    // 复用 HttpClient，内部连接池保活省一次 TLS 握手；
    // 超时由每次调用自己掐（交给 CancellationToken），
    // HttpClient.Timeout 设 Timeout.InfiniteTimeSpan 避免与外部取消冲突。
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = true,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(8),
        PooledConnectionLifetime = TimeSpan.FromMinutes(10)
    })
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };

    static Updater()
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("ZeroLauncher-Updater/1.0");
    }

    /// <summary>
    /// PendingFile holds the downloaded exe and PendingInfoFile holds its version text;
    /// DiscardPending and a failed apply remove both.
    /// </summary>
    private static string PendingFile => AppPaths.DataFile("update.pending");
    private static string PendingInfoFile => AppPaths.DataFile("update.pending.json");

    /// <summary>当前版本（取自 exe 的 AssemblyVersion，而不是硬编码的字符串）</summary>
    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);

    /// <summary>当前版本的展示文本</summary>
    public static string CurrentVersionText
    {
        get
        {
            var v = CurrentVersion;
            return v.Build > 0 ? $"{v.Major}.{v.Minor}.{v.Build}" : $"{v.Major}.{v.Minor}";
        }
    }

    /// <summary>是否已有下载完成、待替换的更新包</summary>
    public static bool HasPending => File.Exists(PendingFile);

    /// <summary>
    /// 读更新源配置。
    /// 优先级：update.json 里的完整 url → 用 owner/repo 自己拼 Release 资产地址。
    /// 拼 Release 地址反而更稳：GitHub 上永久有效，不需要你维护任何服务器。
    /// </summary>
    public static UpdateFeed? LoadFeed()
    {
        try
        {
            var path = Path.Combine(AppPaths.Root, FeedFileName);
            if (!File.Exists(path)) return null;
            var feed = JsonSerializer.Deserialize<UpdateFeed>(
                File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return feed == null ? null : Normalize(feed);
        }
        catch { return null; }
    }

    private static UpdateFeed Normalize(UpdateFeed feed)
    {
        // An explicit Url in the file is kept; the default is filled in only when Url is blank and
        // both owner and repo are given.
        if (string.IsNullOrWhiteSpace(feed.Url) && !string.IsNullOrWhiteSpace(feed.Owner)
            && !string.IsNullOrWhiteSpace(feed.Repo))
        {
            // latest 资产地址：永远指向最新一次 Release，本身就是静态文件直链
            feed.Url = $"https://github.com/{feed.Owner}/{feed.Repo}/releases/latest/download/{AssetName}";
        }
        if (string.IsNullOrWhiteSpace(feed.Page) && !string.IsNullOrWhiteSpace(feed.Owner)
            && !string.IsNullOrWhiteSpace(feed.Repo))
        {
            feed.Page = $"https://github.com/{feed.Owner}/{feed.Repo}/releases/latest";
        }
        return feed;
    }

    /// <summary>
    /// 通过 GitHub Releases API 检查最新版本。
    /// 15 秒超时、静默失败，不阻断任何用户操作。
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(UpdateFeed feed, CancellationToken token = default)
    {
        // Owner and repo are required even when a Url is set, because the check queries the
        // repository's releases API.
        if (string.IsNullOrWhiteSpace(feed.Owner) || string.IsNullOrWhiteSpace(feed.Repo)) return null;

        // The request ends at the caller's cancellation or after 15 s, whichever comes first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        cts.CancelAfter(TimeSpan.FromSeconds(15));

        try
        {
            var api = $"https://api.github.com/repos/{feed.Owner}/{feed.Repo}/releases/latest";
            using var resp = await Http.GetAsync(api, cts.Token);
            if (!resp.IsSuccessStatusCode) return null;
            await using var stream = await resp.Content.ReadAsStreamAsync(cts.Token);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cts.Token);
            var root = doc.RootElement;

            var tag = root.TryGetProperty("tag_name", out var t) ? t.GetString() ?? "" : "";
            var notes = root.TryGetProperty("body", out var b) ? b.GetString() ?? "" : "";

            // Starts from the feed's URL and is replaced by the matching asset's
            // browser_download_url when the release has one.
            string? downloadUrl = feed.Url;
            string? sha256 = null;
            if (root.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
            {
                foreach (var asset in assets.EnumerateArray())
                {
                    var name = asset.TryGetProperty("name", out var n) ? n.GetString() : null;
                    if (string.Equals(name, AssetName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (asset.TryGetProperty("browser_download_url", out var u)
                            && !string.IsNullOrEmpty(u.GetString()))
                            downloadUrl = u.GetString();
                        // GitHub 给每个资产算好的摘要（"sha256:<hex>"），下载后用它核对整个文件
                        if (asset.TryGetProperty("digest", out var d) && d.GetString() is { } digest
                            && digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
                            sha256 = digest[7..];
                        break;
                    }
                }
            }

            var remote = ParseVersion(tag);
            if (remote == null) return null;
            if (remote <= CurrentVersion) return null;

            return new UpdateInfo
            {
                Version = tag.TrimStart('v', 'V'),
                Notes = notes,
                Url = downloadUrl!,
                Page = feed.Page,
                Sha256 = sha256
            };
        }
        catch { return null; }
    }

    private static Version? ParseVersion(string tag)
    {
        // Trace: "v1.2.0-beta1" is cut to "1.2.0", parsed as 1, 2, 0, and the unused slots stay 0,
        // giving 1.2.0.0. Parts beyond the fourth are ignored, and any part that is not a number
        // gives null.
        var s = tag.Trim().TrimStart('v', 'V');
        // 丢掉预发布后缀：1.2.0-beta1 → 1.2.0
        var cut = s.IndexOfAny(new[] { '-', '+', ' ' });
        if (cut > 0) s = s[..cut];
        var parts = s.Split('.');
        if (parts.Length == 0) return null;
        var nums = new int[4];
        for (int i = 0; i < parts.Length && i < 4; i++)
        {
            if (!int.TryParse(parts[i], out var n)) return null;
            nums[i] = n;
        }
        return new Version(nums[0], nums[1], nums[2], nums[3]);
    }

    /// <summary>
    /// 流式下载。progress 为 0-100。
    /// 先写 .part，最后原子 Move；末尾做 PE 头校验，防止把 HTML 错误页落盘当成 exe；有摘要时再核对 SHA-256。
    /// 主地址失败（404 / 连接超时 / 断流）时切镜像再试一次。
    /// </summary>
    public static async Task DownloadAsync(UpdateInfo info, UpdateFeed feed, IProgress<double>? progress, CancellationToken token)
    {
        // The release URL is tried before the mirror; blank entries and a mirror equal to the
        // release URL are removed.
        var urls = new[] { info.Url, feed.Mirror }.Where(u => !string.IsNullOrWhiteSpace(u)).Distinct().ToArray();
        Exception? last = null;

        foreach (var url in urls)
        {
            try
            {
                // Every attempt writes to the same pending path, which a failed attempt deletes
                // before the next URL is tried.
                await DownloadCoreAsync(url, PendingFile, info.Sha256, progress, token);
                // The version text is written only after the pending exe has been moved into
                // place, so it never describes a partial download.
                File.WriteAllText(PendingInfoFile, info.Version);
                return;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Only failures other than cancellation reach here; a cancellation is rethrown at
                // once and the mirror is not tried. If every URL fails, the last error is thrown.
                last = ex;
                TryDelete(PendingFile);
            }
        }
        throw last ?? new InvalidOperationException("没有可用的下载地址");
    }

    private static async Task DownloadCoreAsync(string url, string target, string? sha256, IProgress<double>? progress, CancellationToken token)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A 10-minute cap on the whole download, on top of the caller's token.
        cts.CancelAfter(TimeSpan.FromMinutes(10));

        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        response.EnsureSuccessStatusCode();
        var mime = response.Content.Headers.ContentType?.MediaType;
        if (mime != null && mime.Contains("html", StringComparison.OrdinalIgnoreCase))
            throw new HttpRequestException("下载源返回了错误页面");

        var total = response.Content.Headers.ContentLength ?? -1;
        // Data goes to a .part file beside the target, so the pending path only ever holds a file
        // that passed every check.
        var temp = target + ".part";

        await using (var src = await response.Content.ReadAsStreamAsync(cts.Token))
        await using (var dst = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
        {
            var buffer = new byte[81920];
            long read = 0;
            int n;
            while ((n = await src.ReadAsync(buffer, cts.Token)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n), cts.Token);
                read += n;
                if (total > 0) progress?.Report(read * 100.0 / total);
            }
            // Anything under 1 MiB (1,048,576 bytes) is rejected as incomplete.
            if (read < 1_048_576)
                throw new InvalidOperationException($"下载的文件过小（{read} 字节），可能不是完整程序");
        }

        await using (var fs = File.OpenRead(temp))
        {
            var head = new byte[2];
            // The file must start with the bytes 'M' and 'Z'.
            if (await fs.ReadAsync(head, cts.Token) < 2 || head[0] != (byte)'M' || head[1] != (byte)'Z')
                throw new InvalidOperationException("下载的文件不是有效的程序");
            // 镜像下载的文件也按 Release 的摘要核对
            fs.Position = 0;
            // Convert.ToHexString gives upper-case hex, so the comparison with the digest ignores
            // case.
            if (sha256 != null && !string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(fs, cts.Token)), sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("下载的文件与 Release 的 SHA-256 摘要不符");
        }

        // Overwrites any earlier pending exe.
        File.Move(temp, target, overwrite: true);
    }

    /// <summary>
    /// 应用已下载的更新：写一个守护脚本，让当前进程退出后再替换 exe 并重启。
    /// </summary>
    public static bool ApplyPendingAndRestart()
    {
        // Returns false when nothing is pending; true only means the script was started, and this
        // method does not end the current process.
        if (!File.Exists(PendingFile)) return false;

        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
            {
                // Without a usable path to the running exe, the pending update is dropped so it is
                // not retried on every start.
                TryDelete(PendingFile);
                return false;
            }

            // Any leftover .old file from an earlier update is removed first, so the script's
            // first move has a free name.
            var oldFile = exe + ".old";
            TryDelete(oldFile);

            // 给主进程 2～3 秒退出，紧接着再 Move。
            // 用 move 而不是 copy：前者是原子的，不会把启动器替换成半截文件。
            var script =
                "@echo off\r\n" +
                "chcp 65001 >nul\r\n" +
                "ping 127.0.0.1 -n 3 >nul\r\n" +
                $"move /y \"{exe}\" \"{oldFile}\" >nul\r\n" +
                $"move /y \"{PendingFile}\" \"{exe}\" >nul\r\n" +
                $"start \"\" \"{exe}\"\r\n" +
                $"del \"{PendingInfoFile}\" >nul 2>nul\r\n" +
                $"del \"{oldFile}\" >nul 2>nul\r\n" +
                "del \"%~f0\" >nul 2>nul\r\n";

            var scriptPath = AppPaths.DataFile("apply-update.cmd");
            // Written without a BOM so the first line reads as @echo off; chcp 65001 then makes
            // cmd read the UTF-8 paths correctly.
            File.WriteAllText(scriptPath, script, new UTF8Encoding(false));

            // The script waits about two seconds, moves the current exe to .old, moves the pending
            // file into place, starts it, and then deletes the version file, the .old file and
            // itself.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{scriptPath}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = AppPaths.Root
            });
            return true;
        }
        catch
        {
            // Any failure here discards the pending exe and its version file.
            TryDelete(PendingFile);
            TryDelete(PendingInfoFile);
            return false;
        }
    }

    /// <summary>读取已暂存更新的版本号</summary>
    public static string PendingVersion
    {
        get
        {
            // Returns an empty string when nothing is pending or the file cannot be read.
            try { return File.Exists(PendingInfoFile) ? File.ReadAllText(PendingInfoFile).Trim() : ""; }
            catch { return ""; }
        }
    }

    public static void DiscardPending()
    {
        TryDelete(PendingFile);
        TryDelete(PendingInfoFile);
    }

    private static void TryDelete(string path)
    {
        // Errors are ignored, so cleanup never throws.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
