/*
 * Builds fake runtime folders under a temporary .minecraft and checks what JavaFinder.FindAll
 * returns. The major version is read from each folder's release file, "1.8.0_392" giving 8 and
 * "17.0.9" giving 17. The list is ordered newest first, a folder without a release file is left
 * out, and a Java that is also reached through JAVA_HOME is listed once.
 */
using MCLauncher.Core;
using Xunit;

namespace MCLauncher.Tests;

public class JavaFinderTests
{
    /// <summary>
    /// Creates an empty executable under runtime/name/bin and, when version is given, a release
    /// file with a JAVA_VERSION line; returns the executable's path.
    /// </summary>
    private static string Runtime(TempDir mc, string name, string exe, string? version)
    {
        var bin = mc.Combine("runtime", name, "bin");
        Directory.CreateDirectory(bin);
        File.WriteAllBytes(Path.Combine(bin, exe), []);
        if (version != null) File.WriteAllText(mc.Combine("runtime", name, "release"), $"IMPLEMENTOR=\"x\"\nJAVA_VERSION=\"{version}\"\n");
        return Path.Combine(bin, exe);
    }

    [Fact]
    public void FindAllReadsRuntimesNewestFirst()
    {
        using var mc = new TempDir();
        var java8 = Runtime(mc, "jre-legacy", "java.exe", "1.8.0_392");
        var java17 = Runtime(mc, "java-runtime-gamma", "javaw.exe", "17.0.9");
        // java.exe is added next to javaw.exe, yet the expected entry is still javaw.exe, so
        // javaw.exe is the one picked.
        File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(java17)!, "java.exe"), []);
        Runtime(mc, "no-release", "javaw.exe", null);
        // JAVA_HOME is process-wide, so it is restored in finally.
        var oldHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        Environment.SetEnvironmentVariable("JAVA_HOME", mc.Combine("runtime", "java-runtime-gamma"));
        try
        {
            var found = JavaFinder.FindAll(mc.Path).Where(j => j.Path.StartsWith(mc.Path)).ToList();
            // JAVA_HOME and the runtime folder name the same Java: listed once
            Assert.Equal([new JavaInfo(java17, 17), new JavaInfo(java8, 8)], found);
        }
        finally { Environment.SetEnvironmentVariable("JAVA_HOME", oldHome); }
    }
}
