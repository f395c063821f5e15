// Stands in for GitHub releases: api.github.com /repos/{owner}/{repo}/releases/latest and github.com, which serves
// the release assets (/{owner}/{repo}/releases/download/{tag}/{name} and /{owner}/{repo}/releases/latest/download/{name}).
// Releases come from data/github.json; each asset is made here: "MZ" and then filler, 1.5 MiB, as Updater checks, listed with its SHA-256 "digest".
using System.Text.Json.Nodes;

static class GitHub
{
    static readonly List<JsonObject> Releases = JsonNode.Parse(File.ReadAllText(Path.Combine(Program.DataDir, "github.json")))!
        .AsArray().Select(p => p!.AsObject()).ToList();

    public static Response? Handle(Request r)
    {
        var p = r.Path.Split('/');
        if (r.Host == "api.github.com")
            return p.Length == 6 && p[1] == "repos" && p[4] == "releases" && p[5] == "latest" && Find(p[2], p[3]) is { } rel ? Response.Json(Latest(rel)) : null;
        // github.com: ["", owner, repo, "releases", "download", tag, name] or ["", owner, repo, "releases", "latest", "download", name]
        if (p.Length != 7 || p[3] != "releases" || Find(p[1], p[2]) is not { } release) return null;
        var tag = (string)release["tag_name"]!;
        var named = (p[4] == "download" && p[5] == tag) || (p[4] == "latest" && p[5] == "download");
        return named && release["assets"]!.AsArray().Any(a => (string)a! == p[6]) ? Response.Bytes(Asset(tag)) : null;
    }

    static JsonObject? Find(string owner, string repo) => Releases.FirstOrDefault(x => (string)x["repo"]! == $"{owner}/{repo}");

    static JsonObject Latest(JsonObject rel)
    {
        var (repo, tag) = ((string)rel["repo"]!, (string)rel["tag_name"]!);
        return new JsonObject
        {
            ["tag_name"] = tag, ["name"] = tag, ["body"] = (string)rel["body"]!, ["published_at"] = (string)rel["published_at"]!,
            ["html_url"] = $"https://github.com/{repo}/releases/tag/{tag}",
            ["assets"] = new JsonArray(rel["assets"]!.AsArray().Select(a => new JsonObject
            {
                ["name"] = (string)a!, ["size"] = Asset(tag).Length, ["content_type"] = "application/octet-stream",
                ["browser_download_url"] = $"https://github.com/{repo}/releases/download/{tag}/{a}",
                ["digest"] = "sha256:" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Asset(tag))),
            }).ToArray()),
        };
    }

    // "MZ", then the tag and filler up to 1.5 MiB.
    static byte[] Asset(string tag)
    {
        var b = new byte[3 << 19];
        for (int i = 0; i < b.Length; i++) b[i] = (byte)(i % 251);
        b[0] = (byte)'M';
        b[1] = (byte)'Z';
        System.Text.Encoding.ASCII.GetBytes(tag).CopyTo(b, 2);
        return b;
    }
}
