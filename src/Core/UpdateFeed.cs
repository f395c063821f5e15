using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace MCLauncher.Core;

/// <summary>更新源的仓库坐标与地址配置。</summary>
public class UpdateFeed
{
    /// <summary>
    /// Empty-string defaults keep these non-null when a key is absent from the feed JSON.
    /// </summary>
    [JsonPropertyName("owner")] public string Owner { get; set; } = "";
    [JsonPropertyName("repo")] public string Repo { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("mirror")] public string Mirror { get; set; } = "";
    [JsonPropertyName("page")] public string Page { get; set; } = "";
}

/// <summary>某个更新源返回的清单。</summary>
public class UpdateInfo
{
    public string Version { get; init; } = "";
    public string Notes { get; init; } = "";
    public string Url { get; init; } = "";
    public string Page { get; init; } = "";
    /// <summary>Release 资产的 SHA-256（十六进制）；源没有给出摘要时为 null。</summary>
    public string? Sha256 { get; init; }
}
