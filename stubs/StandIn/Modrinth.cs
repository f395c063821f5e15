// Stands in for Modrinth (api.modrinth.com: /v2/search, /v2/project/{id|slug}/version; cdn.modrinth.com: files and
// icons) and its MCIM mirror (mod.mcimirror.top: /modrinth/… = the API, the rest = the CDN).
// Built from data/modrinth/projects.json and the files in data/modrinth/files/; icons are drawn here.
using System.Text.Json.Nodes;

static class Modrinth
{
    static string FilesDir => Path.Combine(Program.DataDir, "modrinth", "files");
    static readonly List<JsonObject> Projects = JsonNode.Parse(File.ReadAllText(Path.Combine(Program.DataDir, "modrinth", "projects.json")))!
        .AsArray().Select(p => p!.AsObject()).ToList();

    public static Response? Handle(Request r) => r.Host switch
    {
        "api.modrinth.com" => Api(r),
        "mod.mcimirror.top" when r.Path.StartsWith("/modrinth/") => Api(r with { Path = r.Path[9..] }),
        _ => Cdn(r.Path.Split('/')),
    };

    static JsonObject? Find(string idOrSlug) => Projects.FirstOrDefault(p => (string)p["id"]! == idOrSlug || (string)p["slug"]! == idOrSlug);

    static Response? Api(Request r)
    {
        if (r.Path == "/v2/search") return Search(r.Query);
        var p = r.Path.Split('/');
        if (p.Length != 5 || p[2] != "project" || p[4] != "version" || Find(p[3]) is not { } project) return null;
        // game_versions / loaders: JSON arrays; a version matches when it has any of the listed values.
        bool Filter(JsonObject v, string key) => !r.Query.TryGetValue(key, out var want)
            || JsonNode.Parse(want)!.AsArray().Any(w => v[key]!.AsArray().Any(x => (string)x! == (string)w!));
        return Response.Json(new JsonArray(Versions(project).Where(v => Filter(v, "game_versions") && Filter(v, "loaders")).ToArray()));
    }

    // The project's versions as the API gives them, newest first.
    static IEnumerable<JsonObject> Versions(JsonObject project) => project["versions"]!.AsArray()
        .Select(v => v!.DeepClone().AsObject()).OrderByDescending(v => (string)v["date_published"]!).Select(v =>
        {
            v["project_id"] = (string)project["id"]!;
            // Every version is marked release here, while Modrinth's API also reports beta and
            // alpha versions.
            v["version_type"] = "release";
            v["files"] = new JsonArray(v["files"]!.AsArray().Select((f, i) =>
            {
                var name = (string)f!;
                var data = File.ReadAllBytes(Path.Combine(FilesDir, name));
                return new JsonObject
                {
                    ["hashes"] = new JsonObject { ["sha1"] = Program.Sha1(data), ["sha512"] = Convert.ToHexStringLower(System.Security.Cryptography.SHA512.HashData(data)) },
                    ["url"] = $"https://cdn.modrinth.com/data/{project["id"]}/versions/{v["id"]}/{Uri.EscapeDataString(name)}",
                    ["filename"] = name, ["primary"] = i == 0, ["size"] = data.Length,
                };
            }).ToArray());
            return v;
        });

    // A search hit: the project's fields, its loaders among the categories, and every game version it supports.
    static JsonObject Hit(JsonObject p)
    {
        var versions = p["versions"]!.AsArray();
        var hit = new JsonObject();
        foreach (var key in new[] { "slug", "title", "description", "project_type", "downloads", "follows", "date_created", "date_modified" })
            hit[key] = p[key]!.DeepClone();
        hit["project_id"] = (string)p["id"]!;
        // Every hit gets this fixed author, while Modrinth gives the username of the project's
        // owner.
        hit["author"] = "stand-in";
        hit["categories"] = new JsonArray(p["categories"]!.AsArray().Concat(versions.SelectMany(v => v!["loaders"]!.AsArray()))
            .Select(c => (string)c!).Distinct().Select(c => (JsonNode)c).ToArray());
        hit["versions"] = new JsonArray(versions.SelectMany(v => v!["game_versions"]!.AsArray())
            .Select(c => (string)c!).Distinct().Order().Select(c => (JsonNode)c).ToArray());
        hit["icon_url"] = $"https://cdn.modrinth.com/data/{p["id"]}/icon.png";
        return hit;
    }

    static Response Search(Dictionary<string, string> q)
    {
        var text = q.GetValueOrDefault("query", "");
        // A hit matches only when the query is a case-insensitive substring of its title or
        // description, a narrower test than Modrinth's full-text search.
        bool Has(JsonObject h, string key) => ((string)h[key]!).Contains(text, StringComparison.OrdinalIgnoreCase);
        // facets: [["a:x","b:y"],["c:z"]] — every inner list must match, with any of its entries.
        var facets = JsonNode.Parse(q.GetValueOrDefault("facets", "[]"))!.AsArray();
        bool Match(JsonObject h, string facet)
        {
            var kv = facet.Split(':', 2);
            return h[kv[0]] is JsonArray a ? a.Any(x => (string)x! == kv[1]) : (string?)h[kv[0]] == kv[1];
        }
        var hits = Projects.Select(Hit).Where(h => Has(h, "title") || Has(h, "description"))
            .Where(h => facets.All(and => and!.AsArray().Any(or => Match(h, (string)or!))));
        hits = q.GetValueOrDefault("index", "relevance") switch
        {
            "downloads" => hits.OrderByDescending(h => (int)h["downloads"]!),
            "follows" => hits.OrderByDescending(h => (int)h["follows"]!),
            "newest" => hits.OrderByDescending(h => (string)h["date_created"]!),
            "updated" => hits.OrderByDescending(h => (string)h["date_modified"]!),
            _ => hits.OrderBy(h => !Has(h, "title")), // title matches first, then the data's order
        };
        var all = hits.ToList();
        int offset = int.Parse(q.GetValueOrDefault("offset", "0")), limit = int.Parse(q.GetValueOrDefault("limit", "10"));
        return Response.Json(new JsonObject
        {
            ["hits"] = new JsonArray(all.Skip(offset).Take(limit).ToArray()),
            ["offset"] = offset, ["limit"] = limit, ["total_hits"] = all.Count,
        });
    }

    // /data/{id}/icon.png and /data/{id}/versions/{version id}/{file name}
    static Response? Cdn(string[] p)
    {
        if (p.Length < 4 || p[1] != "data" || Find(p[2]) is not { } project) return null;
        if (p.Length == 4 && p[3] == "icon.png")
        {
            var seed = Convert.ToUInt32(Program.Sha1(System.Text.Encoding.UTF8.GetBytes((string)project["id"]!))[..8], 16);
            return Response.Bytes(Program.Png(32, 32, (x, y) => ((x / 8 + y / 8) % 2 == 0 ? seed | 0xFF : 0xFFFFFFFF)), "image/png");
        }
        var version = p.Length == 6 && p[3] == "versions" ? project["versions"]!.AsArray().FirstOrDefault(v => (string)v!["id"]! == p[4]) : null;
        return version != null && version["files"]!.AsArray().Any(f => (string)f! == p[5])
            ? Response.File(Path.Combine(FilesDir, p[5])) : null;
    }
}
