/*
 * Describes one downloadable version entry, displayed as its id and type.
 */
namespace MCLauncher.Core;

/// <summary>一个可下载的 Minecraft 版本条目</summary>
public record RemoteVersion(string Id, string Type, string Url, DateTime ReleaseTime)
{
    public override string ToString() => $"{Id}  ({Type})";
}
