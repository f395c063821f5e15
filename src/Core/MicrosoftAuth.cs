/*
 * Signs a Microsoft account in to Minecraft with the OAuth device code flow and can refresh a
 * saved account. The caller requests a device code and shows it, then WaitForLoginAsync polls the
 * token endpoint until the user approves; that token, or one from RefreshAsync, goes through
 * SignInAsync, which chains Xbox Live, XSTS and Minecraft services calls and reads the profile
 * into a new MsaAccount. All requests share one HttpClient with a 30-second timeout.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace MCLauncher.Core;

/// <summary>设备代码：UserCode 与 VerificationUri 给用户看，其余供轮询使用。</summary>
public record DeviceCode(string UserCode, string VerificationUri, string Code, int Interval, DateTime ExpiresAt);

/// <summary>微软正版登录：设备代码 → 微软令牌 → Xbox Live → XSTS → Minecraft 令牌与档案。</summary>
public static class MicrosoftAuth
{
    // Azure 应用（客户端）ID：填入为本程序批准的 ID（见 README）
    public const string ClientId = "00000000-0000-0000-0000-000000000000";
    private const string Scope = "XboxLive.signin offline_access";
    private const string OAuthBase = "https://login.microsoftonline.com/consumers/oauth2/v2.0/";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<DeviceCode> RequestDeviceCodeAsync(CancellationToken ct)
    {
        // Posts to the devicecode endpoint under OAuthBase; a missing interval defaults to 5
        // seconds, and ExpiresAt counts expires_in from now.
        var json = await PostFormAsync("devicecode", new() { ["client_id"] = ClientId, ["scope"] = Scope }, ct);
        if (json["error"] != null) throw new InvalidOperationException("获取登录代码失败：" + json["error"]);
        return new DeviceCode((string)json["user_code"]!, (string)json["verification_uri"]!, (string)json["device_code"]!,
            (int?)json["interval"] ?? 5, DateTime.UtcNow.AddSeconds((int)json["expires_in"]!));
    }

    public static async Task<MsaAccount> WaitForLoginAsync(DeviceCode code, IProgress<string> progress, CancellationToken ct)
    {
        var interval = code.Interval;
        while (DateTime.UtcNow < code.ExpiresAt)
        {
            // Waits before every poll, the first included, so requests never come faster than the
            // current interval.
            await Task.Delay(TimeSpan.FromSeconds(interval), ct);
            var json = await PostFormAsync("token", new()
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                ["client_id"] = ClientId,
                ["device_code"] = code.Code,
            }, ct);
            var error = (string?)json["error"];
            // An answer without error holds the Microsoft tokens and goes straight on to the Xbox
            // and Minecraft sign-in.
            if (error == null) return await SignInAsync(json, progress, ct);
            // slow_down asks for five more seconds between polls from now on.
            if (error == "slow_down") interval += 5;
            else if (error == "expired_token") break;
            else if (error != "authorization_pending")
                throw new InvalidOperationException(error == "authorization_declined" ? "已拒绝授权，登录取消" : "微软账号登录失败：" + error);
        }
        // Reached when the loop passes ExpiresAt or the service reports expired_token;
        // authorization_pending just keeps polling.
        throw new TimeoutException("登录代码已过期，请重新打开登录窗口");
    }

    public static async Task<MsaAccount> RefreshAsync(MsaAccount account, CancellationToken ct)
    {
        var json = await PostFormAsync("token", new()
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = ClientId,
            ["refresh_token"] = account.RefreshToken,
            ["scope"] = Scope,
        }, ct);
        // Any error field in the refresh answer is reported as a lapsed sign-in that needs a new
        // login.
        if (json["error"] != null) throw new InvalidOperationException("微软账号登录已失效，请重新登录");
        var fresh = await SignInAsync(json, null, ct);
        // SignInAsync builds a brand-new account, so the saved preference is copied over; the
        // refresh token is whatever the new answer carries.
        fresh.PreferOnline = account.PreferOnline;
        return fresh;
    }

    /// <summary>用微软令牌走完 Xbox Live、XSTS 与 Minecraft 的登录，读出档案。</summary>
    private static async Task<MsaAccount> SignInAsync(JsonObject msToken, IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report("正在登录 Xbox Live…");
        // The Microsoft access token is sent as the RPS ticket, prefixed with d=.
        var xbl = await PostJsonAsync("https://user.auth.xboxlive.com/user/authenticate", new JsonObject
        {
            ["Properties"] = new JsonObject { ["AuthMethod"] = "RPS", ["SiteName"] = "user.auth.xboxlive.com", ["RpsTicket"] = "d=" + msToken["access_token"] },
            ["RelyingParty"] = "http://auth.xboxlive.com",
            ["TokenType"] = "JWT",
        }, ct);
        var xblToken = (string?)xbl["Token"] ?? throw new InvalidOperationException("Xbox Live 登录失败");

        progress?.Report("正在获取 XSTS 授权…");
        var xsts = await PostJsonAsync("https://xsts.auth.xboxlive.com/xsts/authorize", new JsonObject
        {
            ["Properties"] = new JsonObject { ["SandboxId"] = "RETAIL", ["UserTokens"] = new JsonArray(xblToken) },
            ["RelyingParty"] = "rp://api.minecraftservices.com/",
            ["TokenType"] = "JWT",
        }, ct);
        // A missing XErr matches no case and sign-in continues; the two known codes get their own
        // messages and any other code throws with its number.
        switch ((long?)xsts["XErr"])
        {
            case 2148916233L: throw new InvalidOperationException("该微软账号还没有 Xbox 账户，请先到 Xbox 官网创建后再登录");
            case 2148916238L: throw new InvalidOperationException("该账号是儿童账号，需由家长把它加入 Microsoft 家庭组后才能登录");
            case long err: throw new InvalidOperationException("XSTS 授权失败，错误码 " + err);
        }

        progress?.Report("正在登录 Minecraft…");
        // The user hash comes from the first xui claim and forms the identity token XBL3.0
        // x=<uhs>;<XSTS token>.
        var uhs = xsts["DisplayClaims"]?["xui"]?[0]?["uhs"];
        var mc = await PostJsonAsync("https://api.minecraftservices.com/authentication/login_with_xbox",
            new JsonObject { ["identityToken"] = $"XBL3.0 x={uhs};{xsts["Token"]}" }, ct);
        var mcToken = (string?)mc["access_token"] ?? throw new InvalidOperationException("Minecraft 登录失败");

        progress?.Report("正在读取 Minecraft 档案…");
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.minecraftservices.com/minecraft/profile");
        req.Headers.Authorization = new("Bearer", mcToken);
        using var resp = await Http.SendAsync(req, ct);
        // A 404 from the profile endpoint means an account without the game; other failures throw
        // from EnsureSuccessStatusCode.
        if (resp.StatusCode == HttpStatusCode.NotFound) throw new InvalidOperationException("该账号没有购买 Minecraft");
        resp.EnsureSuccessStatusCode();
        var profile = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct))!;
        // The skin is the first entry whose state is ACTIVE; without expires_in the token is taken
        // to last 86400 seconds, one day.
        return new MsaAccount
        {
            Name = (string?)profile["name"] ?? "",
            Uuid = (string?)profile["id"] ?? "",
            AccessToken = mcToken,
            SkinUrl = (string?)profile["skins"]?.AsArray().FirstOrDefault(s => (string?)s?["state"] == "ACTIVE")?["url"] ?? "",
            RefreshToken = (string?)msToken["refresh_token"] ?? "",
            ExpiresAt = DateTime.UtcNow.AddSeconds((int?)mc["expires_in"] ?? 86400),
        };
    }

    private static Task<JsonObject> PostFormAsync(string endpoint, Dictionary<string, string> form, CancellationToken ct) =>
        PostAsync(OAuthBase + endpoint, new FormUrlEncodedContent(form), ct);

    private static Task<JsonObject> PostJsonAsync(string url, JsonObject body, CancellationToken ct) =>
        PostAsync(url, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), ct);

    /// <summary>
    /// Error answers (400 from the token endpoint, 401 from XSTS) carry JSON that the callers
    /// read, so the body is parsed whatever the status; only an empty error answer throws here.
    /// </summary>
    private static async Task<JsonObject> PostAsync(string url, HttpContent content, CancellationToken ct)
    {
        using var resp = await Http.PostAsync(url, content, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (text.Length == 0) resp.EnsureSuccessStatusCode();
        // An answer that parses but is not a JSON object, such as an array, is rejected here,
        // while text that is not JSON at all throws from the parser.
        return JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException("登录服务返回了无法识别的内容");
    }
}
