/*
 * Collects candidate Java home directories from JAVA_HOME, PATH, the game runtime folders and
 * vendor folders under Program Files, probes each for an executable plus a release file, and
 * returns distinct results with the newest major version first. Callers rely on that order: the
 * loader installer takes the last match to get the lowest suitable version.
 */
namespace MCLauncher.Core;

/// <summary>一个已安装的 Java（Path 为 javaw.exe / java.exe）。</summary>
public record JavaInfo(string Path, int MajorVersion)
{
    public override string ToString() => $"Java {MajorVersion}  {Path}";
}

/// <summary>在 Windows 上常见的位置查找 Java。</summary>
public static class JavaFinder
{
    private static readonly string[] Vendors = ["Java", "Eclipse Adoptium", "Microsoft", "Zulu", "BellSoft"];

    /// <summary>JAVA_HOME、PATH、Program Files 下各发行版、官方启动器的 runtime；去重后按主版本从新到旧排序。</summary>
    public static List<JavaInfo> FindAll(string minecraftDir)
    {
        var homes = new List<string>();
        var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrWhiteSpace(javaHome)) homes.Add(javaHome);
        // PATH 里的是 bin 目录，Java 主目录是它的上一级
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            homes.Add(System.IO.Path.GetDirectoryName(dir.TrimEnd('\\', '/')) ?? dir);

        var roots = new List<string>
        {
            System.IO.Path.Combine(minecraftDir, "runtime"),
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft", "runtime"),
        };
        foreach (var programFiles in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            if (!string.IsNullOrEmpty(programFiles))
                roots.AddRange(Vendors.Select(v => System.IO.Path.Combine(programFiles, v)));
        // Every directory named bin within four levels of recursion below a root counts, and its
        // parent becomes a candidate home; inaccessible folders are skipped instead of throwing.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 4 };
        foreach (var root in roots.Where(Directory.Exists))
            homes.AddRange(Directory.EnumerateDirectories(root, "bin", options).Select(bin => System.IO.Path.GetDirectoryName(bin)!));

        // Distinct uses record equality, so the same install reached through JAVA_HOME and PATH
        // becomes one entry when GetFullPath yields identical text; the sort is stable, so equal
        // versions keep discovery order.
        return homes.Select(Probe).OfType<JavaInfo>().Distinct()
            .OrderByDescending(j => j.MajorVersion).ToList();
    }

    /// <summary>Java 主目录 → JavaInfo（优先 javaw.exe）；没有可执行文件或读不出版本时为 null。</summary>
    private static JavaInfo? Probe(string home)
    {
        try
        {
            var bin = System.IO.Path.Combine(home, "bin");
            var exe = new[] { "javaw.exe", "java.exe" }.Select(n => System.IO.Path.Combine(bin, n)).FirstOrDefault(File.Exists);
            var release = System.IO.Path.Combine(home, "release");
            if (exe == null || !File.Exists(release)) return null;
            // For JAVA_VERSION="17.0.9" the prefix and quotes are stripped to 17.0.9; a missing
            // line gives an empty string, which ParseMajor turns into 0 and Probe into null.
            var line = File.ReadLines(release).FirstOrDefault(l => l.StartsWith("JAVA_VERSION="));
            var major = ParseMajor(line?["JAVA_VERSION=".Length..].Trim('"') ?? "");
            return major > 0 ? new JavaInfo(System.IO.Path.GetFullPath(exe), major) : null;
        }
        catch { return null; }
    }

    /// <summary>"1.8.0_392" → 8，"17.0.9" → 17。</summary>
    private static int ParseMajor(string version)
    {
        var parts = version.Split('.', '_', '-', '+');
        // A version like 21-ea splits into 21 and ea, giving 21; only a leading 1 switches to the
        // second part.
        if (!int.TryParse(parts[0], out var major)) return 0;
        return major == 1 && parts.Length > 1 && int.TryParse(parts[1], out var minor) ? minor : major;
    }
}
