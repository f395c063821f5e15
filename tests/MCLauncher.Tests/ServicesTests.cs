/*
 * Three test classes run against the served data. VersionServiceTests reads the version manifest
 * and installs vanilla 1.21.1, checking every file by SHA-1. ModrinthTests covers search, version
 * picks and file download; the Modrinth source is static, so each test sets it before calling.
 * SkinAndUpdateTests covers the skin cache and the updater's feed, staging and mirror fallback,
 * and deletes the files it writes.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using MCLauncher.Core;
using Xunit;

namespace MCLauncher.Tests;

/// <summary>The version list and vanilla install through the stand-in (1.21.1 with one library, 24w33a, asset index 17).</summary>
public class VersionServiceTests
{
    /// <summary>
    /// Lower-case hex, matching the case of the JSON digests it is compared with.
    /// </summary>
    private static string Sha1(string path) => Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(path)));

    [Fact]
    public async Task ManifestListsVersionsAndLatest()
    {
        var list = await VersionManifest.FetchBySourceAsync(2);
        // Newest first, so the snapshot comes before the release.
        Assert.Equal(["24w33a snapshot", "1.21.1 release"], list.Select(v => v.Id + " " + v.Type));
        Assert.StartsWith("https://piston-meta.mojang.com/", list[1].Url);
        // ReleaseTime is compared in UTC.
        Assert.Equal(new DateTime(2024, 8, 8, 12, 24, 45), list[1].ReleaseTime.ToUniversalTime());
        // the mirror's manifest
        Assert.Equal(new ManifestLatest("1.21.1", "24w33a"), await VersionManifest.FetchLatestAsync(1));
    }

    [Theory]
    [InlineData(2)]
    [InlineData(1)]
    public async Task InstallLandsEveryFileWithItsSha1(int source)
    {
        using var mc = new TempDir();
        var remote = (await VersionManifest.FetchBySourceAsync(source)).Single(v => v.Id == "1.21.1");
        // an index cut short by a cancelled install is fetched again
        Directory.CreateDirectory(mc.Combine("assets", "indexes"));
        File.WriteAllText(mc.Combine("assets", "indexes", "17.json"), """{"objects": {""");
        await new VersionInstaller(4, 0, source).InstallAsync(mc.Path, remote);

        var json = JsonNode.Parse(File.ReadAllText(mc.Combine("versions", "1.21.1", "1.21.1.json")))!;
        Assert.Equal((string)json["downloads"]!["client"]!["sha1"]!, Sha1(mc.Combine("versions", "1.21.1", "1.21.1.jar")));
        var lib = json["libraries"]![0]!["downloads"]!["artifact"]!;
        Assert.Equal("org/example/standin/standin-lib/1.0/standin-lib-1.0.jar", (string)lib["path"]!);
        Assert.Equal((string)lib["sha1"]!, Sha1(mc.Combine("libraries", "org", "example", "standin", "standin-lib", "1.0", "standin-lib-1.0.jar")));
        var index = mc.Combine("assets", "indexes", "17.json");
        Assert.Equal((string)json["assetIndex"]!["sha1"]!, Sha1(index));
        // Each object is stored under the first two hex characters of its hash; a hash starting
        // with ab lands at assets/objects/ab/<hash>.
        var hashes = JsonNode.Parse(File.ReadAllText(index))!["objects"]!.AsObject().Select(o => (string)o.Value!["hash"]!).ToList();
        Assert.Equal(2, hashes.Count);
        Assert.All(hashes, h => Assert.Equal(h, Sha1(mc.Combine("assets", "objects", h[..2], h))));
    }

    [Fact]
    public async Task InstallFailsWhenAFileCannotBeWritten()
    {
        using var mc = new TempDir();
        var remote = (await VersionManifest.FetchBySourceAsync(2)).Single(v => v.Id == "24w33a");
        // a folder where the client jar goes: its download fails, and source 2 has no fallback
        Directory.CreateDirectory(mc.Combine("versions", "24w33a", "24w33a.jar"));
        var ex = await Assert.ThrowsAsync<IOException>(() => new VersionInstaller(4, 0, 2).InstallAsync(mc.Path, remote));
        Assert.Equal("有 1 个文件下载失败，请检查网络后重试。", ex.Message);
    }
}

/// <summary>ModrinthApi through the stand-in; one class, so its static source is not switched under a running test.</summary>
public class ModrinthTests
{
    [Fact]
    public async Task SearchFiltersByVersionAndLoaderAndPages()
    {
        ModrinthApi.SetSource(1);
        // Offset 1 with limit 1 returns the second hit, while TotalHits stays 2, the count across
        // all pages.
        var page2 = await ModrinthApi.SearchAsync("", "mod", "1.21.1", "fabric", offset: 1, limit: 1);
        Assert.Equal(2, page2.TotalHits);
        Assert.Equal(["MINIMAP1"], page2.Hits.Select(h => h.ProjectId));
    }

    [Fact]
    public async Task SearchWithoutFiltersEscapesQueryAndSorts()
    {
        ModrinthApi.SetSource(2);
        // matched in the description; the space must reach the server escaped
        Assert.Equal(["MINIMAP1"], (await ModrinthApi.SearchAsync("small map", "mod", null, null)).Hits.Select(h => h.ProjectId));
        // The "newest" sort puts PLAINRP2 before CLOUDSRP.
        Assert.Equal(["PLAINRP2", "CLOUDSRP"], (await ModrinthApi.SearchAsync("", "resourcepack", null, null, "newest")).Hits.Select(h => h.ProjectId));
    }

    [Fact]
    public async Task VersionsNewestFirstAndBestMatch()
    {
        ModrinthApi.SetSource(2);
        // Versions are listed newest first. Without a loader, the best match for 1.21.1 is the
        // fabric build; naming neoforge picks the other. LIGHTMOD has no forge build, which gives
        // null.
        Assert.Equal(["MMAPfab1", "MMAPneo1"], (await ModrinthApi.GetVersionsAsync("MINIMAP1")).Select(v => v.Id));
        Assert.Equal("MMAPfab1", (await ModrinthApi.GetBestVersionAsync("MINIMAP1", "1.21.1", null))?.Id);
        Assert.Equal("MMAPneo1", (await ModrinthApi.GetBestVersionAsync("MINIMAP1", "1.21.1", "neoforge"))?.Id);
        Assert.Null(await ModrinthApi.GetBestVersionAsync("LIGHTMOD", "1.21.1", "forge"));
    }

    [Fact]
    public async Task FabricApiDownloadsFromTheMirror()
    {
        using var dir = new TempDir();
        ModrinthApi.SetSource(1);
        var best = await ModrinthApi.GetBestVersionAsync("fabric-api", "1.21.1", "fabric");
        Assert.Equal("fabric-api-0.102.0.jar", best!.Files[0].Filename);
        var progress = new List<double>();
        await ModrinthApi.DownloadFileAsync(best.Files[0].Url, dir.Combine("api.jar"), progress.Add);
        // Walks from the test bin folder back to the served file so the downloaded bytes can be
        // compared.
        var served = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/StandIn/data/modrinth/files/fabric-api-0.102.0.jar");
        Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(dir.Combine("api.jar")));
        // Progress is reported in percent and ends at 100.
        Assert.Equal(100, progress[^1]);
    }

    [Fact]
    public async Task UnknownProjectFailsOnBothSources()
    {
        ModrinthApi.SetSource(0);
        // With source 0 both endpoints are tried, and the message says that both failed.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => ModrinthApi.GetVersionsAsync("NOSUCHID"));
        Assert.StartsWith("无法访问 Modrinth（官方与 MCIM 镜像均失败）：", ex.Message);
    }
}

/// <summary>SkinLookup's cache and Updater's files live under the test bin folder: each test removes what it writes.</summary>
[Collection("data")]
public class SkinAndUpdateTests : IDisposable
{
    public void Dispose()
    {
        // Directory.Delete without recursion throws when files remain, so the skin folder is
        // removed only if the tests left it empty.
        try { Directory.Delete(AppPaths.SkinDir); } catch { /* not empty */ }
    }

    [Fact]
    public async Task SkinFetchFillsTheCache()
    {
        // Cache files are named after the lower-cased player name.
        var cached = Path.Combine(AppPaths.SkinDir, "standinsteve.png");
        try
        {
            File.Delete(cached);
            var png = await SkinLookup.FetchAsync("StandInSteve", default);
            // PNG header: width and height 64 in IHDR
            Assert.Equal(new byte[] { 0, 0, 0, 64, 0, 0, 0, 64 }, png![16..24]);
            // FetchAsync writes the cache file that LoadCached then reads.
            Assert.Equal(png, SkinLookup.LoadCached("standinsteve"));
        }
        finally { File.Delete(cached); }
    }

    [Fact]
    public async Task NoSkinGivesNullAndUnknownNameThrows()
    {
        // A player without a skin gives null, an unknown name throws HttpRequestException, and
        // neither case leaves a cache file.
        Assert.Null(await SkinLookup.FetchAsync("StandInAlex", default));
        await Assert.ThrowsAsync<HttpRequestException>(() => SkinLookup.FetchAsync("NoSuchPlayer", default));
        Assert.Null(SkinLookup.LoadCached("StandInAlex"));
        Assert.Null(SkinLookup.LoadCached("NoSuchPlayer"));
    }

    [Fact]
    public async Task FeedFindsANewerRelease()
    {
        var path = Path.Combine(AppPaths.Root, "update.json");
        try
        {
            // The keys differ in case ("Owner", "repo") and both are still read.
            File.WriteAllText(path, """{ "Owner": "example", "repo": "launcher" }""");
            var feed = Updater.LoadFeed()!;
            Assert.Equal("https://github.com/example/launcher/releases/latest/download/ZeroLauncher.exe", feed.Url);
            var info = (await Updater.CheckAsync(feed))!;
            Assert.Equal(("0.2.0", "新版本：修复若干问题。", "https://github.com/example/launcher/releases/download/v0.2.0/ZeroLauncher.exe", "https://github.com/example/launcher/releases/latest"),
                (info.Version, info.Notes, info.Url, info.Page));
            // The SHA-256 digest comes as 64 hex characters.
            Assert.Equal(64, info.Sha256!.Length);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task NoUpdateWhenNotNewerOrMissing()
    {
        // With no update.json in the root folder, the feed is null.
        Assert.Null(Updater.LoadFeed());
        // A release that is not newer and a repo with no release both give null.
        Assert.Null(await Updater.CheckAsync(new UpdateFeed { Owner = "example", Repo = "launcher-old" }));
        Assert.Null(await Updater.CheckAsync(new UpdateFeed { Owner = "example", Repo = "nothing" }));
    }

    [Fact]
    public async Task DownloadStagesThePendingUpdate()
    {
        var feed = new UpdateFeed { Owner = "example", Repo = "launcher" };
        try
        {
            await Updater.DownloadAsync((await Updater.CheckAsync(feed))!, feed, null, default);
            Assert.True(Updater.HasPending);
            Assert.Equal("0.2.0", Updater.PendingVersion);
            var exe = File.ReadAllBytes(AppPaths.DataFile("update.pending"));
            // The staged file is 3 << 19 = 1,572,864 bytes and starts with the MZ executable
            // header.
            Assert.Equal((3 << 19, (byte)'M', (byte)'Z'), (exe.Length, exe[0], exe[1]));

            Updater.DiscardPending();
            // DiscardPending clears the flag and resets the version to an empty string.
            Assert.Equal((false, ""), (Updater.HasPending, Updater.PendingVersion));
        }
        finally { Updater.DiscardPending(); }
    }

    [Fact]
    public async Task TooSmallDownloadFailsOverToTheMirror()
    {
        // This URL serves a 57-byte file, which is rejected as too small.
        var small = new UpdateInfo { Version = "0.2.0", Url = "https://cdn.modrinth.com/data/FABRICAP/versions/FAPIv102/fabric-api-0.102.0.jar" };
        try
        {
            // An empty UpdateFeed has no mirror to retry.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.DownloadAsync(small, new UpdateFeed(), null, default));
            Assert.Equal("下载的文件过小（57 字节），可能不是完整程序", ex.Message);
            Assert.False(Updater.HasPending);

            var feed = new UpdateFeed { Mirror = "https://github.com/example/launcher/releases/latest/download/ZeroLauncher.exe" };
            // With a mirror set, the rejected small download is followed by the mirror, which
            // succeeds and stages 0.2.0.
            await Updater.DownloadAsync(small, feed, null, default);
            Assert.Equal((true, "0.2.0"), (Updater.HasPending, Updater.PendingVersion));
            Updater.DiscardPending();

            // a mirror still serving the old build does not match the release's digest
            var info = (await Updater.CheckAsync(new UpdateFeed { Owner = "example", Repo = "launcher" }))!;
            var stale = new UpdateFeed { Mirror = "https://github.com/example/launcher-old/releases/latest/download/ZeroLauncher.exe" };
            ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.DownloadAsync(
                new UpdateInfo { Version = "0.2.0", Url = small.Url, Sha256 = info.Sha256 }, stale, null, default));
            Assert.Equal("下载的文件与 Release 的 SHA-256 摘要不符", ex.Message);
            Assert.False(Updater.HasPending);
        }
        finally
        {
            Updater.DiscardPending();
            // Removes the partial file that a failed download can leave behind.
            File.Delete(AppPaths.DataFile("update.pending.part"));
        }
    }
}
