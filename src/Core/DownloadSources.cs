/*
 * Maps download URLs between the official hosts and the BMCLAPI mirror by swapping a known prefix,
 * and decides for a source setting which side is tried first and which is the fallback. Primary
 * and Secondary choose the direction, while ToMirror and ToOfficial walk the same prefix table in
 * opposite directions.
 */
namespace MCLauncher.Core;

/// <summary>
/// 下载源：0 自动（官方优先，失败回退 BMCLAPI）/ 1 BMCLAPI 优先（失败回退官方）/ 2 仅官方。
/// 官方地址与 BMCLAPI 镜像地址按前缀互换。
/// </summary>
public static class DownloadSources
{
    private const string Bmclapi = "https://bmclapi2.bangbang93.com";

    // (官方前缀, 镜像前缀)；镜像 → 官方时取第一个匹配的条目
    private static readonly (string Official, string Mirror)[] Prefixes =
    [
        ("https://piston-meta.mojang.com", Bmclapi),
        ("https://piston-data.mojang.com", Bmclapi),
        ("https://launchermeta.mojang.com", Bmclapi),
        ("https://launcher.mojang.com", Bmclapi),
        ("https://libraries.minecraft.net", Bmclapi + "/maven"),
        ("https://resources.download.minecraft.net", Bmclapi + "/assets"),
        ("https://maven.minecraftforge.net", Bmclapi + "/maven"),
        ("https://maven.fabricmc.net", Bmclapi + "/maven"),
        ("https://maven.neoforged.net/releases", Bmclapi + "/maven"),
    ];

    public static bool PreferMirror(int source) => source == 1;

    /// <summary>
    /// Any value other than 1 prefers official and any other than 2 allows fallback, so source 0
    /// gives official first with the mirror as fallback, and an out-of-range 5 behaves like 0.
    /// </summary>
    public static bool AllowFallback(int source) => source != 2;

    /// <summary>首选源上的地址。</summary>
    public static string Primary(string url, int source) => PreferMirror(source) ? ToMirror(url) : ToOfficial(url);

    /// <summary>另一源上的地址（填 DownloadItem.FallbackUrl）；不允许回退时为 null。</summary>
    public static string? Secondary(string url, int source) =>
        !AllowFallback(source) ? null : PreferMirror(source) ? ToOfficial(url) : ToMirror(url);

    private static string ToMirror(string url)
    {
        foreach (var (official, mirror) in Prefixes)
            if (StartsWithPrefix(url, official)) return mirror + url[official.Length..];
        // URLs under no listed host come back unchanged, so Secondary then equals Primary.
        return url;
    }

    private static string ToOfficial(string url)
    {
        // 更长的镜像前缀（/maven、/assets）先比较，裸域名最后
        foreach (var (official, mirror) in Prefixes.OrderByDescending(p => p.Mirror.Length))
            if (StartsWithPrefix(url, mirror)) return official + url[mirror.Length..];
        return url;
    }

    /// <summary>
    /// A prefix only matches at a path boundary: a URL continuing the mirror root as /maven2/x
    /// fails the /maven entry because the next character is not '/', and falls through to the bare
    /// mirror root.
    /// </summary>
    private static bool StartsWithPrefix(string url, string prefix) =>
        url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
        (url.Length == prefix.Length || url[prefix.Length] == '/');
}
