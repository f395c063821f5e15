// Stands in for Mojang's profile and skin servers: api.mojang.com /users/profiles/minecraft/{name},
// sessionserver.mojang.com /session/minecraft/profile/{uuid} (the textures property base64-encoded, as the real one)
// and textures.minecraft.net /texture/{hash}. Players come from data/players.json; a player with "skin": true gets
// a 64×64 skin drawn here from its uuid, named by the sha256 of the PNG as the real texture hashes are.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

static class Skins
{
    static readonly List<JsonObject> Players = JsonNode.Parse(File.ReadAllText(Path.Combine(Program.DataDir, "players.json")))!
        .AsArray().Select(p => p!.AsObject()).ToList();

    // texture hash -> PNG, and player id -> texture hash
    static readonly Dictionary<string, byte[]> Textures = new();
    static readonly Dictionary<string, string> SkinOf = new();

    static Skins()
    {
        foreach (var p in Players.Where(p => p["skin"] is { } s && (bool)s))
        {
            var id = (string)p["id"]!;
            uint skin = Convert.ToUInt32(id[..6], 16) << 8 | 0xFF, face = ~skin | 0xFF;
            // The head's front (8..16, 8..16) in one colour, the rest of the used areas in another.
            var png = Program.Png(64, 64, (x, y) => x is >= 8 and < 16 && y is >= 8 and < 16 ? face : y < 32 || x is >= 16 and < 48 ? skin : 0);
            var hash = Convert.ToHexStringLower(SHA256.HashData(png));
            Textures[hash] = png;
            SkinOf[id] = hash;
        }
    }

    public static Response? Handle(Request r)
    {
        var last = r.Path[(r.Path.LastIndexOf('/') + 1)..];
        if (r.Host == "api.mojang.com" && r.Path.StartsWith("/users/profiles/minecraft/"))
            return Players.FirstOrDefault(p => string.Equals((string)p["name"]!, last, StringComparison.OrdinalIgnoreCase)) is { } p
                ? Response.Json(new JsonObject { ["id"] = (string)p["id"]!, ["name"] = (string)p["name"]! })
                : Response.Json(new JsonObject { ["path"] = r.Path, ["errorMessage"] = $"Couldn't find any profile with name {last}" }, 404);
        if (r.Host == "sessionserver.mojang.com" && r.Path.StartsWith("/session/minecraft/profile/")
            && Players.FirstOrDefault(p => (string)p["id"]! == last.Replace("-", "")) is { } player)
        {
            var id = (string)player["id"]!;
            var textures = new JsonObject
            {
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["profileId"] = id, ["profileName"] = (string)player["name"]!,
                ["textures"] = SkinOf.TryGetValue(id, out var hash)
                    ? new JsonObject { ["SKIN"] = new JsonObject { ["url"] = $"https://textures.minecraft.net/texture/{hash}" } } : new JsonObject(),
            };
            return Response.Json(new JsonObject
            {
                ["id"] = id, ["name"] = (string)player["name"]!,
                ["properties"] = new JsonArray(new JsonObject { ["name"] = "textures", ["value"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(textures.ToJsonString())) }),
            });
        }
        if (r.Host == "textures.minecraft.net" && r.Path.StartsWith("/texture/") && Textures.TryGetValue(last, out var png))
            return Response.Bytes(png, "image/png");
        return null;
    }
}
