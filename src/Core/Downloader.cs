/*
 * Downloads a batch of files in parallel, each first to a .part file that is checked for size and
 * SHA1 before it replaces the target, with an optional global speed cap. DownloadAllAsync fans
 * items out to TryFetchAsync, trying the main URL and then the fallback; all workers share the
 * byte counter and stopwatch used by ThrottleAsync, and both are reset at the start of each batch.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;

namespace MCLauncher.Core;

/// <summary>多线程下载器：跳过已存在且校验通过的文件，失败时换备用地址，可限速。</summary>
public class Downloader
{
    private readonly int _threads;
    private readonly HttpClient _http;
    private readonly int _speedLimitKb;
    private readonly Stopwatch _clock = new();
    private long _bytes;

    public event Action<string>? OnLog;
    public event Action<DownloadProgress>? OnProgress;

    public Downloader(int threads, HttpClient? http, int speedLimitKb)
    {
        // Zero or negative counts are raised to one worker.
        _threads = Math.Max(1, threads);
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        _speedLimitKb = speedLimitKb;
    }

    /// <summary>下载全部文件，返回失败的个数。</summary>
    public async Task<int> DownloadAllAsync(IEnumerable<DownloadItem> items, CancellationToken ct)
    {
        var list = items.ToList();
        int completed = 0, failed = 0;
        _clock.Restart();
        _bytes = 0;
        await Parallel.ForEachAsync(list, new ParallelOptions { MaxDegreeOfParallelism = _threads, CancellationToken = ct }, async (item, token) =>
        {
            // Short-circuiting means a file that already passes the check costs no request, and
            // the fallback is tried only after the main URL fails.
            var ok = IsDone(item) || await TryFetchAsync(item.Url, item, token)
                     || (item.FallbackUrl != null && await TryFetchAsync(item.FallbackUrl, item, token));
            if (!ok) OnLog?.Invoke($"[错误] 下载失败：{item.Url}");
            // Only the counter for this outcome is incremented and the other is just read, so each
            // report shows this item's increment alongside the latest value of the other counter.
            var done = ok ? Interlocked.Increment(ref completed) : Volatile.Read(ref completed);
            var bad = ok ? Volatile.Read(ref failed) : Interlocked.Increment(ref failed);
            OnProgress?.Invoke(new DownloadProgress { Total = list.Count, Completed = done, Failed = bad, CurrentFile = Path.GetFileName(item.TargetPath) });
        });
        return failed;
    }

    private static bool IsDone(DownloadItem item) =>
        File.Exists(item.TargetPath) && (item.SkipIfExists || (!string.IsNullOrEmpty(item.Sha1) && Sha1Of(item.TargetPath) == item.Sha1.ToLowerInvariant()));

    /// <summary>下载到目标旁的临时文件，校验大小与 SHA1 后移入；失败返回 false。</summary>
    private async Task<bool> TryFetchAsync(string url, DownloadItem item, CancellationToken ct)
    {
        var temp = item.TargetPath + ".part";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(item.TargetPath)!);
            using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var src = await response.Content.ReadAsStreamAsync(ct);
                await using var dst = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                var buffer = new byte[81920];
                int n;
                while ((n = await src.ReadAsync(buffer, ct)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                    await ThrottleAsync(n, ct);
                }
            }
            // A Size of zero or less skips the length check and an empty Sha1 skips the hash, so
            // such items are accepted once the transfer finishes.
            if (item.Size > 0 && new FileInfo(temp).Length != item.Size)
                throw new InvalidDataException("文件大小不符");
            if (!string.IsNullOrEmpty(item.Sha1) && Sha1Of(temp) != item.Sha1.ToLowerInvariant())
                throw new InvalidDataException("SHA1 校验失败");
            File.Move(temp, item.TargetPath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) // 超时也算失败
        {
            // The filter lets a cancellation requested through ct propagate, while any other
            // error, including an HttpClient timeout surfacing as a cancellation, is logged and
            // the partial file removed so the next URL starts clean.
            OnLog?.Invoke($"[警告] {Path.GetFileName(item.TargetPath)}：{ex.Message}");
            try { File.Delete(temp); } catch { }
            return false;
        }
    }

    /// <summary>限速：总下载量超过「限速 × 已用时间」时等待。</summary>
    private async Task ThrottleAsync(int bytes, CancellationToken ct)
    {
        if (_speedLimitKb <= 0) return;
        var total = Interlocked.Add(ref _bytes, bytes);
        // Milliseconds the batch is ahead of schedule: with a 1024 KB limit and 2,097,152 bytes
        // after 1500 ms the budget is 2000 ms, so this waits 500 ms; the counter is shared, so the
        // cap covers all workers together.
        var ahead = total * 1000.0 / (_speedLimitKb * 1024.0) - _clock.ElapsedMilliseconds;
        if (ahead > 0) await Task.Delay(TimeSpan.FromMilliseconds(ahead), ct);
    }

    private static string Sha1Of(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA1.HashData(stream)).ToLowerInvariant();
    }
}
