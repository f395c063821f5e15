using System.Text.Json.Nodes;

namespace MCLauncher.Core;

/// <summary>一个已安装的版本（versions/&lt;id&gt;/&lt;id&gt;.json，继承的版本已与父版本合并）。</summary>
public class MinecraftVersion
{
    public string Id { get; init; } = "";
    public string Type { get; init; } = "release";
    public JsonObject Json { get; init; } = new();
    public string VersionDir { get; init; } = "";
    /// <summary>继承链最顶层的版本 id（原版）；没有继承时为自身 id。</summary>
    public string BaseVersion { get; init; } = "";

    public string MainClass => Json["mainClass"]?.GetValue<string>() ?? "";
    public string AssetIndex => Json["assetIndex"]?["id"]?.GetValue<string>() ?? Json["assets"]?.GetValue<string>() ?? "legacy";
    public string JsonPath => Path.Combine(VersionDir, Id + ".json");

    /// <summary>版本 jar：JSON 的 "jar" 字段，否则继承链顶层的 jar，否则自身。</summary>
    public string JarPath
    {
        get
        {
            var jar = Json["jar"]?.GetValue<string>() ?? BaseVersion;
            if (string.IsNullOrEmpty(jar)) jar = Id;
            return Path.Combine(Path.GetDirectoryName(VersionDir) ?? "", jar, jar + ".jar");
        }
    }

    public int RequiredJavaMajor => Json["javaVersion"]?["majorVersion"]?.GetValue<int>() ?? 8;
}

/// <summary>扫描游戏目录下已安装的版本。</summary>
public static class VersionRepository
{
    public static List<MinecraftVersion> Scan(string minecraftDir)
    {
        var list = new List<MinecraftVersion>();
        var versionsDir = Path.Combine(minecraftDir, "versions");
        if (!Directory.Exists(versionsDir)) return list;
        foreach (var dir in Directory.GetDirectories(versionsDir))
        {
            var id = Path.GetFileName(dir);
            try
            {
                var (json, baseId) = Load(versionsDir, id, 0);
                list.Add(new MinecraftVersion
                {
                    Id = id,
                    Type = json["type"]?.GetValue<string>() ?? "release",
                    Json = json,
                    VersionDir = dir,
                    BaseVersion = baseId,
                });
            }
            catch { /* JSON 缺失或无法解析：跳过该版本 */ }
        }
        return list;
    }

    /// <summary>读取版本 JSON，有 inheritsFrom 时递归与父版本合并；返回合并结果与顶层版本 id。</summary>
    private static (JsonObject Json, string BaseId) Load(string versionsDir, string id, int depth)
    {
        var json = (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(versionsDir, id, id + ".json")))!;
        var parentId = json["inheritsFrom"]?.GetValue<string>();
        if (string.IsNullOrEmpty(parentId) || depth > 8) return (json, id);

        var (parent, baseId) = Load(versionsDir, parentId, depth + 1);
        // 子版本的 id / mainClass / type 优先；库与参数是子版本的在前、父版本的在后；子版本缺的从父版本取。
        foreach (var (key, value) in parent)
        {
            if (key is "libraries")
                json[key] = Concat(json[key] as JsonArray, value as JsonArray);
            else if (key is "arguments")
            {
                if (json[key] is not JsonObject args) json[key] = args = new JsonObject();
                foreach (var section in new[] { "jvm", "game" })
                    if (value?[section] is JsonArray parentArgs)
                        args[section] = Concat(args[section] as JsonArray, parentArgs);
            }
            else if (!json.ContainsKey(key))
                json[key] = value?.DeepClone();
        }
        return (json, baseId);
    }

    private static JsonArray Concat(JsonArray? first, JsonArray? second)
    {
        var result = new JsonArray();
        foreach (var n in (first ?? []).Concat(second ?? [])) result.Add(n?.DeepClone());
        return result;
    }
}
