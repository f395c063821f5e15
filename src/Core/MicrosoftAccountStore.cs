using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MCLauncher.Core;

/// <summary>微软正版账号（Minecraft 令牌、档案与刷新所需的信息）。</summary>
public class MsaAccount
{
    public string Name { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string AccessToken { get; set; } = "";      // 交给游戏的 Minecraft 令牌
    public string SkinUrl { get; set; } = "";
    public bool PreferOnline { get; set; }
    public string RefreshToken { get; set; } = "";     // 微软刷新令牌
    public DateTime ExpiresAt { get; set; }            // Minecraft 令牌到期时间（UTC）

    /// <summary>
    /// Counts as expired five minutes early, so a game started now does not get a token that
    /// runs out at once; computed, so left out of the saved JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsExpired => DateTime.UtcNow.AddMinutes(5) >= ExpiresAt;
}

/// <summary>微软账号持久化（数据目录下的 microsoft-account.json）。</summary>
public static class MicrosoftAccountStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private static string FilePath => AppPaths.DataFile("microsoft-account.json");

    public static MsaAccount? Load()
    {
        try
        {
            // A missing or unreadable file gives null: no saved sign-in.
            return JsonSerializer.Deserialize<MsaAccount>(File.ReadAllText(FilePath), Options);
        }
        catch { return null; }
    }

    public static void Save(MsaAccount account)
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(account, Options));
        }
        catch { }
    }
}
