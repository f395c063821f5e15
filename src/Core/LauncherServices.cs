/*
 * Fetches the game's version manifest and per-version JSON through one shared HttpClient, and
 * keeps per-version launcher settings and a folder list in JSON files under the app data
 * directory. The manifest fetchers try the URL chosen through DownloadSources first, with a
 * 12-second limit. On a timeout or network error they switch to the other manifest URL, but only
 * when DownloadSources allows fallback for that source. VersionProfileStore loads its file lazily
 * into a case-insensitive cache on first use. Each Save, and each Prune that removes something,
 * rewrites the whole file from that cache, sorted by Id.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MCLauncher.Core;

/// <summary>最新版本信息（release / snapshot）。</summary>
public record ManifestLatest(string? Release, string? Snapshot);

/// <summary>Mojang 官方版本清单。</summary>
public static class VersionManifest
{
    /// <summary>
    /// Also the default URL for FetchAsync, and the value compared against to pick the other URL as
    /// fallback.
    /// </summary>
    public const string OfficialManifestUrl =
        "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";

    private const string MirrorManifestUrl =
        "https://bmclapi2.bangbang93.com/mc/game/version_manifest_v2.json";

    /// <summary>
    /// Every fetch in this class goes through this one instance.
    /// </summary>
    public static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // Every request sent through Http carries this User-Agent header.
        c.DefaultRequestHeaders.UserAgent.ParseAdd("MCLauncher/0.1.0 (self-written)");
        return c;
    }

    /// <summary>按下载源拉取版本列表（官方/BMCLAPI），失败可回退另一源。</summary>
    public static async Task<List<RemoteVersion>> FetchBySourceAsync(int source, CancellationToken ct = default)
    {
        // source is passed through to DownloadSources unchanged, and whichever URL is primary,
        // fallback is the other of the two.
        var primary = DownloadSources.PreferMirror(source) ? MirrorManifestUrl : OfficialManifestUrl;
        var fallback = primary == OfficialManifestUrl ? MirrorManifestUrl : OfficialManifestUrl;
        try
        {
            // The linked source still honours the caller's token, and the added 12-second limit
            // applies only to the primary attempt.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(12));
            return await FetchAsync(primary, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached when the 12-second limit or the client's 60-second timeout fired, not the
            // caller's token; a caller cancel fails this filter and propagates. Without fallback
            // permission the original exception is rethrown.
            if (!DownloadSources.AllowFallback(source)) throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // Only network and IO failures fall back. Malformed JSON, such as a JsonException or
            // InvalidDataException, propagates from the primary without trying the other URL.
            if (!DownloadSources.AllowFallback(source)) throw;
        }
        // 回退到另一源时，把该源的清单解析为「按源转换过 URL」的版本列表
        return (await FetchAsync(fallback, ct)).Select(v => v with { Url = DownloadSources.Primary(v.Url, source) }).ToList();
    }

    public static async Task<List<RemoteVersion>> FetchAsync(string manifestUrl = OfficialManifestUrl, CancellationToken ct = default)
    {
        string json = await Http.GetStringAsync(manifestUrl, ct);
        // A body that parses to an array or a scalar gives null from the as-cast and becomes
        // InvalidDataException.
        var root = JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("版本清单格式错误");
        return ParseVersions(root);
    }

    /// <summary>按下载源拉取 latest 最新版。</summary>
    public static async Task<ManifestLatest> FetchLatestAsync(int source, CancellationToken ct = default)
    {
        var primary = DownloadSources.PreferMirror(source) ? MirrorManifestUrl : OfficialManifestUrl;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(12));
            return await FetchLatestFromAsync(primary, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            if (!DownloadSources.AllowFallback(source)) throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            if (!DownloadSources.AllowFallback(source)) throw;
        }
        // The fallback attempt carries only the caller's token, so it is bounded by the client's
        // 60-second timeout rather than 12 seconds.
        return await FetchLatestFromAsync(primary == OfficialManifestUrl ? MirrorManifestUrl : OfficialManifestUrl, ct);
    }

    private static async Task<ManifestLatest> FetchLatestFromAsync(string manifestUrl, CancellationToken ct)
    {
        string json = await Http.GetStringAsync(manifestUrl, ct);
        var root = JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("版本清单格式错误");
        var latest = root["latest"] as JsonObject;
        // A missing latest object or a missing key gives null for that field instead of failing; a
        // non-string value would throw from GetValue.
        return new(latest?["release"]?.GetValue<string>(), latest?["snapshot"]?.GetValue<string>());
    }

    private static List<RemoteVersion> ParseVersions(JsonObject root)
    {
        var list = new List<RemoteVersion>();
        // A manifest with no versions array gives an empty list, not an error.
        if (root["versions"] is not JsonArray arr) return list;
        foreach (var n in arr)
        {
            if (n is not JsonObject o) continue;
            string id = o["id"]?.GetValue<string>() ?? "";
            string url = o["url"]?.GetValue<string>() ?? "";
            // Entries lacking an id or url are skipped silently, so the list can be shorter than
            // the manifest.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(url)) continue;
            // An absent or unparseable releaseTime leaves t as default(DateTime), and the entry is
            // still kept; a missing type counts as release.
            DateTime.TryParse(o["releaseTime"]?.GetValue<string>(), out var t);
            list.Add(new(id, o["type"]?.GetValue<string>() ?? "release", url, t));
        }
        return list;
    }

    /// <summary>拉取某个版本的 JSON（含 libraries / assets / mainClass）。</summary>
    public static async Task<JsonObject> FetchVersionJsonAsync(string url, CancellationToken ct = default)
    {
        string json = await Http.GetStringAsync(url, ct);
        return JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("版本 JSON 格式错误");
    }
}

/// <summary>每版本独立的启动器设置。</summary>
public class VersionProfile
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string IconPath { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    // 独立文件夹（每版本独立的起始目录/存档/模组/截图）
    public string VersionDir { get; set; } = "";
    public string SavesDir { get; set; } = "";
    public string ModsDir { get; set; } = "";
    public string ScreenshotsDir { get; set; } = "";
    public string WindowTitle { get; set; } = "";
    public string CustomInfo { get; set; } = "";
    public string JavaPath { get; set; } = "";
    public string LoginMode { get; set; } = "";
    public string AutoServer { get; set; } = "";
    public string GameWidth { get; set; } = "";
    public string GameHeight { get; set; } = "";
    public string ExtraJvmArgs { get; set; } = "";
    /// <summary>
    /// Nullable, so an unset value can be told apart from an explicit false.
    /// </summary>
    public bool? Isolated { get; set; }      // 独立游戏目录
    public int MemoryMode { get; set; }
    public int MemoryMb { get; set; }

    /// <summary>
    /// Kept out of the saved JSON. For example, DisplayName "  " with Id "abc" gives the title
    /// "abc".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Title => string.IsNullOrWhiteSpace(DisplayName) ? Id : DisplayName;

    /// <summary>从版本 JSON 识别加载器类型。</summary>
    public static string DetectLoader(JsonObject json)
    {
        // mainClass is matched case-insensitively and id is lowercased first, so both checks
        // ignore case.
        string main = json["mainClass"]?.GetValue<string>() ?? "";
        string id = (json["id"]?.GetValue<string>() ?? "").ToLowerInvariant();
        string? FirstKeyInId(string[] keys)
        {
            foreach (var k in keys) if (id.Contains(k)) return k;
            return null;
        }
        // Order decides the result. NeoForge is tested before Forge because "forge" is a substring
        // of "neoforge", and an id containing both fabric and forge reports Fabric. Nothing
        // matching yields "原版".
        if (main.Contains("fabric", System.StringComparison.OrdinalIgnoreCase) || FirstKeyInId(new[] { "fabric" }) != null) return "Fabric";
        if (main.Contains("quilt", System.StringComparison.OrdinalIgnoreCase) || FirstKeyInId(new[] { "quilt" }) != null) return "Quilt";
        if (main.Contains("neoforge", System.StringComparison.OrdinalIgnoreCase) || FirstKeyInId(new[] { "neoforge" }) != null) return "NeoForge";
        if (main.Contains("forge", System.StringComparison.OrdinalIgnoreCase) || FirstKeyInId(new[] { "forge" }) != null) return "Forge";
        if (main.Contains("optifine", System.StringComparison.OrdinalIgnoreCase) || FirstKeyInId(new[] { "optifine" }) != null) return "OptiFine";
        if (main.Contains("liteloader", System.StringComparison.OrdinalIgnoreCase) || FirstKeyInId(new[] { "liteloader" }) != null) return "LiteLoader";
        return "原版";
    }
}

/// <summary>单版本设置持久化（version-profiles.json，PascalCase）。</summary>
public static class VersionProfileStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    /// <summary>
    /// Keys compare ignoring case, so Get("ABC") finds a profile saved under "abc".
    /// </summary>
    private static Dictionary<string, VersionProfile> _cache = new(StringComparer.OrdinalIgnoreCase);
    private static bool _loaded;

    private static string FilePath => AppPaths.DataFile("version-profiles.json");

    /// <summary>reload: 导入设置后重新读取文件。</summary>
    public static void Load(bool reload = false)
    {
        // _loaded is set before the read, so a missing or unreadable file is not retried on later
        // calls; only reload=true reads again.
        if (_loaded && !reload) return;
        _loaded = true;
        try
        {
            // With no file the cache is left as it is, so on reload the profiles already cached
            // remain.
            if (!File.Exists(FilePath)) return;
            var list = JsonSerializer.Deserialize<List<VersionProfile>>(File.ReadAllText(FilePath), Options);
            // Ids are keyed case-insensitively. If two profiles differ only in case, the first is
            // kept.
            if (list != null) _cache = list.DistinctBy(p => p.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(p => p.Id, p => p, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // Any read or parse failure empties the cache.
            _cache = new(StringComparer.OrdinalIgnoreCase);
            // 读不出的文件留一份 .bak，免得下一次保存覆盖掉其余版本的设置
            try { File.Copy(FilePath, FilePath + ".bak", true); } catch { }
        }
    }

    public static VersionProfile Get(string id)
    {
        Load();
        // An unknown id returns a fresh profile that is not cached; it enters the cache only when
        // passed to Save.
        return _cache.TryGetValue(id, out var p) ? p : new VersionProfile { Id = id };
    }

    public static void Save(VersionProfile profile)
    {
        Load();
        // Replaces any entry whose id matches ignoring case. The cache changes before the write,
        // so if the write fails the change lives only in memory until a later Save or Prune writes
        // the file.
        _cache[profile.Id] = profile;
        try
        {
            // Sorting by Id keeps the file order stable regardless of the order entries were added
            // to the dictionary.
            var ordered = _cache.Values.OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase).ToList();
            File.WriteAllText(FilePath, JsonSerializer.Serialize(ordered, Options));
        }
        catch { }
    }

    /// <summary>删除已不存在的版本的设置记录。</summary>
    public static void Prune(IEnumerable<string> existingIds)
    {
        Load();
        var keep = new HashSet<string>(existingIds, StringComparer.OrdinalIgnoreCase);
        // ToList copies the stale keys first, because removing from the dictionary while
        // enumerating its Keys would throw.
        var stale = _cache.Keys.Where(k => !keep.Contains(k)).ToList();
        // When nothing is stale, the file is not rewritten.
        if (stale.Count == 0) return;
        foreach (var k in stale) _cache.Remove(k);
        try
        {
            var ordered = _cache.Values.OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase).ToList();
            File.WriteAllText(FilePath, JsonSerializer.Serialize(ordered, Options));
        }
        catch { }
    }

    // ---- 版本文件夹清单（mc-folders.json） ----
    private static string FoldersPath => AppPaths.DataFile("mc-folders.json");

    public static List<string> LoadFolders()
    {
        try
        {
            if (!File.Exists(FoldersPath)) return new();
            // Blank entries are dropped on read, and a missing, unreadable or null file gives an
            // empty list.
            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FoldersPath), Options)?.Where(d => !string.IsNullOrWhiteSpace(d)).ToList() ?? new();
        }
        catch { return new(); }
    }

    public static void SaveFolders(IEnumerable<string> folders)
    {
        try
        {
            // Entries differing only in case collapse to the first spelling seen; write errors are
            // ignored.
            var list = folders.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            File.WriteAllText(FoldersPath, JsonSerializer.Serialize(list, Options));
        }
        catch { }
    }
}
