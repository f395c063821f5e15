/*
 * Wraps GET requests to the Modrinth API and file downloads across two base addresses, a mirror
 * and the official host, whose order SetSource chooses. JSON calls go through GetJsonAsync to
 * GetStringAsync, which starts on the preferred base and, if there is no answer within 1.2
 * seconds, races the other base; whichever base answers with content becomes the preferred one for
 * later calls. File downloads rewrite CDN URLs to the mirror when the mirror is preferred, and
 * retry once on the other host. Icons try the given URL first and then its mirror form. Source
 * order, the preferred index and the fallback flag are static fields shared by every caller.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MCLauncher.Core;

/// <summary>Modrinth 的请求封装（镜像与官方源之间可回退）。</summary>
public static class ModrinthApi
{
    /// <summary>
    /// Index 0 is the mirror and index 1 is the official API; SetSource and MirrorPreferred refer
    /// to the two by these indexes.
    /// </summary>
    private static readonly string[] ApiBases = { "https://mod.mcimirror.top/modrinth", "https://api.modrinth.com" };

    /// <summary>
    /// Index into _bases of the base tried first. SetSource resets it to 0, and GetStringAsync
    /// moves it to the other base whenever that base answers.
    /// </summary>
    private static int _preferred;
    private static string[] _bases = { ApiBases[0], ApiBases[1] };
    /// <summary>
    /// When false, _bases holds a single entry and both GetStringAsync and DownloadFileAsync make
    /// exactly one attempt.
    /// </summary>
    private static bool _allowFallback = true;
    private static readonly HttpClient Http;
    /// <summary>
    /// How long the preferred base has to answer before the second base is also queried.
    /// </summary>
    private static readonly TimeSpan HedgeDelay = TimeSpan.FromMilliseconds(1200);
    /// <summary>
    /// Makes Prewarm do its work once per process, even though SetSource calls it on every change.
    /// </summary>
    private static bool _prewarmed;
    private static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan LongTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Source 1 puts the mirror first, source 2 keeps only the official API with no fallback, and
    /// any other value puts the official API first with the mirror as fallback.
    /// </summary>
    public static void SetSource(int source)
    {
        switch (source)
        {
            case 1: // 智能：镜像优先，未命中回落官方
                _bases = new[] { ApiBases[0], ApiBases[1] };
                _allowFallback = true;
                break;
            case 2: // 官方：仅官方源
                _bases = new[] { ApiBases[1] };
                _allowFallback = false;
                break;
            default: // 默认：官方优先，未命中回落 MCIM 镜像
                _bases = new[] { ApiBases[1], ApiBases[0] };
                _allowFallback = true;
                break;
        }
        // Reset so the first entry of the new list is tried first; a leftover index of 1 would be
        // out of range for the one-entry list of source 2.
        _preferred = 0;
        Prewarm();
    }

    /// <summary>
    /// True only when fallback is on and the current preferred base is the mirror, so source 2
    /// never rewrites download URLs to the mirror.
    /// </summary>
    private static bool MirrorPreferred => _allowFallback && _bases[_preferred] == ApiBases[0];

    static ModrinthApi()
    {
        Http = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(6),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            MaxConnectionsPerServer = 64
        })
        {
            // No client-wide timeout, because each call limits itself with its own
            // CancellationTokenSource (20 s, 90 s or 10 s).
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("MCLauncher/0.1");
    }

    /// <summary>冷启动后台预热 TLS/连接池。</summary>
    public static void Prewarm()
    {
        if (_prewarmed) return;
        // The flag is set before the task runs, so a failed warm-up is not retried later.
        _prewarmed = true;
        _ = Task.Run(async () =>
        {
            // A one-result search goes through the normal hedged path, which opens connections to
            // the preferred base and, if that base is slow, to the other one as well.
            try { await GetStringAsync("/v2/search?query=a&limit=1", TimeSpan.FromSeconds(10)); }
            catch { /* 预热失败静默 */ }
        });
    }

    /// <summary>对 path 发起 GET，超时 timeout、首选源优先、失败回落。</summary>
    private static async Task<string> GetStringAsync(string path, TimeSpan timeout)
    {
        // This single token covers both hedged requests and the overall timeout, so cancelling it
        // stops whichever request is still running.
        using var cts = new CancellationTokenSource(timeout);

        if (!_allowFallback) // 固定源：不回落、不竞速
            return await Http.GetStringAsync(_bases[0] + path, cts.Token);

        // 对冲请求：先打首选源；超过 HedgeDelay 仍未返回则再打备选源，
        // 备选源成功就用它，失败则继续等首选源（收尾时取消未完成的请求）。
        // SetSource may replace _bases while this request is in flight, so the hedge keeps the
        // pair it started with.
        var bases = _bases;
        var first = _preferred;
        var primary = Http.GetStringAsync(bases[first] + path, cts.Token);
        try
        {
            // If the primary request finishes within 1.2 s, its result is used directly. If it
            // fails that fast, the exception from await goes to the outer catch, which then tries
            // the other base.
            if (await Task.WhenAny(primary, Task.Delay(HedgeDelay, cts.Token)) == primary)
                return await primary;

            // 1 - first assumes two bases, which holds whenever _allowFallback is true (source 1
            // and the default).
            var other = 1 - first;
            var secondary = Http.GetStringAsync(bases[other] + path, cts.Token);
            try
            {
                var result = await secondary;
                // Example: official first, but it takes longer than 1.2 s and the mirror answers,
                // so the mirror becomes preferred and later calls start there.
                _preferred = other; // prefer whichever source actually has the content
                return result;
            }
            catch
            {
                // The secondary request failed, so this waits for the primary request that is
                // still running; if that one also fails, its exception propagates.
                return await primary;
            }
            finally
            {
                // Runs after either result is taken. It stops the other request, which then fails
                // with a cancellation.
                cts.Cancel(); // 中止较慢的另一路，避免占用连接
                // Attaches a continuation that reads the faulted primary task's exception, so the
                // failure that cancellation causes is observed and not left unhandled.
                _ = primary.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            }
        }
        catch when (!cts.IsCancellationRequested)
        {
            if (!_allowFallback) throw; // offline / nothing to fall back to
            // Reached when a request fails without a cancellation, for example a refused
            // connection within 1.2 s; the same path is then tried on the other base, which
            // becomes preferred if it succeeds.
            var other = 1 - first;
            var result = await Http.GetStringAsync(bases[other] + path, cts.Token);
            _preferred = other;
            return result;
        }
    }

    public static async Task<ModrinthSearchResult> SearchAsync(
        string query, string projectType, string? gameVersion, string? loader,
        string sort = "relevance", int offset = 0, int limit = 20)
    {
        // Each facet becomes its own inner array. Example: "mod", "1.20.1", "fabric" gives
        // [["project_type:mod"],["versions:1.20.1"],["categories:fabric"]]. Blank version or
        // loader values are left out.
        var facets = new List<string> { $"project_type:{projectType}" };
        if (!string.IsNullOrWhiteSpace(gameVersion)) facets.Add($"versions:{gameVersion}");
        if (!string.IsNullOrWhiteSpace(loader)) facets.Add($"categories:{loader}");

        // 整体拼成 JSON 后做 URL 编码，避免中文查询等在 facets 里产生非法 URI
        var facetsJson = "[" + string.Join(",", facets.Select(f => $"[\"{f}\"]")) + "]";
        // The query and facets are escaped; sort, offset and limit are inserted as they are, and
        // sort is sent as the index parameter.
        var path = $"/v2/search?query={Uri.EscapeDataString(query)}&facets={Uri.EscapeDataString(facetsJson)}" +
                   $"&index={sort}&offset={offset}&limit={limit}";

        // A JSON body of null gives an empty hit list and a total of 0, not an exception.
        var resp = await GetJsonAsync<SearchResponse>(path, ShortTimeout);
        return new ModrinthSearchResult
        {
            Hits = resp?.Hits ?? new List<ModrinthProject>(),
            TotalHits = resp?.TotalHits ?? 0
        };
    }

    public static async Task<List<ModrinthVersion>> GetVersionsAsync(string projectId)
    {
        // Returns every version of the project, with the 90-second limit, and an empty list when
        // the body deserializes to null.
        var list = await GetJsonAsync<List<ModrinthVersion>>($"/v2/project/{projectId}/version", LongTimeout);
        return list ?? new List<ModrinthVersion>();
    }

    /// <summary>获取项目下匹配指定游戏版本和加载器的最新版本，没有则返回 null。</summary>
    public static async Task<ModrinthVersion?> GetBestVersionAsync(string projectId, string? gameVersion, string? loader)
    {
        // Filters go into the query string as JSON arrays, for example
        // ?game_versions=["1.20.1"]&loaders=["forge"]; with neither filter, the unfiltered list is
        // requested.
        var path = $"/v2/project/{projectId}/version";
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(gameVersion))
            query.Add($"game_versions=[\"{gameVersion}\"]");
        if (!string.IsNullOrWhiteSpace(loader))
            query.Add($"loaders=[\"{loader}\"]");
        if (query.Count > 0) path += "?" + string.Join("&", query);

        var versions = await GetJsonAsync<List<ModrinthVersion>>(path, LongTimeout);
        // The first entry of the response is taken as the best match; an empty or null list gives
        // null.
        return versions is { Count: > 0 } ? versions[0] : null;
    }

    /// <summary>下载项目图标（容错：失败返回 null）。</summary>
    public static async Task<byte[]?> DownloadIconAsync(string url)
    {
        // Never throws: blank URLs and every failure in GetIconBytesAsync give null.
        if (string.IsNullOrWhiteSpace(url)) return null;
        try { return await GetIconBytesAsync(url); }
        catch { return null; }
    }

    public static async Task DownloadFileAsync(string url, string target, Action<double>? onProgress = null)
    {
        // Only URLs starting with the CDN prefix are changed; other URLs download from the given
        // address whatever the source.
        var primary = MirrorPreferred ? RewriteCdnToMirror(url) : url;
        try
        {
            await DownloadCoreAsync(primary, target, onProgress);
        }
        catch
        {
            if (!_allowFallback) throw;
            var other = primary == url ? RewriteCdnToMirror(url) : url;
            if (other == primary) throw;                       // already on the only source
            // DownloadCoreAsync opens the target with FileMode.Create, so this attempt overwrites
            // whatever partial data the first one left.
            await DownloadCoreAsync(other, target, onProgress); // falls back loudly if this also fails
        }
    }

    /// <summary>图标双源：先取官方 cdn，失败或不像图片再取 MCIM 镜像。</summary>
    private static async Task<byte[]?> GetIconBytesAsync(string url)
    {
        var mirror = RewriteCdnToMirror(url);
        foreach (var candidate in new[] { url, mirror })
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var data = await Http.GetByteArrayAsync(candidate, cts.Token);
                // Data that fails the image check is treated like a failed request, and the next
                // candidate is tried.
                if (LooksLikeImage(data)) return data;
            }
            catch { }
            if (candidate == mirror) break;
        }
        return null;
    }

    /// <summary>简单校验：拒绝 HTML 错误页等非图片字节（避免写入损坏缓存）。</summary>
    private static bool LooksLikeImage(byte[] bytes) =>
        bytes.Length > 16 && bytes[0] != (byte)'<';

    /// <summary>把 Modrinth 的 cdn.modrinth.com URL 改写到 MCIM 镜像（路径相同）。</summary>
    private static string RewriteCdnToMirror(string url)
    {
        // Matching ignores case and keeps the rest of the URL, so a CDN path such as
        // /data/x/icon.png keeps the same path on the mirror host.
        const string cdn = "https://cdn.modrinth.com";
        const string mirror = "https://mod.mcimirror.top";
        return url.StartsWith(cdn, StringComparison.OrdinalIgnoreCase)
            ? mirror + url[cdn.Length..]
            : url;
    }

    // ============ 内部 ============

    private static async Task<T?> GetJsonAsync<T>(string path, TimeSpan timeout)
    {
        try
        {
            var body = await GetStringAsync(path, timeout);
            // A deserialization error is caught here too, so callers only see
            // HttpRequestException.
            return JsonSerializer.Deserialize<T>(body);
        }
        catch (Exception ex)
        {
            // A timeout surfaces as a cancellation and is reported as, for example, "over 20
            // seconds"; any other error keeps its own message, and the original is kept as the
            // inner exception.
            var reason = ex is TaskCanceledException or OperationCanceledException
                ? $"请求超过 {timeout.TotalSeconds:0} 秒未完成"
                : ex.Message;
            var prefix = _allowFallback ? "无法访问 Modrinth（官方与 MCIM 镜像均失败）：" : "无法访问 Modrinth：";
            throw new HttpRequestException(prefix + reason, ex);
        }
    }

    /// <summary>流式下载一次（指定 URL），报告进度。</summary>
    private static async Task DownloadCoreAsync(string url, string target, Action<double>? onProgress)
    {
        // LongTimeout bounds each wait on the server, for the headers and then for every read of
        // the body, so a stalled download fails and falls back while a slow, steady one goes on.
        using var cts = new CancellationTokenSource(LongTimeout);
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk and
        // never buffered whole.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        response.EnsureSuccessStatusCode();
        // 防御「200 OK 但实际是错误页/HTML」：Content-Type 为 html 即视为失败
        var mediaType = response.Content.Headers.ContentType?.MediaType;
        if (mediaType != null && mediaType.Contains("html", StringComparison.OrdinalIgnoreCase))
            throw new HttpRequestException("下载源返回了错误页面");
        // -1 means no Content-Length was given; progress is then never reported.
        var total = response.Content.Headers.ContentLength ?? -1;

        await using var src = await response.Content.ReadAsStreamAsync(cts.Token);
        await using var dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
        var buffer = new byte[81920];
        long read = 0;
        int n;
        while ((n = await src.ReadAsync(buffer, cts.Token)) > 0)
        {
            cts.CancelAfter(LongTimeout);
            await dst.WriteAsync(buffer.AsMemory(0, n));
            read += n;
            // Percent from 0 to 100; for example 40,960 of 81,920 bytes reports 50.
            if (total > 0) onProgress?.Invoke(read * 100.0 / total);
        }
    }

    /// <summary>
    /// Maps the "hits" and "total_hits" fields of the search response.
    /// </summary>
    private class SearchResponse
    {
        [JsonPropertyName("hits")]
        public List<ModrinthProject> Hits { get; set; } = new();

        [JsonPropertyName("total_hits")]
        public long TotalHits { get; set; }
    }
}
