/*
 * Checks NativeExtractor.Extract on a library list that mixes a windows natives classifier, a
 * linux one, an old-style natives map using ${arch}, and a plain library. Jar writes zip files
 * with one-byte entries under libraries. The tests then check the flattened output folder, the
 * count Extract returns and the error raised when jars are missing.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using MCLauncher.Core;
using Xunit;

namespace MCLauncher.Tests;

public class NativeExtractorTests
{
    /// <summary>
    /// ${arch} becomes 64 or 32 depending on system bitness, which picks jinput/w64.jar or
    /// jinput/w32.jar from the classifiers.
    /// </summary>
    private const string Libraries = """
        { "name": "org.lwjgl:lwjgl:3.3.1:natives-windows" },
        { "name": "org.lwjgl:lwjgl:3.3.1:natives-linux" },
        { "name": "net.java.jinput:jinput-platform:2.0.5", "natives": { "windows": "natives-windows-${arch}" },
          "downloads": { "classifiers": { "natives-windows-64": { "path": "jinput/w64.jar" }, "natives-windows-32": { "path": "jinput/w32.jar" } } } },
        { "name": "com.mojang:brigadier:1.0.18" }
        """;

    private static MinecraftVersion Version(string libraries) =>
        new() { Id = "1.12.2", Json = JsonNode.Parse($$"""{ "libraries": [ {{libraries}} ] }""")!.AsObject() };

    private static void Jar(TempDir mc, string rel, params string[] entries)
    {
        // rel is written with '/' and split into parts, so the path is built with the platform
        // separator.
        var path = mc.Combine(["libraries", .. rel.Split('/')]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var e in entries) using (var s = zip.CreateEntry(e).Open()) s.WriteByte(1);
    }

    [Fact]
    public void ExtractFlattensThisPlatformsLibraries()
    {
        using var mc = new TempDir();
        // Of these entries only lwjgl.dll and glfw.dll are extracted, flattened out of their
        // folders. The META-INF dll, the dot-named dll, the class file and the directory entry are
        // all skipped.
        Jar(mc, "org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1-natives-windows.jar",
            "windows/x64/org/lwjgl/lwjgl.dll", "glfw.dll", "META-INF/x.dll", ".hidden.dll", "org/lwjgl/Lib.class", "dir/");
        Jar(mc, Environment.Is64BitOperatingSystem ? "jinput/w64.jar" : "jinput/w32.jar", "jinput-raw.dll");
        var natives = mc.Combine("natives");

        // The count is the number of files written: the two from lwjgl plus jinput-raw.dll.
        Assert.Equal(3, NativeExtractor.Extract(Version(Libraries), mc.Path, natives));
        Assert.Equal(["glfw.dll", "jinput-raw.dll", "lwjgl.dll"], Directory.GetFiles(natives).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void MissingNativesJarsAreReportedTogether()
    {
        using var mc = new TempDir();
        Jar(mc, "jinput/w64.jar", "jinput-raw.dll");
        // Both jinput jars exist, so that entry extracts, while the lwjgl natives jar and the
        // added glfw jar are missing.
        Jar(mc, "jinput/w32.jar", "jinput-raw.dll");

        var ex = Assert.Throws<FileNotFoundException>(() => NativeExtractor.Extract(
            Version(Libraries + """, { "name": "org.lwjgl:glfw:3.3.1", "natives": { "windows": "natives-windows" } }"""), mc.Path, mc.Combine("natives")));

        // The missing jars are counted together and the message names the first one in list order;
        // the natives that are available are still extracted.
        Assert.Equal("缺少 2 个原生库文件，请先补全下载。首个缺失：" + mc.Combine("libraries", "org", "lwjgl", "lwjgl", "3.3.1", "lwjgl-3.3.1-natives-windows.jar"), ex.Message);
        Assert.True(File.Exists(mc.Combine("natives", "jinput-raw.dll")));
    }
}
