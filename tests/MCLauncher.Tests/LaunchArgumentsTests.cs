/*
 * Checks LaunchArguments piece by piece: JVM heap and collector flags, how extra and version-JSON
 * JVM arguments merge, the classpath built from library entries, and game arguments for offline,
 * legacy and signed-in cases. It also covers the Rules, MavenName and DetectLoader helpers. Most
 * tests build a MinecraftVersion straight from inline JSON through Version, so they need no files.
 * The classpath test creates empty jars because only jars that exist are kept, and the Forge test
 * installs a real loader.
 */
using System.Text.Json.Nodes;
using MCLauncher.Core;
using Xunit;

namespace MCLauncher.Tests;

/// <summary>LaunchArguments and the rules it rests on (Rules, MavenName, VersionProfile.DetectLoader). The platform is always "windows".</summary>
public class LaunchArgumentsTests
{
    /// <summary>
    /// Id and BaseVersion are fixed to 1.20.1, which is what ${version_name} resolves to in the
    /// expectations below.
    /// </summary>
    private static MinecraftVersion Version(string json, string versionDir = "") =>
        new() { Id = "1.20.1", BaseVersion = "1.20.1", VersionDir = versionDir, Json = JsonNode.Parse(json)!.AsObject() };

    /// <summary>
    /// Each row gives mode, max MB, min MB, the expected first argument and one argument that must
    /// appear. In modes 0 and 2 the list starts with -Xmx and the G1 region size grows with the
    /// heap: 8M at 4096, 16M at 8192, 32M at 16384. The 4095-MB row in mode 0 and the mode-1 row
    /// start with -Xmn instead; note that the 4095 row expects -Xmn128m even though min is 64.
    /// </summary>
    [Theory]
    [InlineData(0, 4096, 512, "-Xmx4096m", "-XX:G1HeapRegionSize=8M")]
    [InlineData(2, 8192, 512, "-Xmx8192m", "-XX:G1HeapRegionSize=16M")]
    [InlineData(0, 16384, 512, "-Xmx16384m", "-XX:G1HeapRegionSize=32M")]
    [InlineData(0, 4095, 64, "-Xmn128m", "-Xmx4095m")]
    [InlineData(1, 16384, 512, "-Xmn512m", "-Xmx16384m")]
    public void HeapAndCollectorFollowMemoryMode(int mode, int max, int min, string first, string expected)
    {
        var args = LaunchArguments.BuildJvmArgs(Version("{}"), new LaunchOptions { MemoryMode = mode, MaxMemoryMb = max, MinMemoryMb = min }, "game", "natives");
        Assert.Equal(first, args[0]);
        Assert.Contains(expected, args);
        // G1 is on exactly when the list starts with -Xmx.
        Assert.Equal(first.StartsWith("-Xmx"), args.Contains("-XX:+UseG1GC"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void JvmArgsTakeExtrasThenTheVersionJson(bool disableAgent)
    {
        // The windows-only value array is flattened in and the osx-only entry is dropped.
        // ${natives_directory}, ${launcher_name} and ${version_name} are filled, while ${unknown}
        // has no value and stays as written.
        var version = Version("""
            { "mainClass": "net.minecraft.client.main.Main", "arguments": { "jvm": [
                { "rules": [ { "action": "allow", "os": { "name": "windows" } } ], "value": [ "-Dwin=1", "-Dwin=2" ] },
                { "rules": [ { "action": "allow", "os": { "name": "osx" } } ], "value": "-XstartOnFirstThread" },
                "-Djava.library.path=${natives_directory}", "-cp", "${classpath}",
                "-javaagent:agent.jar", "-Dbrand=${launcher_name}-${version_name}", "-Dkeep=${unknown}" ] } }
            """);
        // Extras are split on whitespace with quotes grouping, so "-Db=x y" becomes one argument
        // without its quotes, and runs of spaces yield no empty entries.
        var opt = new LaunchOptions { DisableUnsafeAgent = disableAgent, ExtraJvmArgs = " -Da=1   \"-Db=x y\" -Dc" };

        var args = LaunchArguments.BuildJvmArgs(version, opt, "game", "natives");

        // DisableUnsafeAgent removes the -javaagent entry.
        string[] agent = disableAgent ? [] : ["-javaagent:agent.jar"];
        // From -Da=1 onward the order is the extras, then the remaining JSON entries in order,
        // then the main class last. -Djava.library.path and -cp sit before the extras, so this
        // slice has neither of them.
        Assert.Equal(["-Da=1", "-Db=x y", "-Dc", "-Dwin=1", "-Dwin=2", .. agent, "-Dbrand=零号启动器-1.20.1", "-Dkeep=${unknown}", "net.minecraft.client.main.Main"],
            args.SkipWhile(a => a != "-Da=1"));
        Assert.Equal(["-Djava.library.path=natives"], args.Where(a => a.StartsWith("-Djava.library.path")));
        Assert.Single(args, "-cp");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ClassPathHoldsThePlatformsPresentJars(bool disableWrapper)
    {
        using var mc = new TempDir();
        // Creates an empty file under the temporary folder, making its parent folders; the
        // classpath only takes jars that exist on disk.
        string Touch(params string[] parts)
        {
            var p = mc.Combine(parts);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllBytes(p, []);
            return p;
        }
        var byPath = Touch("libraries", "a", "art", "1", "art-1.jar");
        var byName = Touch("libraries", "org", "named", "lib", "2", "lib-2.jar");
        var wrapper = Touch("libraries", "net", "w", "launchwrapper", "1", "launchwrapper-1.jar");
        var universal = Touch("libraries", "net", "w", "launchwrapper", "1", "launchuniversal-1.jar");
        Touch("libraries", "org", "lwjgl", "lwjgl", "3", "lwjgl-3-natives-windows.jar");
        Touch("libraries", "x", "natmap", "1", "natmap-1.jar");
        Touch("libraries", "x", "osx", "1", "osx-1.jar");
        Touch("libraries", "x", "linux", "1", "linux-1.jar");
        var jar = Touch("versions", "1.20.1", "1.20.1.jar");
        // art resolves through downloads.artifact.path and lib through its Maven name. The
        // natives-windows classifier entry, both entries with a natives map, and the osx-ruled
        // entry are excluded even though their jars exist. absent has no file and unparseable has
        // no valid coordinate.
        var version = Version("""
            { "libraries": [
                { "name": "a:art:1", "downloads": { "artifact": { "path": "a/art/1/art-1.jar" } } },
                { "name": "org.named:lib:2" },
                { "name": "net.w:launchwrapper:1" },
                { "name": "org.lwjgl:lwjgl:3:natives-windows" },
                { "name": "x:natmap:1", "natives": { "windows": "natives-windows" } },
                { "name": "x:osx:1", "rules": [ { "action": "allow", "os": { "name": "osx" } } ] },
                { "name": "x:linux:1", "natives": { "linux": "natives-linux" }, "downloads": { "artifact": { "path": "x/linux/1/linux-1.jar" } } },
                { "name": "x:absent:1" },
                { "name": "unparseable" } ] }
            """, mc.Combine("versions", "1.20.1"));

        // Entries are joined with ';' and the client jar comes last; disableWrapper swaps
        // launchwrapper-1.jar for launchuniversal-1.jar from the same folder.
        Assert.Equal(string.Join(';', byPath, byName, disableWrapper ? universal : wrapper, jar),
            LaunchArguments.BuildClassPath(version, mc.Path, disableWrapper));
    }

    [Fact]
    public void OfflineGameArgsUseDefaultsExtrasAndServer()
    {
        // AutoServer is trimmed and passed as --quickPlayMultiplayer; ExtraGameArgs gets the same
        // quote splitting and ${} substitution as the JVM extras.
        var opt = new LaunchOptions { MinecraftDir = "mc", PlayerName = "Notch", ExtraGameArgs = "--demo \"--title=${version_name} x\"", AutoServer = "  play.example.org:25565 " };

        // The offline defaults are token 0, user type legacy, version type release and an 854×480
        // window. --assetsDir is the assets folder under MinecraftDir, and --assetIndex comes from
        // assetIndex.id.
        var args = LaunchArguments.BuildGameArgs(Version("""{ "assetIndex": { "id": "5" } }"""), opt, "game");

        // b50ad385-…: java.util.UUID.nameUUIDFromBytes("OfflinePlayer:Notch")
        Assert.Equal(["--username", "Notch", "--version", "1.20.1", "--gameDir", "game", "--assetsDir", Path.Combine("mc", "assets"),
            "--assetIndex", "5", "--uuid", "b50ad385-829d-3141-a216-7e7d7539ba7f", "--accessToken", "0", "--userType", "legacy",
            "--userProperties", "{}", "--versionType", "release", "--width", "854", "--height", "480",
            "--demo", "--title=1.20.1 x", "--quickPlayMultiplayer", "play.example.org:25565"], args);
    }

    [Fact]
    public async Task ForgeFromTheStandInGetsItsGameArgsAndModulePath()
    {
        // The Forge installer runs under Java, so the test needs both the vanilla install and a
        // linked Java 21.
        using var mc = await LoaderInstallerTests.WithVanillaAsync();
        LoaderInstallerTests.LinkJava21(mc);
        var id = await LoaderInstaller.InstallAsync("Forge", "1.21.1", "52.0.16", mc.Path, _ => { }, default, 4, 0, 0);
        var version = VersionRepository.Scan(mc.Path).Single(v => v.Id == id);
        var opt = new LaunchOptions { MinecraftDir = mc.Path, PlayerName = "Steve" };

        var game = LaunchArguments.BuildGameArgs(version, opt, "game");
        var jvm = LaunchArguments.BuildJvmArgs(version, opt, "game", "natives");

        Assert.Equal("forgeclient", game[game.IndexOf("--launchTarget") + 1]);
        Assert.Equal("52.0.16", game[game.IndexOf("--fml.forgeVersion") + 1]);
        // Vanilla and loader arguments are merged without repeating a flag.
        foreach (var key in new[] { "--launchTarget", "--fml.forgeVersion", "--username", "--width" })
            Assert.Single(game, key);
        Assert.DoesNotContain("--demo", game);
        var lib = Path.Combine(mc.Path, "libraries");
        // The -p module path is joined with ';' and keeps the '/' separators after the libraries
        // folder prefix.
        Assert.Equal($"{lib}/cpw/mods/bootstraplauncher/2.0.2/bootstraplauncher-2.0.2.jar;{lib}/cpw/mods/securejarhandler/3.0.8/securejarhandler-3.0.8.jar",
            jvm[jvm.IndexOf("-p") + 1]);
    }

    [Fact]
    public void LegacyMinecraftArgumentsKeepTheirTweakClass()
    {
        // Legacy versions carry one minecraftArguments string instead of an arguments object.
        var args = LaunchArguments.BuildGameArgs(Version("""
            { "minecraftArguments": "--username ${auth_player_name} --version ${version_name} --tweakClass net.minecraftforge.fml.common.launcher.FMLTweaker --versionType Forge" }
            """), new LaunchOptions { PlayerName = "Notch" }, "game");

        Assert.Equal("net.minecraftforge.fml.common.launcher.FMLTweaker", args[args.IndexOf("--tweakClass") + 1]);
        // --username appears once, and the value after the first --versionType is release rather
        // than the string's Forge.
        Assert.Single(args, "--username");
        Assert.Equal("release", args[args.IndexOf("--versionType") + 1]);
    }

    [Fact]
    public void SignedInValuesReplaceTheDefaults()
    {
        // Values that are set replace the offline defaults; ${auth_xuid} has nothing to fill it
        // and stays as written.
        var opt = new LaunchOptions { Uuid = "u1", AccessToken = "t1", UserType = "msa", GameWidth = "1280", GameHeight = "720" };
        Assert.Equal("u1 t1 msa 1280x720 ${auth_xuid}",
            LaunchArguments.Substitute("${auth_uuid} ${auth_access_token} ${user_type} ${resolution_width}x${resolution_height} ${auth_xuid}", Version("{}"), opt, "game", "natives"));
    }

    /// <summary>
    /// Null rules allow. Otherwise each matching rule sets the answer and the last match wins. An
    /// osx-only allow leaves the result disallowed, and an allow-all followed by a windows disallow
    /// ends disallowed. An os block whose arch also matches allows, and a version pattern that is
    /// not a valid regex does not match.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData("[{'action':'allow','os':{'name':'osx'}}]", false)]
    [InlineData("[{'action':'allow'},{'action':'disallow','os':{'name':'windows'}}]", false)]
    [InlineData("[{'action':'allow','os':{'name':'windows','arch':'x64'}}]", true)]
    [InlineData("[{'action':'allow','os':{'version':'('}}]", false)]
    public void RulesLastMatchingRuleDecides(string? rules, bool allowed) =>
        Assert.Equal(allowed, Rules.Allow(rules == null ? null : JsonNode.Parse(rules.Replace('\'', '"'))!.AsArray()));

    [Fact]
    public void RulesVersionIsMatchedAgainstTheVersionNumber() =>
        // as Mojang's "^10\\." for Windows 10 is meant: Java's os.version ("10.0"), not "Microsoft Windows NT 10.0…"
        Assert.True(Rules.Allow(JsonNode.Parse("[{\"action\":\"allow\",\"os\":{\"version\":\"^" + Environment.OSVersion.Version.Major + "\\\\.\"}}]")!.AsArray()));

    [Fact]
    public void RulesX86MatchesOnlyA32BitSystem() =>
        Assert.Equal(!Environment.Is64BitOperatingSystem, Rules.Allow(JsonNode.Parse("""[{"action":"allow","os":{"arch":"x86"}}]""")!.AsArray()));

    /// <summary>
    /// The group's dots become folders, followed by artifact and version, and the file is
    /// artifact-version[-classifier].ext. A suffix after @ sets the extension, which is jar
    /// otherwise, and a coordinate with fewer than three parts parses to null.
    /// </summary>
    [Theory]
    [InlineData("org.lwjgl:lwjgl:3.3.1", "org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1.jar")]
    [InlineData("org.lwjgl:lwjgl:3.3.1:natives-windows", "org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1-natives-windows.jar")]
    [InlineData("net.x:y:1:natives-windows@zip", "net/x/y/1/y-1-natives-windows.zip")]
    [InlineData("net.x:y:1@zip", "net/x/y/1/y-1.zip")]
    [InlineData("net.x:y", null)]
    public void MavenNameMapsToLibraryPath(string coord, string? path) =>
        Assert.Equal(path?.Replace('/', Path.DirectorySeparatorChar), MavenName.Parse(coord)?.ToPath());

    /// <summary>
    /// Fabric and Quilt differ by main class. BootstrapLauncher is shared, so NeoForge and Forge
    /// are told apart by the id. launchwrapper with OptiFine in the id gives OptiFine, and the
    /// plain client main class gives the vanilla label.
    /// </summary>
    [Theory]
    [InlineData("net.fabricmc.loader.impl.launch.knot.KnotClient", "1.20.1", "Fabric")]
    [InlineData("org.quiltmc.loader.impl.launch.knot.KnotClient", "quilt-loader-0.21-1.20.1", "Quilt")]
    [InlineData("cpw.mods.bootstraplauncher.BootstrapLauncher", "NeoForge-20.4.80", "NeoForge")]
    [InlineData("cpw.mods.bootstraplauncher.BootstrapLauncher", "1.20.1-forge-47.2.0", "Forge")]
    [InlineData("net.minecraft.launchwrapper.Launch", "1.12.2-OptiFine_HD_U_G5", "OptiFine")]
    [InlineData("net.minecraft.client.main.Main", "1.20.1", "原版")]
    public void DetectLoaderFromMainClassOrId(string mainClass, string id, string loader) =>
        Assert.Equal(loader, VersionProfile.DetectLoader(new JsonObject { ["mainClass"] = mainClass, ["id"] = id }));
}
