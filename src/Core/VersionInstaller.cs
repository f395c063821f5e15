/*
 * Installs a vanilla game version into a game directory by turning its version JSON into one batch
 * of downloads. InstallAsync fetches and saves that JSON, then queues the client jar, rule-allowed
 * libraries, legacy native classifiers and every asset object listed in the asset index. It hands
 * the whole list to a single Downloader call. Every URL passes through DownloadSources with the
 * same source setting, as a primary plus a fallback. Log and progress events from the downloader
 * are relayed through this class's own events.
 */
using System.Net.Http;
using System.IO;
using System.Text.Json.Nodes;

namespace MCLauncher.Core;

public class VersionInstaller
{
    private readonly Downloader _downloader;
    /// <summary>
    /// Source selector passed to DownloadSources for every URL this class builds, including the
    /// version JSON and the asset index.
    /// </summary>
    private readonly int _source;

    public event Action<string>? OnLog;
    public event Action<DownloadProgress>? OnProgress;

    public VersionInstaller(int threads = 8, int speedLimitKb = 0, int source = 0)
    {
        _downloader = new Downloader(threads, null, speedLimitKb);
        _source = source;
        // The lambdas read OnLog and OnProgress when each message arrives, so handlers attached to
        // this installer after construction still receive downloader output.
        _downloader.OnLog += m => OnLog?.Invoke(m);
        _downloader.OnProgress += p => OnProgress?.Invoke(p);
    }

    /// <summary>下载并安装指定原版版本（客户端、依赖库、资源文件）</summary>
    public async Task InstallAsync(string minecraftDir, RemoteVersion remote, CancellationToken ct = default)
    {
        OnLog?.Invoke($"==== 开始安装 {remote.Id} ====");
        var versionDir = Path.Combine(minecraftDir, "versions", remote.Id);
        var jsonPath = Path.Combine(versionDir, remote.Id + ".json");
        Directory.CreateDirectory(versionDir);

        // 1. 解析该版本的 JSON
        OnLog?.Invoke("获取版本信息…");
        var versionJson = await VersionManifest.FetchVersionJsonAsync(DownloadSources.Primary(remote.Url, _source), ct);
        // The JSON is saved before any file download starts, so it stays on disk even when a later
        // download fails.
        await File.WriteAllTextAsync(jsonPath, versionJson.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), ct);

        // 2. 收集要下载的文件
        var items = new List<DownloadItem>();
        var librariesDir = Path.Combine(minecraftDir, "libraries");

        // 客户端 jar
        var clientDl = versionJson["downloads"]?["client"];
        if (clientDl != null)
        {
            var clientUrl = clientDl["url"]?.GetValue<string>();
            // The client jar is queued only when a URL is present; a missing size becomes 0.
            if (!string.IsNullOrEmpty(clientUrl))
                items.Add(new DownloadItem { Url = DownloadSources.Primary(clientUrl, _source), FallbackUrl = DownloadSources.Secondary(clientUrl, _source), TargetPath = Path.Combine(versionDir, remote.Id + ".jar"), Sha1 = clientDl["sha1"]?.GetValue<string>(), Size = clientDl["size"]?.GetValue<long>() ?? 0 });
        }

        // 依赖库 + natives
        var libsArr = versionJson["libraries"] as JsonArray;
        if (libsArr != null)
        {
            foreach (var libNode in libsArr)
            {
                if (libNode is not JsonObject lib) continue;
                // A library whose rules reject it is skipped completely, both its artifact and its
                // natives.
                if (!Rules.Allow(lib["rules"] as JsonArray)) continue;

                var artifact = lib["downloads"]?["artifact"];
                if (artifact != null)
                {
                    var path = artifact["path"]?.GetValue<string>();
                    var url = artifact["url"]?.GetValue<string>();
                    // The JSON path uses forward slashes, which are converted so the jar lands
                    // under libraries in the platform's own layout.
                    if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(url))
                        items.Add(new DownloadItem { Url = DownloadSources.Primary(url, _source), FallbackUrl = DownloadSources.Secondary(url, _source), TargetPath = Path.Combine(librariesDir, path.Replace('/', Path.DirectorySeparatorChar)), Sha1 = artifact["sha1"]?.GetValue<string>(), Size = artifact["size"]?.GetValue<long>() ?? 0 });
                }

                // 旧版原生库（classifier）
                var natives = lib["natives"] as JsonObject;
                if (natives != null)
                {
                    // A library without an entry for the current operating system contributes no
                    // native file.
                    var key = natives[OperatingSystem.CurrentName]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(key))
                    {
                        // Example: a key of "x-${arch}" becomes "x-64" on a 64-bit OS and "x-32"
                        // otherwise, and that key then selects the classifier.
                        key = key.Replace("${arch}", Environment.Is64BitOperatingSystem ? "64" : "32");
                        var classifier = lib["downloads"]?["classifiers"]?[key];
                        var path = classifier?["path"]?.GetValue<string>();
                        var url = classifier?["url"]?.GetValue<string>();
                        if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(url))
                            items.Add(new DownloadItem { Url = DownloadSources.Primary(url, _source), FallbackUrl = DownloadSources.Secondary(url, _source), TargetPath = Path.Combine(librariesDir, path.Replace('/', Path.DirectorySeparatorChar)), Sha1 = classifier?["sha1"]?.GetValue<string>(), Size = classifier?["size"]?.GetValue<long>() ?? 0 });
                    }
                }
            }
        }

        // 资源索引与资源文件
        var assetIndex = versionJson["assetIndex"];
        var assetId = assetIndex?["id"]?.GetValue<string>();
        if (!string.IsNullOrEmpty(assetId))
        {
            var assetsBase = Path.Combine(minecraftDir, "assets");
            var indexUrl = assetIndex?["url"]?.GetValue<string>();
            var indexPath = Path.Combine(assetsBase, "indexes", assetId + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(indexPath)!);

            // Without an index URL no asset objects are queued, though the indexes directory has
            // already been created.
            if (!string.IsNullOrEmpty(indexUrl))
            {
                await DownloadAssetIndexAsync(indexUrl, indexPath, ct);
                foreach (var item in BuildAssetItems(indexPath, minecraftDir))
                    items.Add(item);
            }
        }

        OnLog?.Invoke($"共需下载 {items.Count} 个文件，开始…");
        // DownloadAllAsync returns a count of failed items, and any nonzero count ends the install
        // with an IOException.
        var failed = await _downloader.DownloadAllAsync(items, ct);
        if (failed > 0) throw new IOException($"有 {failed} 个文件下载失败，请检查网络后重试。");

        OnLog?.Invoke($"==== {remote.Id} 安装完成 ====");
    }

    /// <summary>
    /// An existing index that parses as a JSON object is reused. A missing or unparseable one is
    /// fetched again from the primary URL only, with no fallback.
    /// </summary>
    private async Task DownloadAssetIndexAsync(string url, string indexPath, CancellationToken ct)
    {
        // 上次安装中断留下的残缺索引解析不了，重新下载
        try { if (File.Exists(indexPath) && JsonNode.Parse(File.ReadAllText(indexPath)) is JsonObject) return; }
        catch (System.Text.Json.JsonException) { }
        var resp = await VersionManifest.Http.GetStringAsync(DownloadSources.Primary(url, _source), ct);
        await File.WriteAllTextAsync(indexPath, resp, ct);
    }

    /// <summary>
    /// Any read or parse failure, or a missing objects map, yields an empty list rather than an
    /// exception, so the install continues without assets.
    /// </summary>
    private IEnumerable<DownloadItem> BuildAssetItems(string indexPath, string minecraftDir)
    {
        var result = new List<DownloadItem>();
        JsonObject? root;
        try
        {
            root = JsonNode.Parse(File.ReadAllText(indexPath)) as JsonObject;
        }
        catch { return result; }

        var objects = root?["objects"] as JsonObject;
        if (objects == null) return result;

        var objectsDir = Path.Combine(minecraftDir, "assets", "objects");
        foreach (var kv in objects)
        {
            var obj = kv.Value as JsonObject;
            if (obj == null) continue;
            var hash = obj["hash"]?.GetValue<string>();
            var size = obj["size"]?.GetValue<long>() ?? 0;
            // The hash needs at least two characters because its first two form the subdirectory.
            if (string.IsNullOrEmpty(hash) || hash.Length < 2) continue;

            // Example: hash "ab12…" maps to the official URL …/ab/ab12… and to the target
            // assets/objects/ab/ab12…. The hash also serves as the expected SHA-1, and in this
            // file only asset items set SkipIfExists.
            var officialUrl = $"https://resources.download.minecraft.net/{hash[..2]}/{hash}";
            result.Add(new DownloadItem
            {
                Url = DownloadSources.Primary(officialUrl, _source),
                FallbackUrl = DownloadSources.Secondary(officialUrl, _source),
                TargetPath = Path.Combine(objectsDir, hash[..2], hash),
                Sha1 = hash,
                Size = size,
                SkipIfExists = true
            });
        }
        return result;
    }
}
