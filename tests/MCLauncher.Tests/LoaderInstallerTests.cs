/*
 * Exercises LoaderInstaller end to end. It lists builds per loader and game version, installs
 * Fabric as a profile that inherits vanilla, installs Forge by running its installer under Java,
 * and checks the failure when the base version is absent. WithVanillaAsync and LinkJava21 prepare
 * a temporary .minecraft and are also used by LaunchArgumentsTests; each caller disposes the
 * TempDir it gets back.
 */
using System.Collections.Concurrent;
using MCLauncher.Core;
using Xunit;

namespace MCLauncher.Tests;

/// <summary>LoaderInstaller through the stand-in (builds in stubs/StandIn/data/loaders, for 1.21.1 only).</summary>
public class LoaderInstallerTests
{
    /// <summary>
    /// Flattens each build to "Name Version Note", trimmed so that a build without a note has no
    /// trailing space.
    /// </summary>
    private static async Task<string[]> Builds(string loader, string mc) =>
        (await LoaderInstaller.FetchBuildsAsync(loader, mc)).Select(b => (b.Name + " " + b.Version + " " + b.Note).Trim()).ToArray();

    /// <summary>A temporary .minecraft with vanilla 1.21.1 installed from the stand-in.</summary>
    internal static async Task<TempDir> WithVanillaAsync()
    {
        var mc = new TempDir();
        var remote = (await VersionManifest.FetchAsync()).Single(v => v.Id == "1.21.1");
        await new VersionInstaller(source: 2).InstallAsync(mc.Path, remote);
        return mc;
    }

    /// <summary>The machine's java, found by JavaFinder as a runtime of the Java 21 that 1.21.1 asks for.</summary>
    internal static void LinkJava21(TempDir mc)
    {
        // A java-runtime-delta folder whose release file says 21.0.4 is read by JavaFinder as Java
        // 21, the same way as the runtime folders in JavaFinderTests.
        var bin = mc.Combine("runtime", "java-runtime-delta", "bin");
        Directory.CreateDirectory(bin);
        var java = Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator).Select(d => Path.Combine(d, "java")).First(File.Exists);
        // java.exe is a symbolic link to the PATH java, so this runtime folder runs the machine's
        // Java.
        File.CreateSymbolicLink(Path.Combine(bin, "java.exe"), java);
        File.WriteAllText(mc.Combine("runtime", "java-runtime-delta", "release"), "JAVA_VERSION=\"21.0.4\"\n");
    }

    [Fact]
    public async Task BuildsForKnownVersionOnly()
    {
        // Builds are listed newest first, and a note, when present, follows the version.
        Assert.Equal(["Fabric 0.16.5 稳定版", "Fabric 0.16.4"], await Builds("Fabric", "1.21.1"));
        Assert.Equal(["Quilt 0.26.4", "Quilt 0.26.3"], await Builds("Quilt", "1.21.1"));
        Assert.Equal(["Forge 52.0.17", "Forge 52.0.16"], await Builds("Forge", "1.21.1"));
        // 21.0.x belongs to 1.21, not 1.21.1
        Assert.Equal(["NeoForge 21.1.77", "NeoForge 21.1.76"], await Builds("NeoForge", "1.21.1"));
        foreach (var loader in new[] { "Fabric", "Quilt", "Forge", "NeoForge" })
            Assert.Empty(await Builds(loader, "24w33a"));
    }

    [Fact]
    public async Task FabricFromMirrorInheritsVanilla()
    {
        using var mc = await WithVanillaAsync();
        // Fabric installs without Java: a version profile is written and its libraries are
        // downloaded.
        var id = await LoaderInstaller.InstallAsync("Fabric", "1.21.1", "0.16.5", mc.Path, _ => { }, default, 4, 0, 1);

        Assert.Equal("fabric-loader-0.16.5-1.21.1", id);
        var version = VersionRepository.Scan(mc.Path).Single(v => v.Id == id);
        // The profile inherits 1.21.1, so BaseVersion and the Java 21 requirement come from
        // vanilla while the main class is Fabric's.
        Assert.Equal(("1.21.1", "net.fabricmc.loader.impl.launch.knot.KnotClient", 21), (version.BaseVersion, version.MainClass, version.RequiredJavaMajor));
        Assert.True(File.Exists(mc.Combine("libraries", "net", "fabricmc", "fabric-loader", "0.16.5", "fabric-loader-0.16.5.jar")));
        Assert.True(File.Exists(mc.Combine("libraries", "net", "fabricmc", "intermediary", "1.21.1", "intermediary-1.21.1.jar")));
    }

    [Fact]
    public async Task ForgeRunsItsInstaller()
    {
        using var mc = await WithVanillaAsync();
        LinkJava21(mc);
        var log = new ConcurrentQueue<string>();

        // log.Enqueue receives the installer's output, which is how the "Installed …" line can be
        // checked.
        var id = await LoaderInstaller.InstallAsync("Forge", "1.21.1", "52.0.17", mc.Path, log.Enqueue, default, 4, 0, 0);

        Assert.Equal("1.21.1-forge-52.0.17", id);
        Assert.Contains("Installed 1.21.1-forge-52.0.17", log);
        Assert.Equal("1.21.1", VersionRepository.Scan(mc.Path).Single(v => v.Id == id).BaseVersion);
        Assert.True(File.Exists(mc.Combine("launcher_profiles.json")));
    }

    [Fact]
    public async Task MissingBaseVersionFails()
    {
        using var mc = new TempDir();
        // Nothing is installed in the temporary folder, so the vanilla check fails and no download
        // starts.
        var ex = await Assert.ThrowsAsync<FileNotFoundException>(() =>
            LoaderInstaller.InstallAsync("NeoForge", "1.21.1", "21.1.77", mc.Path, _ => { }, default, 4, 0, 0));
        Assert.Equal("未找到原版 1.21.1，请先安装该版本再安装 NeoForge。", ex.Message);
    }
}
