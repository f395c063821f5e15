/*
 * Finds a player's skin PNG by offline username through Mojang's public endpoints and caches it on
 * disk. LoadCached only reads the cache. FetchAsync resolves the name to a UUID, reads the session
 * profile, decodes its base64 textures property, downloads the SKIN URL and writes the bytes to
 * the cache file named after the sanitized username.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace MCLauncher.Core;

/// <summary>按离线用户名查找其 Mojang 皮肤(尽力而为)。</summary>
public static class SkinLookup
{
    private static readonly HttpClient Http;

    static SkinLookup()
    {
        // Each request gives up after 12 s even if the caller's token is never cancelled.
        Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(12)
        };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("MCLauncher/1.0");
    }

    private static string CacheDir
    {
        get
        {
            var p = AppPaths.SkinDir;
            // Created on every access, so the directory is rebuilt if it has been deleted.
            Directory.CreateDirectory(p);
            return p;
        }
    }

    private static string CachePath(string name) => Path.Combine(CacheDir, SafeName(name) + ".png");

    /// <summary>把用户名转为安全的文件名(只保留字母、数字与下划线,为空则用 player)。</summary>
    private static string SafeName(string name)
    {
        var sb = new StringBuilder();
        // Example: " Steve-01 " becomes "steve01". Names that differ only in case or removed
        // characters share one cache file.
        var s = name.Trim().ToLowerInvariant();
        foreach (var c in s)
            if (char.IsLetterOrDigit(c) || c == '_') sb.Append(c);
        return sb.Length > 0 ? sb.ToString() : "player";
    }
    
    public static byte[]? LoadCached(string name)
    {
        try
        {
            var path = CachePath(name);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch { return null; }
    }

    /// <summary>通过 Mojang 接口抓取皮肤 PNG 并写入缓存;找不到返回 null。
    /// 网络与解析异常上抛;缓存写失败忽略。</summary>
    public static async Task<byte[]?> FetchAsync(string name, CancellationToken token)
    {
        // A response without an "id" property is treated as not found, not as an error.
        var profileJson = await Http.GetStringAsync($"https://api.mojang.com/users/profiles/minecraft/{Uri.EscapeDataString(name)}", token);
        using var profileDoc = JsonDocument.Parse(profileJson);
        if (!profileDoc.RootElement.TryGetProperty("id", out var idEl)) return null;
        var uuid = idEl.GetString();
        if (string.IsNullOrWhiteSpace(uuid)) return null;

        var sessionJson = await Http.GetStringAsync($"https://sessionserver.mojang.com/session/minecraft/profile/{uuid}", token);
        using var sessionDoc = JsonDocument.Parse(sessionJson);
        if (!sessionDoc.RootElement.TryGetProperty("properties", out var props)) return null;
        // EnumerateArray and GetProperty throw on unexpected shapes, and the exception propagates
        // to the caller like other parse errors.
        foreach (var p in props.EnumerateArray())
        {
            if (p.GetProperty("name").GetString() != "textures") continue;
            var value = p.GetProperty("value").GetString();
            if (string.IsNullOrWhiteSpace(value)) continue;
            // The property value is base64-encoded UTF-8 JSON holding the texture URLs.
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(value));
            using var textureDoc = JsonDocument.Parse(json);
            if (!textureDoc.RootElement.TryGetProperty("textures", out var textures)) continue;
            if (!textures.TryGetProperty("SKIN", out var skin)) continue;
            if (!skin.TryGetProperty("url", out var urlEl)) continue;
            var url = urlEl.GetString();
            if (string.IsNullOrWhiteSpace(url)) continue;
            // The first textures property with a SKIN URL wins; its bytes are returned even when
            // the cache write fails.
            var bytes = await Http.GetByteArrayAsync(url, token);
            try { File.WriteAllBytes(CachePath(name), bytes); }
            catch { /* cache write failures (disk full, read-only) self-heal on the next fetch */ }
            return bytes;
        }
        return null;
    }
}
