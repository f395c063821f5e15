// Stands in for Mojang's download servers (piston-meta / launchermeta: version manifest, version JSONs, asset
// indexes; piston-data / launcher: client jars; libraries.minecraft.net; resources.download.minecraft.net) and for
// BMCLAPI (bmclapi2.bangbang93.com), which serves the same files under its own paths.
// Built from data/versions/*.json (downloads filled in here), data/assets/<index id>/ and build/client.jar.
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

static class Mojang
{
    // "host/path" -> the bytes served there.
    static readonly Dictionary<string, byte[]> Files = Build();

    public static Response? Handle(Request r) => r.Host switch
    {
        "bmclapi2.bangbang93.com" => Bmclapi(r),
        "launchermeta.mojang.com" or "launcher.mojang.com" => Meta(r.Path),
        _ => Get(r.Host + r.Path),
    };

    // BMCLAPI's paths: /maven/… = libraries.minecraft.net, /assets/… = resources.download.minecraft.net,
    // the rest = piston-meta / piston-data.
    static Response? Bmclapi(Request r) =>
        r.Path.StartsWith("/maven/") ? Get("libraries.minecraft.net" + r.Path[6..])
        : r.Path.StartsWith("/assets/") ? Get("resources.download.minecraft.net" + r.Path[7..])
        : Meta(r.Path);

    static Response? Meta(string path) => Get("piston-meta.mojang.com" + path) ?? Get("piston-data.mojang.com" + path);

    static Response? Get(string key) => Files.TryGetValue(key, out var b)
        ? Response.Bytes(b, key.EndsWith(".json") ? "application/json" : "application/octet-stream") : null;

    static Dictionary<string, byte[]> Build()
    {
        var files = new Dictionary<string, byte[]>();
        // Serves data at host + path ({0} in path = its sha1, {1} = the sha1's first two digits) and returns its download entry.
        JsonObject Add(string host, string path, byte[] data)
        {
            var sha1 = Program.Sha1(data);
            path = string.Format(path, sha1, sha1[..2]);
            files[host + path] = data;
            return new JsonObject { ["sha1"] = sha1, ["size"] = data.Length, ["url"] = $"https://{host}{path}" };
        }
        var client = File.ReadAllBytes(Path.Combine(Program.BuildDir, "client.jar"));
        var indexes = new Dictionary<string, JsonObject>();
        var versions = Directory.GetFiles(Path.Combine(Program.DataDir, "versions"), "*.json")
            .Select(f => JsonNode.Parse(File.ReadAllText(f))!.AsObject())
            .OrderByDescending(v => (string)v["releaseTime"]!).ToList();
        var list = new JsonArray();
        foreach (var v in versions)
        {
            // Every version serves the same client jar and lists only a client download, while
            // Mojang's version JSONs generally also list server downloads.
            v["downloads"] = new JsonObject { ["client"] = Add("piston-data.mojang.com", "/v1/objects/{0}/client.jar", client) };
            foreach (var lib in v["libraries"]?.AsArray() ?? [])
            {
                var n = ((string)lib!["name"]!).Split(':');
                var path = $"{n[0].Replace('.', '/')}/{n[1]}/{n[2]}/{n[1]}-{n[2]}.jar";
                // Each library is a tiny generated jar rather than the real library, and it gets
                // only an artifact entry, with none of the natives classifiers that older Mojang
                // version JSONs carry.
                var artifact = Add("libraries.minecraft.net", "/" + path, Jar((string)lib["name"]!));
                artifact["path"] = path;
                lib["downloads"] = new JsonObject { ["artifact"] = artifact };
            }
            var assetId = (string)v["assetIndex"]!["id"]!;
            if (!indexes.TryGetValue(assetId, out var index))
            {
                // Every file under data/assets/<id>/ is an object, named by its relative path.
                var objects = new JsonObject();
                var dir = Path.Combine(Program.DataDir, "assets", assetId);
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order())
                {
                    var o = Add("resources.download.minecraft.net", "/{1}/{0}", File.ReadAllBytes(f));
                    objects[Path.GetRelativePath(dir, f).Replace('\\', '/')] = new JsonObject { ["hash"] = (string)o["sha1"]!, ["size"] = (int)o["size"]! };
                }
                var json = Encoding.UTF8.GetBytes(new JsonObject { ["objects"] = objects }.ToJsonString());
                index = Add("piston-meta.mojang.com", "/v1/packages/{0}/" + assetId + ".json", json);
                index["id"] = assetId;
                index["totalSize"] = objects.Sum(o => (int)o.Value!["size"]!);
                indexes[assetId] = index;
            }
            v["assetIndex"] = index.DeepClone();
            var id = (string)v["id"]!;
            var entry = Add("piston-meta.mojang.com", "/v1/packages/{0}/" + id + ".json", Encoding.UTF8.GetBytes(v.ToJsonString()));
            // These manifest entries lack the complianceLevel field that entries in Mojang's
            // version_manifest_v2 carry.
            list.Add(new JsonObject
            {
                ["id"] = id, ["type"] = (string)v["type"]!, ["url"] = (string)entry["url"]!, ["time"] = (string)v["time"]!,
                ["releaseTime"] = (string)v["releaseTime"]!, ["sha1"] = (string)entry["sha1"]!,
            });
        }
        var manifest = new JsonObject
        {
            ["latest"] = new JsonObject
            {
                ["release"] = (string)versions.First(v => (string)v["type"]! == "release")["id"]!,
                ["snapshot"] = (string)versions.First(v => (string)v["type"]! == "snapshot")["id"]!,
            },
            ["versions"] = list,
        };
        files["piston-meta.mojang.com/mc/game/version_manifest_v2.json"] = Encoding.UTF8.GetBytes(manifest.ToJsonString());
        return files;
    }

    // A tiny library jar: a manifest and a text file naming the library.
    public static byte[] Jar(string name)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var (entryName, text) in new[] { ("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\r\n\r\n"), ("standin.txt", name + "\n") })
            {
                var entry = zip.CreateEntry(entryName);
                entry.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var w = new StreamWriter(entry.Open());
                w.Write(text);
            }
        }
        return ms.ToArray();
    }
}
