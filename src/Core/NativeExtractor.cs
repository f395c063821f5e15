/*
 * Extracts the current OS's native library files from a game version's libraries into one flat
 * directory. For each library from LaunchArguments.SelectLibraries, ClassifierFor picks the
 * natives classifier, ResolveNativeJar turns it into a jar path, and ExtractJar copies the .dll,
 * .so, .dylib and .jnilib entries. Libraries without a classifier for this OS are skipped. Missing
 * jars are collected and reported together after every jar that is present has been extracted, and
 * the method never downloads anything.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace MCLauncher.Core;

/// <summary>从 libraries 中取出 natives 库并解压出可执行库文件。</summary>
public static class NativeExtractor
{
    /// <summary>解压全部 natives 库到 nativesDir，返回解压出的库文件数。</summary>
    public static int Extract(MinecraftVersion version, string minecraftDir, string nativesDir)
    {
        Directory.CreateDirectory(nativesDir);
        var libsDir = Path.Combine(minecraftDir, "libraries");
        var count = 0;
        // 原生库必须已存在——直接解压；缺失则报错，此处不下载。
        var missing = new List<string>();
        foreach (var lib in LaunchArguments.SelectLibraries(version))
        {
            var jar = ResolveNativeJar(lib, libsDir);
            if (jar == null) continue;
            // Missing jars are only recorded here, so the jars that exist are still extracted
            // before the exception is thrown.
            if (!File.Exists(jar)) { missing.Add(jar); continue; }
            count += ExtractJar(jar, nativesDir);
        }
        if (missing.Count > 0)
            throw new FileNotFoundException($"缺少 {missing.Count} 个原生库文件，请先补全下载。首个缺失：{missing[0]}");
        return count;
    }

    /// <summary>定位某个库的原生库 JAR（存在该平台 natives 才返回）。</summary>
    private static string? ResolveNativeJar(JsonObject lib, string libsDir)
    {
        var osName = OperatingSystem.CurrentName;
        var classifier = ClassifierFor(lib, osName);
        if (classifier == null) return null;

        // 1) 用 downloads.classifiers.<c>.path
        var path = lib["downloads"]?["classifiers"]?[classifier]?["path"]?.GetValue<string>();
        if (!string.IsNullOrEmpty(path))
            return Path.Combine(libsDir, path.Replace('/', Path.DirectorySeparatorChar));

        // 2) 用 name 推导：group:artifact:version:classifier
        var name = lib["name"]?.GetValue<string>();
        if (string.IsNullOrEmpty(name)) return null;
        var baseParsed = MavenName.Parse(name);
        if (baseParsed is null) return null;
        // Rebuilds the coordinate with the classifier as its fourth part, replacing any fourth
        // part already there; for example "g:a:1.0" with "natives-linux" maps to the jar path for
        // g:a:1.0:natives-linux.
        var nativesParsed = MavenName.Parse($"{baseParsed.Group}:{baseParsed.Artifact}:{baseParsed.Version}:{classifier}");
        return nativesParsed is null ? null : Path.Combine(libsDir, nativesParsed.ToPath());
    }
    /// <summary>选出当前平台的 natives classifier。
    /// 有 natives 映射时按 OS 取值（缺失返回 null）；否则仅当 name 第四段为 natives-&lt;os&gt; 时返回该段。</summary>
    private static string? ClassifierFor(JsonObject lib, string osName)
    {
        if (lib["natives"] is JsonObject natives)
        {
            var v = natives[osName]?.GetValue<string>();
            if (string.IsNullOrEmpty(v)) return null; // 显式不支持该 OS
            // Example: "natives-windows-${arch}" on a 64-bit OS becomes "natives-windows-64".
            return v.Replace("${arch}", Environment.Is64BitOperatingSystem ? "64" : "32");
        }
        var name = lib["name"]?.GetValue<string>();
        if (!string.IsNullOrEmpty(name))
        {
            var parts = name.Split(':');
            // Without a natives map, only names whose fourth part is exactly natives-<os> qualify;
            // "natives-linux" on Windows returns null, and ordinary libraries with no natives part
            // also return null.
            if (parts.Length >= 4 && parts[3].StartsWith("natives-"))
            {
                var want = "natives-" + osName;
                if (parts[3] != want) return null;
                return parts[3];
            }
        }
        return null;
    }

    /// <summary>把 jar 中的可执行库文件（按文件名平铺）写入 nativesDir，
    /// 跳过目录项、隐藏文件与 META-INF 下的内容。</summary>
    private static int ExtractJar(string jarPath, string nativesDir)
    {
        var n = 0;
        using var zip = ZipFile.OpenRead(jarPath);
        foreach (var entry in zip.Entries)
        {
            // Entries are written by file name alone, so a file of the same name from a later
            // entry or jar overwrites an earlier one.
            if (entry.FullName.EndsWith('/')) continue; // 目录项
            var fileName = Path.GetFileName(entry.FullName);
            if (string.IsNullOrEmpty(fileName) || fileName.StartsWith(".") || entry.FullName.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase))
                continue;
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            // Only these extensions are extracted and counted; the extension check ignores case.
            if (ext is not (".dll" or ".so" or ".dylib" or ".jnilib")) continue;
            var dest = Path.Combine(nativesDir, fileName);
            try
            {
                // The count includes only files actually written; an IOException skips the file
                // without stopping the jar.
                entry.ExtractToFile(dest, overwrite: true);
                n++;
            }
            catch (IOException) { /* 跳过无法写入的文件 */ }
        }
        return n;
    }
}
