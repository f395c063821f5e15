// Stand-in for the Microsoft sign-in services: login.microsoftonline.com (device code flow and refresh),
// user.auth.xboxlive.com, xsts.auth.xboxlive.com and api.minecraftservices.com, for the accounts in
// data/microsoft/accounts.json. Not a rebuilt sign-in service: just enough for the launcher's code to run.
// It takes any client id; the user who "enters the code in the browser" is the first account.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

static class MicrosoftLogin
{
    // Device codes handed out (account, expiry, polls so far) and every token issued -> its account.
    static readonly ConcurrentDictionary<string, (JsonNode Account, DateTime Expires, int Polls)> Codes = new();
    static readonly ConcurrentDictionary<string, JsonNode> Issued = new();

    static JsonNode Data => JsonNode.Parse(File.ReadAllText(Path.Combine(Program.DataDir, "microsoft", "accounts.json")))!;

    public static Response? Handle(Request r) => (r.Host, r.Method, r.Path) switch
    {
        ("login.microsoftonline.com", "POST", "/consumers/oauth2/v2.0/devicecode") => DeviceCode(),
        ("login.microsoftonline.com", "POST", "/consumers/oauth2/v2.0/token") => Token(r.Form()),
        ("user.auth.xboxlive.com", "POST", "/user/authenticate") => XboxUser(r.Json()!),
        ("xsts.auth.xboxlive.com", "POST", "/xsts/authorize") => Xsts(r.Json()!),
        ("api.minecraftservices.com", "POST", "/authentication/login_with_xbox") => Minecraft((string)r.Json()!["identityToken"]!),
        ("api.minecraftservices.com", "GET", "/minecraft/profile") => Profile(r.Headers.GetValueOrDefault("Authorization", "")),
        _ => null,
    };

    static Response DeviceCode()
    {
        var data = Data;
        var code = Guid.NewGuid().ToString("N");
        Codes[code] = (data["accounts"]![0]!, DateTime.UtcNow.AddSeconds((int)data["expiresIn"]!), 0);
        return Response.Json(new JsonObject
        {
            ["device_code"] = code,
            ["user_code"] = code[..8].ToUpperInvariant(),
            ["verification_uri"] = "https://www.microsoft.com/link",
            ["expires_in"] = (int)data["expiresIn"]!,
            ["interval"] = (int)data["interval"]!,
        });
    }

    static Response Token(Dictionary<string, string> form)
    {
        // A missing grant_type, refresh_token or device_code field throws here, unlike the real
        // service, which answers 400 with an invalid_request error.
        if (form["grant_type"] == "refresh_token")
        {
            var rt = form["refresh_token"];
            return Owner(rt, "rt-") is { } owner ? Tokens(owner, rt) : Error("invalid_grant");
        }
        if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:device_code" || !Codes.TryGetValue(form["device_code"], out var c))
            return Error("bad_verification_code");
        if (DateTime.UtcNow >= c.Expires) return Error("expired_token");
        // The user finishes signing in between the first poll and the next.
        Codes[form["device_code"]] = c with { Polls = c.Polls + 1 };
        return c.Polls == 0 ? Error("authorization_pending") : Tokens(c.Account, form["device_code"]);
    }

    static Response Tokens(JsonNode account, string from) => Response.Json(new JsonObject
    {
        ["token_type"] = "Bearer",
        ["scope"] = "XboxLive.signin offline_access",
        ["expires_in"] = 3600,
        ["access_token"] = Issue("ms-", from, account),
        ["refresh_token"] = Issue("rt-", from, account),
    });

    static Response XboxUser(JsonNode body)
    {
        var ticket = (string?)body["Properties"]?["RpsTicket"] ?? "";
        if (!ticket.StartsWith("d=") || Owner(ticket[2..], "ms-") is not { } owner) return new(401, "text/plain", []);
        return XboxToken(Issue("xbl-", ticket, owner), owner);
    }

    static Response Xsts(JsonNode body)
    {
        var userToken = (string?)body["Properties"]?["UserTokens"]?[0];
        if ((string?)body["RelyingParty"] != "rp://api.minecraftservices.com/" || Owner(userToken, "xbl-") is not { } owner)
            return new(401, "text/plain", []);
        return XboxToken(Issue("xsts-", userToken!, owner), owner);
    }

    static Response XboxToken(string token, JsonNode account) => Response.Json(new JsonObject
    {
        ["IssueInstant"] = DateTime.UtcNow.ToString("O"),
        ["NotAfter"] = DateTime.UtcNow.AddDays(1).ToString("O"),
        ["Token"] = token,
        ["DisplayClaims"] = new JsonObject { ["xui"] = new JsonArray(new JsonObject { ["uhs"] = (string)account["uhs"]! }) },
    });

    // identityToken is "XBL3.0 x=<uhs>;<xsts token>"; the uhs must be the token owner's.
    static Response Minecraft(string identity)
    {
        var parts = identity.StartsWith("XBL3.0 x=") ? identity[9..].Split(';', 2) : [];
        if (parts.Length != 2 || Owner(parts[1], "xsts-") is not { } owner || (string)owner["uhs"]! != parts[0])
            return new(401, "text/plain", []);
        return Response.Json(new JsonObject
        {
            ["username"] = (string)owner["uhs"]!,
            ["roles"] = new JsonArray(),
            ["access_token"] = Issue("mc-", identity, owner),
            ["token_type"] = "Bearer",
            ["expires_in"] = 86400,
        });
    }

    static Response Profile(string authorization)
    {
        if (!authorization.StartsWith("Bearer ") || Owner(authorization[7..], "mc-") is not { } owner) return new(401, "text/plain", []);
        return Response.Json(new JsonObject
        {
            ["id"] = (string)owner["uuid"]!,
            ["name"] = (string)owner["name"]!,
            ["skins"] = new JsonArray(new JsonObject { ["id"] = (string)owner["uuid"]!, ["state"] = "ACTIVE", ["url"] = (string)owner["skin"]!, ["variant"] = "CLASSIC" }),
            ["capes"] = new JsonArray(),
        });
    }

    // A token is a hash of what it was made from, remembered with the account it belongs to.
    static string Issue(string prefix, string from, JsonNode account)
    {
        var token = prefix + Program.Sha1(Encoding.UTF8.GetBytes(prefix + from));
        // Tokens here stay valid for as long as the process runs, whatever expires_in says; real
        // tokens stop working once that time passes.
        Issued[token] = account;
        return token;
    }

    static JsonNode? Owner(string? token, string prefix) =>
        token != null && token.StartsWith(prefix) && Issued.TryGetValue(token, out var account) ? account : null;

    static Response Error(string error) => Response.Json(new JsonObject { ["error"] = error }, 400);
}
