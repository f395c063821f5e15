/*
 * Checks that scanning a game folder's versions directory loads each version's JSON and resolves
 * inheritsFrom chains by merging the parent into the child. Versions with unparseable JSON, no
 * JSON, or a missing parent must be left out. Each test builds its layout inside a TempDir that is
 * deleted at the end.
 */
using MCLauncher.Core;
using Xunit;

namespace MCLauncher.Tests;

public class VersionRepositoryTests
{
    /// <summary>
    /// Writes versions/&lt;id&gt;/&lt;id&gt;.json, the layout the scan reads.
    /// </summary>
    private static void Write(TempDir mc, string id, string json)
    {
        Directory.CreateDirectory(mc.Combine("versions", id));
        File.WriteAllText(mc.Combine("versions", id, id + ".json"), json);
    }

    [Fact]
    public void ScanMergesInheritingVersions()
    {
        using var mc = new TempDir();
        Write(mc, "1.20.1", """
            { "id": "1.20.1", "type": "release", "mainClass": "net.minecraft.client.main.Main",
              "assetIndex": { "id": "5" }, "javaVersion": { "majorVersion": 17 },
              "libraries": [ { "name": "p:lib:1" } ],
              "arguments": { "game": [ "--pg" ], "jvm": [ "-Dpj" ] } }
            """);
        Write(mc, "fabric", """
            { "id": "fabric", "inheritsFrom": "1.20.1", "mainClass": "net.fabricmc.Knot",
              "libraries": [ { "name": "c:lib:1" } ], "arguments": { "jvm": [ "-Dcj" ] } }
            """);
        Write(mc, "optifine", """{ "id": "optifine", "inheritsFrom": "fabric", "type": "modified", "libraries": [ { "name": "g:lib:1" } ] }""");
        // "orphan" inherits from an absent version, "broken" is invalid JSON, and "empty" has no
        // file. None of the three may appear in the result.
        Write(mc, "orphan", """{ "id": "orphan", "inheritsFrom": "1.7.10" }""");
        Write(mc, "broken", "{ not json");
        Directory.CreateDirectory(mc.Combine("versions", "empty"));

        // Sorting by id lets the indices below not depend on the scan's order.
        var versions = VersionRepository.Scan(mc.Path).OrderBy(v => v.Id).ToList();

        Assert.Equal(["1.20.1", "fabric", "optifine"], versions.Select(v => v.Id));
        var (vanilla, fabric, optifine) = (versions[0], versions[1], versions[2]);
        // The jar path follows versions/<id>/<id>.jar, and the Java major version comes from
        // javaVersion.majorVersion.
        Assert.Equal(("1.20.1", mc.Combine("versions", "1.20.1", "1.20.1.jar"), 17), (vanilla.BaseVersion, vanilla.JarPath, vanilla.RequiredJavaMajor));

        // Fabric's own mainClass wins, while type, asset index and Java version come from its
        // parent.
        Assert.Equal(("net.fabricmc.Knot", "release", "5", 17), (fabric.MainClass, fabric.Type, fabric.AssetIndex, fabric.RequiredJavaMajor));
        // The child's libraries and JVM arguments come before the parent's. The game arguments,
        // which the child lacks, come from the parent alone.
        Assert.Equal(["c:lib:1", "p:lib:1"], fabric.Json["libraries"]!.AsArray().Select(l => (string)l!["name"]!));
        Assert.Equal(["-Dcj", "-Dpj"], fabric.Json["arguments"]!["jvm"]!.AsArray().Select(a => (string)a!));
        Assert.Equal(["--pg"], fabric.Json["arguments"]!["game"]!.AsArray().Select(a => (string)a!));

        // two levels: the root parent gives the jar and BaseVersion, the child's own type wins
        Assert.Equal(("1.20.1", mc.Combine("versions", "1.20.1", "1.20.1.jar"), "modified", "net.fabricmc.Knot"),
            (optifine.BaseVersion, optifine.JarPath, optifine.Type, optifine.MainClass));
        // Across three levels, libraries run from grandchild to child to root.
        Assert.Equal(["g:lib:1", "c:lib:1", "p:lib:1"], optifine.Json["libraries"]!.AsArray().Select(l => (string)l!["name"]!));
    }

    [Fact]
    public void ScanWithoutVersionsFolderIsEmpty()
    {
        using var mc = new TempDir();
        // A folder with no versions subfolder must yield an empty result rather than an error.
        Assert.Empty(VersionRepository.Scan(mc.Path));
    }
}
