/*
 * Lists loader builds for a game version and installs one of them. For Fabric and Quilt it saves
 * the profile JSON from the meta service as a new version and downloads its libraries; for Forge
 * and NeoForge it downloads the installer jar into the libraries tree, reads the new version id
 * from it and runs it with a suitable Java. Both paths need the vanilla version installed first
 * and use one Downloader built from the thread, speed and source settings.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace MCLauncher.Core;

/// <summary>
/// 加载器安装：Fabric / Quilt 写入官方 profile JSON 并下载其依赖库；
/// Forge / NeoForge 下载官方安装器，用 --installClient 无界面运行。
/// </summary>
public static class LoaderInstaller
{
    private const string ForgeMaven = "https://maven.minecraftforge.net/";
    private const string NeoForgeMaven = "https://maven.neoforged.net/releases/";

    private static string MetaUrl(string loader) => loader == "Quilt"
        ? "https://meta.quiltmc.org/v3/versions/loader"
        : "https://meta.fabricmc.net/v2/versions/loader";

    /// <summary>某游戏版本可用的加载器版本，新的在前。</summary>
    public static async Task<List<LoaderBuild>> FetchBuildsAsync(string loader, string mcVersion, CancellationToken ct = default)
    {
        switch (loader)
        {
            case "Fabric":
            case "Quilt":
                var builds = await GetJsonAsync($"{MetaUrl(loader)}/{mcVersion}", ct);
                // A build is labelled 稳定版 only when loader.stable is true; a missing flag gives an
                // empty label.
                return builds!.AsArray().Select(b => new LoaderBuild(loader, (string)b!["loader"]!["version"]!,
                    b["loader"]!["stable"]?.GetValue<bool>() == true ? "稳定版" : "")).ToList();
            case "Forge":
                // { "1.20.1": ["1.20.1-47.1.0", …] }，旧的在前；版本号是 "<mc>-" 之后的部分
                var meta = await GetJsonAsync("https://files.minecraftforge.net/net/minecraftforge/forge/maven-metadata.json", ct);
                // A game version absent from the metadata yields an empty list rather than an
                // error.
                return (meta![mcVersion]?.AsArray() ?? []).Reverse()
                    .Select(v => new LoaderBuild(loader, ((string)v!)[(mcVersion.Length + 1)..])).ToList();
            case "NeoForge":
                // NeoForge 版本号去掉游戏版本的 "1."：1.20.4 → 20.4.x，1.21 → 21.0.x
                var parts = mcVersion.Split('.');
                // For 1.20.4 the parts are 1, 20, 4, giving prefix 20.4.; for 1.21 the missing
                // third part becomes 0, giving 21.0.; the trailing dot keeps 20.4. from matching
                // 20.40 builds.
                var prefix = $"{parts.ElementAtOrDefault(1)}.{parts.ElementAtOrDefault(2) ?? "0"}.";
                var versions = await GetJsonAsync("https://maven.neoforged.net/api/maven/versions/releases/net/neoforged/neoforge", ct);
                return versions!["versions"]!.AsArray().Select(v => (string)v!).Where(v => v.StartsWith(prefix))
                    .Reverse().Select(v => new LoaderBuild(loader, v)).ToList();
            default:
                throw new NotSupportedException($"不支持的加载器：{loader}");
        }
    }

    /// <summary>安装加载器（原版 mcVersion 须已安装），返回新版本的 id。</summary>
    public static async Task<string> InstallAsync(string loader, string mcVersion, string loaderVersion, string minecraftDir,
        Action<string> log, CancellationToken ct, int threads, int speedLimitKb, int source)
    {
        // Its RequiredJavaMajor later decides which Java runs the Forge and NeoForge installers.
        var baseVersion = VersionRepository.Scan(minecraftDir).FirstOrDefault(v => v.Id == mcVersion)
            ?? throw new FileNotFoundException($"未找到原版 {mcVersion}，请先安装该版本再安装 {loader}。");
        var downloader = new Downloader(threads, null, speedLimitKb);
        downloader.OnLog += log;
        var librariesDir = Path.Combine(minecraftDir, "libraries");
        log($"[安装] 开始安装 {loader} {loaderVersion}（游戏 {mcVersion}）");

        if (loader is "Fabric" or "Quilt")
        {
            log($"[安装] 获取 {loader} 版本配置…");
            var profile = (await GetJsonAsync($"{MetaUrl(loader)}/{mcVersion}/{loaderVersion}/profile/json", ct))!.AsObject();
            var id = (string)profile["id"]!;
            var versionDir = Path.Combine(minecraftDir, "versions", id);
            Directory.CreateDirectory(versionDir);
            // The profile is stored unchanged as versions/<id>/<id>.json before any library is
            // fetched, so a failed download throws with the JSON already written.
            await File.WriteAllTextAsync(Path.Combine(versionDir, id + ".json"), profile.ToJsonString(), ct);

            var items = profile["libraries"]!.AsArray()
                .Select(l => LibraryItem((string)l!["name"]!, (string)l["url"]!, librariesDir, source)).ToList();
            log($"[下载] {loader} 依赖库 {items.Count} 个");
            await DownloadAsync(downloader, items, ct);
            log($"[安装] {loader} 安装完成：{id}");
            return id;
        }

        // Forge / NeoForge：安装器按 Maven 路径存放在 libraries 下
        var installerItem = loader == "Forge"
            ? LibraryItem($"net.minecraftforge:forge:{mcVersion}-{loaderVersion}:installer", ForgeMaven, librariesDir, source)
            : LibraryItem($"net.neoforged:neoforge:{loaderVersion}:installer", NeoForgeMaven, librariesDir, source);
        // The Forge coordinate above rebuilds the full version as <mc>-<build> because
        // FetchBuildsAsync returned only the build part, whereas NeoForge builds already carry the
        // full version.
        log($"[下载] {loader} 安装器");
        await DownloadAsync(downloader, [installerItem], ct);

        string installedId;
        // The installer's embedded version.json supplies the id returned to the caller, so it is
        // known before the installer runs.
        using (var zip = ZipFile.OpenRead(installerItem.TargetPath))
        using (var stream = zip.GetEntry("version.json")!.Open())
            installedId = (string)JsonNode.Parse(stream)!["id"]!;

        // 选满足原版要求的最低 Java（FindAll 按主版本从新到旧排序）
        var java = JavaFinder.FindAll(minecraftDir).LastOrDefault(j => j.MajorVersion >= baseVersion.RequiredJavaMajor)
            ?? throw new FileNotFoundException($"未找到 Java {baseVersion.RequiredJavaMajor} 或更高版本，无法运行 {loader} 安装器。");
        // 安装器要求游戏目录下已有 launcher_profiles.json
        var profiles = Path.Combine(minecraftDir, "launcher_profiles.json");
        // A minimal file with an empty profiles object is written only when none exists, so an
        // existing one is kept.
        if (!File.Exists(profiles)) await File.WriteAllTextAsync(profiles, "{\"profiles\":{}}", ct);

        log($"[安装] 运行 {loader} 安装器（{java}）…");
        var psi = GameLauncher.CreateStartInfo(java.Path, minecraftDir);
        // The installer runs with minecraftDir as both working directory and install target.
        foreach (var a in new[] { "-jar", installerItem.TargetPath, "--installClient", minecraftDir })
            psi.ArgumentList.Add(a);
        using var process = new Process { StartInfo = psi };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) log(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) log(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Installer output is streamed to log while this waits; any non-zero exit code counts as
        // failure.
        await process.WaitForExitAsync(ct);
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{loader} 安装器运行失败（退出代码 {process.ExitCode}），详见日志。");
        log($"[安装] {loader} 安装完成：{installedId}");
        return installedId;
    }

    private static async Task<JsonNode?> GetJsonAsync(string url, CancellationToken ct) =>
        JsonNode.Parse(await VersionManifest.Http.GetStringAsync(url, ct));

    /// <summary>Maven 坐标 + 仓库地址 → 下载项（按下载源换镜像）。</summary>
    private static DownloadItem LibraryItem(string name, string repo, string librariesDir, int source)
    {
        var path = MavenName.Parse(name)!.ToPath();
        // Backslashes from the Maven path become slashes in the URL, and the trailing slash of
        // ForgeMaven is trimmed to avoid a double slash; both sources are derived from this
        // official URL, and the same relative path places the file under librariesDir.
        var url = repo.TrimEnd('/') + "/" + path.Replace('\\', '/');
        return new DownloadItem
        {
            Url = DownloadSources.Primary(url, source),
            FallbackUrl = DownloadSources.Secondary(url, source),
            TargetPath = Path.Combine(librariesDir, path),
        };
    }

    private static async Task DownloadAsync(Downloader downloader, List<DownloadItem> items, CancellationToken ct)
    {
        // Turns the Downloader's failure count into an exception, so installation stops after any
        // batch with a failed file.
        var failed = await downloader.DownloadAllAsync(items, ct);
        if (failed > 0) throw new IOException($"有 {failed} 个文件下载失败，请检查网络后重试。");
    }
}
