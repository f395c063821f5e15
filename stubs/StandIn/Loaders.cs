// Stands in for the mod loaders' servers: Fabric and Quilt meta (meta.fabricmc.net /v2, meta.quiltmc.org /v3: build
// lists and profile JSONs) and their mavens (maven.fabricmc.net, maven.quiltmc.org); Forge (files.minecraftforge.net
// maven-metadata.json, maven.minecraftforge.net); NeoForge (maven.neoforged.net: version list and /releases maven);
// and BMCLAPI's copies of them (/maven/…) plus its OptiFine list and jars (/optifine/…).
// Built from data/loaders/ (fabric.json, quilt.json, optifine.json, one version.json per Forge / NeoForge build in
// forge/ and neoforge/) and the installer jars tests/run builds from them into build/maven/.
using System.Text.Json.Nodes;

static class Loaders
{
    static string Dir => Path.Combine(Program.DataDir, "loaders");

    public static Response? Handle(Request r) => r.Host switch
    {
        "meta.fabricmc.net" => Meta(r.Path, "fabric", "/v2/versions/loader/"),
        "meta.quiltmc.org" => Meta(r.Path, "quilt", "/v3/versions/loader/"),
        "files.minecraftforge.net" when r.Path == "/net/minecraftforge/forge/maven-metadata.json" =>
            Response.Json(new JsonObject(Builds("forge").GroupBy(b => b[..b.IndexOf('-')])
                .Select(g => KeyValuePair.Create(g.Key, (JsonNode?)new JsonArray(g.Select(b => (JsonNode)b).ToArray()))))),
        "maven.neoforged.net" when r.Path == "/api/maven/versions/releases/net/neoforged/neoforge" =>
            Response.Json(new JsonObject { ["isSnapshot"] = false, ["versions"] = new JsonArray(Builds("neoforge").Select(b => (JsonNode)b).ToArray()) }),
        "maven.neoforged.net" when r.Path.StartsWith("/releases/") => Maven(r.Path[9..]),
        "maven.quiltmc.org" when r.Path.StartsWith("/repository/release/") => Maven(r.Path[19..]),
        "bmclapi2.bangbang93.com" when r.Path.StartsWith("/maven/") => Maven(r.Path[6..]),
        "bmclapi2.bangbang93.com" when r.Path.StartsWith("/optifine/") => OptiFine(r.Path.Split('/')[2..]),
        "bmclapi2.bangbang93.com" => null,
        _ => Maven(r.Path),
    };

    static JsonObject Read(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(Dir, name)))!.AsObject();

    // Forge / NeoForge builds (oldest first, as the real lists are): the version.json files in data/loaders/<loader>/.
    static IEnumerable<string> Builds(string loader) =>
        Directory.GetFiles(Path.Combine(Dir, loader), "*.json").Select(f => Path.GetFileNameWithoutExtension(f)).Order();

    // /{mc}: the builds for a game version with intermediary mappings (none otherwise); /{mc}/{v}/profile/json: its profile.
    static Response? Meta(string path, string loader, string prefix)
    {
        if (!path.StartsWith(prefix)) return null;
        var data = Read(loader + ".json");
        var p = path[prefix.Length..].Split('/');
        var builds = data["games"]!.AsArray().Any(g => (string)g! == p[0]) ? data["builds"]!.AsArray() : [];
        if (p.Length == 1)
            return Response.Json(new JsonArray(builds.Select(b => new JsonObject { ["loader"] = b!.DeepClone() }).ToArray()));
        if (p is not [var mc, var v, "profile", "json"] || !builds.Any(b => (string)b!["version"]! == v)) return null;
        return Response.Json(new JsonObject
        {
            ["id"] = $"{loader}-loader-{v}-{mc}", ["inheritsFrom"] = mc, ["type"] = "release",
            ["mainClass"] = (string)data["mainClass"]!,
            ["arguments"] = new JsonObject { ["game"] = new JsonArray(), ["jvm"] = new JsonArray() },
            ["libraries"] = new JsonArray(
                new JsonObject { ["name"] = $"{data["loader"]}:{v}", ["url"] = (string)data["maven"]! },
                new JsonObject { ["name"] = $"net.fabricmc:intermediary:{mc}", ["url"] = "https://maven.fabricmc.net/" }),
        });
    }

    // A maven file: an installer jar tests/run built, or one of the libraries the Fabric and Quilt profiles name.
    static Response? Maven(string path)
    {
        if (Response.File(Path.Combine(Program.BuildDir, "maven", path.TrimStart('/'))) is { } installer) return installer;
        var names = from loader in new[] { "fabric", "quilt" }
                    let data = Read(loader + ".json")
                    from mc in data["games"]!.AsArray()
                    from name in data["builds"]!.AsArray().Select(b => $"{data["loader"]}:{b!["version"]}").Append($"net.fabricmc:intermediary:{mc}")
                    select name;
        var lib = names.FirstOrDefault(n => n.Split(':') is [var g, var a, var v] && path == $"/{g.Replace('.', '/')}/{a}/{v}/{a}-{v}.jar");
        return lib == null ? null : Response.Bytes(Mojang.Jar(lib));
    }

    // BMCLAPI /optifine/{mc}: the builds for a game version; /optifine/{mc}/{type}/{patch}: the jar.
    static Response? OptiFine(string[] p)
    {
        var builds = JsonNode.Parse(File.ReadAllText(Path.Combine(Dir, "optifine.json")))!.AsArray().Where(b => (string)b!["mcversion"]! == p[0]);
        if (p.Length == 1) return Response.Json(new JsonArray(builds.Select(b => b!.DeepClone()).ToArray()));
        var build = builds.FirstOrDefault(b => p.Length == 3 && (string)b!["type"]! == p[1] && (string)b["patch"]! == p[2]);
        return build == null ? null : Response.Bytes(Mojang.Jar((string)build["filename"]!));
    }
}
