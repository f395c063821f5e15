using System.IO;

namespace MCLauncher.Core;

/// <summary>
/// Maven 依赖坐标解析结果。
/// 形如 group:artifact:version[:classifier][@extension]。
/// </summary>
public record MavenName(string Group, string Artifact, string Version,
                        string? Classifier, string Extension)
{
    public static MavenName? Parse(string coord)
    {
        // Fewer than three colon-separated parts is not a valid coordinate and yields null.
        var parts = coord.Split(':');
        if (parts.Length < 3) return null;

        var version = parts[2];
        var classifier = parts.Length > 3 ? parts[3] : null;
        var ext = parts.Length > 4 ? parts[4] : "jar";

        // An "@ext" suffix on the classifier overrides the extension, e.g. "natives-windows@zip"
        // gives classifier "natives-windows" and extension "zip"; without a classifier it follows
        // the version, e.g. "1.0@zip".
        if (classifier is not null && classifier.Contains('@'))
        {
            var x = classifier.IndexOf('@');
            ext = classifier[(x + 1)..];
            classifier = classifier[..x];
        }
        else if (classifier is null && version.Contains('@'))
        {
            var x = version.IndexOf('@');
            ext = version[(x + 1)..];
            version = version[..x];
        }

        return new MavenName(parts[0], parts[1], version, classifier, ext);
    }

    /// <summary>对应 .minecraft/libraries 下的相对路径。</summary>
    public string ToPath()
    {
        string fileName = Classifier is null
            ? $"{Artifact}-{Version}.{Extension}"
            : $"{Artifact}-{Version}-{Classifier}.{Extension}";
        // Group dots become directories, e.g. "org.lwjgl:lwjgl:3.3.1" maps to
        // org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1.jar.
        return Path.Combine(Group.Replace('.', Path.DirectorySeparatorChar), Artifact, Version, fileName);
    }
}
