/*
 * Runs Downloader against a throwaway HttpListener on a free loopback port, so each test instance
 * has its own server. The constructor starts the listener and an accept loop that is not awaited.
 * Each request is answered on its own task and counted per path in _hits, so tests can tell which
 * URLs were never requested. Dispose closes the listener, which makes the pending GetContextAsync
 * throw and ends the loop.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MCLauncher.Core;
using Xunit;

namespace MCLauncher.Tests;

/// <summary>Downloader against an HttpListener on 127.0.0.1: /missing* answer 404, /big* 16 KB, /slow* "hello" after 10 s, anything else "hello".</summary>
public sealed class DownloadTests : IDisposable
{
    /// <summary>
    /// Lower-case hex. The first item of DownloadAllSkipsFallsBackAndCountsFailures passes it
    /// upper-cased, so that file is kept only if the downloader's SHA-1 comparison ignores case.
    /// </summary>
    private const string HelloSha1 = "aaf4c61ddcc5e8a2dabede0f3b482cd9aea9434d";
    private readonly HttpListener _server = new();
    /// <summary>
    /// Request count per absolute path, updated from AnswerAsync tasks that run at the same time,
    /// hence the concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _hits = new();
    private readonly string _base;

    public DownloadTests()
    {
        // Port 0 lets the OS pick a free port; it is read back into _base and the probe is stopped
        // so HttpListener can take the port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _base = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_base);
        _server.Start();
        // Not awaited; the loop keeps running until Dispose closes the listener.
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is closed, and returning here is what ends
            // the loop.
            try { ctx = await _server.GetContextAsync(); } catch { return; }
            // Not awaited, so the 10-second /slow reply does not hold up other requests.
            _ = AnswerAsync(ctx);
        }
    }

    private async Task AnswerAsync(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        // Counted before any delay, so a request the client has already given up on still shows up
        // in _hits.
        _hits.AddOrUpdate(path, 1, (_, n) => n + 1);
        try
        {
            if (path.StartsWith("/slow")) await Task.Delay(10000);
            if (path.StartsWith("/missing")) ctx.Response.StatusCode = 404;
            else await ctx.Response.OutputStream.WriteAsync(path.StartsWith("/big") ? new byte[16384] : "hello"u8.ToArray());
            // Close ends the response; a 404 goes out with an empty body.
            ctx.Response.Close();
        }
        catch { /* the client went away */ }
    }

    public void Dispose() => _server.Close();

    [Fact]
    public async Task DownloadAllSkipsFallsBackAndCountsFailures()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.Combine("kept"), "hello");
        File.WriteAllText(dir.Combine("asis"), "anything");
        File.WriteAllText(dir.Combine("stale"), "old");
        // kept matches its digest and must not be fetched; asis exists and has SkipIfExists; stale
        // has the wrong content and is replaced; missing1 gets a 404 and falls back into a new sub
        // folder; corrupt receives a body that cannot match forty zeros; missing2 and its fallback
        // both return 404.
        var items = new[]
        {
            new DownloadItem { Url = _base + "kept", TargetPath = dir.Combine("kept"), Sha1 = HelloSha1.ToUpperInvariant() },
            new DownloadItem { Url = _base + "asis", TargetPath = dir.Combine("asis"), SkipIfExists = true },
            new DownloadItem { Url = _base + "stale", TargetPath = dir.Combine("stale"), Sha1 = HelloSha1 },
            new DownloadItem { Url = _base + "missing1", FallbackUrl = _base + "fallback", TargetPath = dir.Combine("sub", "fb"), Size = 5 },
            new DownloadItem { Url = _base + "corrupt", TargetPath = dir.Combine("bad"), Sha1 = new string('0', 40) },
            new DownloadItem { Url = _base + "missing2", FallbackUrl = _base + "missing3", TargetPath = dir.Combine("gone") },
        };
        var logs = new ConcurrentQueue<string>();
        var progress = new ConcurrentQueue<DownloadProgress>();
        var downloader = new Downloader(4, null, 0);
        downloader.OnLog += logs.Enqueue;
        downloader.OnProgress += progress.Enqueue;

        // The return value is the number of failed items, here corrupt and missing2.
        Assert.Equal(2, await downloader.DownloadAllAsync(items, default));

        // Items that are skipped never reach the server.
        Assert.False(_hits.ContainsKey("/kept") || _hits.ContainsKey("/asis"));
        Assert.Equal(("hello", "hello", "anything"), (File.ReadAllText(dir.Combine("stale")), File.ReadAllText(dir.Combine("sub", "fb")), File.ReadAllText(dir.Combine("asis"))));
        // After the primary 404 the fallback is tried exactly once.
        Assert.Equal(1, _hits["/missing3"]);
        // A file that fails its digest leaves neither the target nor its .part file behind.
        Assert.False(File.Exists(dir.Combine("bad")) || File.Exists(dir.Combine("bad.part")));
        Assert.Contains($"[错误] 下载失败：{_base}corrupt", logs);
        // There is one progress report per item, and Completed peaks at 4, so the two skipped
        // items count as completed along with stale and fb.
        Assert.Equal((6, 4, 2), (progress.Count, progress.Max(p => p.Completed), progress.Max(p => p.Failed)));
    }

    [Fact]
    public async Task TimedOutRequestFallsBack()
    {
        using var dir = new TempDir();
        var item = new DownloadItem { Url = _base + "slow", FallbackUrl = _base + "fallback", TargetPath = dir.Combine("f") };
        // A one-second HttpClient timeout against the 10-second /slow reply forces the timeout
        // path, which has to fall back instead of counting a failure.
        var downloader = new Downloader(1, new HttpClient { Timeout = TimeSpan.FromSeconds(1) }, 0);
        Assert.Equal(0, await downloader.DownloadAllAsync([item], default));
        Assert.Equal("hello", File.ReadAllText(dir.Combine("f")));
    }

    [Fact]
    public async Task SpeedLimitCapsTheTotalRate()
    {
        using var dir = new TempDir();
        var items = new[] { "big1", "big2" }.Select(n => new DownloadItem { Url = _base + n, TargetPath = dir.Combine(n) });
        var clock = Stopwatch.StartNew();
        // 2 x 16 KB at 32 KB/s in all: about a second (a cap per thread would take half that)
        Assert.Equal(0, await new Downloader(2, null, 32).DownloadAllAsync(items, default));
        // 950 rather than 1000 leaves some slack for timer granularity.
        Assert.True(clock.ElapsedMilliseconds >= 950, $"{clock.ElapsedMilliseconds} ms");
    }

    [Fact]
    public async Task CancellingThrows()
    {
        using var dir = new TempDir();
        // At the 1 KB/s cap the 16 KB /big body would take about 16 s, so cancelling after 300 ms
        // lands in the middle of the download.
        using var cts = new CancellationTokenSource(300);
        var item = new DownloadItem { Url = _base + "big", TargetPath = dir.Combine("big") };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new Downloader(1, null, 1).DownloadAllAsync([item], cts.Token));
    }
}
