/*
 * Builds the Java command line for launching a Minecraft version: JVM options, classpath, main
 * class, then game arguments. Both builders read the version JSON through CollectArguments, which
 * filters entries with Rules.Allow, and expand `${...}` placeholders through Substitute.
 * BuildClassPath uses SelectLibraries and the same OS key to keep only libraries that are present
 * on disk. The JVM list ends with the main class, so the caller must append the game arguments
 * after it.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace MCLauncher.Core;

/// <summary>构造 JVM 参数、游戏参数与 classpath。</summary>
public static class LaunchArguments
{
    public static List<string> BuildJvmArgs(MinecraftVersion version, LaunchOptions opt, string gameDir, string nativesDir)
    {
        var args = new List<string>();

        // With G1 only -Xmx is set; the other branch also sets the young generation size (-Xmn),
        // never below 128 MB, so MinMemoryMb 64 gives -Xmn128m.
        if (UseG1Gc(opt))
        {
            args.Add($"-Xmx{opt.MaxMemoryMb}m");
            args.AddRange(G1GcArguments(opt.MaxMemoryMb));
        }
        else
        {
            args.Add($"-Xmn{Math.Max(128, opt.MinMemoryMb)}m");
            args.Add($"-Xmx{opt.MaxMemoryMb}m");
        }

        // The classpath sits right after -cp as its own element. The version JSON's own -cp and
        // library-path entries are dropped below so they cannot duplicate these.
        args.AddRange(new[]
        {
            "-Dfile.encoding=UTF-8",
            "-Dstdout.encoding=UTF-8",
            "-Dstderr.encoding=UTF-8",
            $"-Djava.library.path={nativesDir}",
            "-Dminecraft.launcher.brand=零号启动器",
            "-Dminecraft.launcher.version=0.1.0",
            "-cp",
            BuildClassPath(version, opt.MinecraftDir, opt.DisableWrapper),
        });

        // 额外自定义 JVM 参数（按空格/引号分割后追加）
        if (!string.IsNullOrWhiteSpace(opt.ExtraJvmArgs))
            args.AddRange(SplitArgs(opt.ExtraJvmArgs));

        // 版本 JSON 中的 jvm 参数
        foreach (var raw in CollectArguments(version.Json, "jvm", opt))
        {
            // A JSON pair "-cp", "${classpath}" reaches here as "-cp" alone, because
            // CollectArguments already removed the placeholder entry; this check drops the
            // leftover flag.
            var a = Substitute(raw, version, opt, gameDir, nativesDir);
            if (a.StartsWith("-cp") || a.StartsWith("-classpath") || a.StartsWith("-Djava.library.path="))
                continue;
            // 当用户禁用了 UnsafeAgent 时跳过 javaagent 参数
            if (opt.DisableUnsafeAgent &&
                a.StartsWith("-javaagent", StringComparison.OrdinalIgnoreCase))
                continue;
            args.Add(a);
        }

        // The main class must come after every JVM option; anything after it is passed to the
        // game.
        args.Add(version.MainClass);
        return args;
    }

    /// <summary>
    /// MemoryMode 1 forces the plain heap flags, 2 forces G1, and any other value picks G1 once the
    /// maximum heap is at least 4096 MB.
    /// </summary>
    private static bool UseG1Gc(LaunchOptions opt) => opt.MemoryMode switch
    {
        1 => false,
        2 => true,
        _ => opt.MaxMemoryMb >= 4096,
    };

    private static IEnumerable<string> G1GcArguments(int maxMb)
    {
        // Larger heaps get larger G1 regions: 16384 MB or more gives 32M, 8192 MB or more gives
        // 16M, anything smaller gives 8M (12288 MB gives 16M).
        string region = maxMb >= 16384 ? "32M" : maxMb >= 8192 ? "16M" : "8M";
        return new[]
        {
            "-XX:+UseG1GC",
            "-XX:+ParallelRefProcEnabled",
            "-XX:MaxGCPauseMillis=200",
            "-XX:+UnlockExperimentalVMOptions",
            "-XX:+DisableExplicitGC",
            "-XX:+AlwaysPreTouch",
            "-XX:G1NewSizePercent=20",
            "-XX:G1MaxNewSizePercent=40",
            $"-XX:G1HeapRegionSize={region}",
            "-XX:G1ReservePercent=20",
            "-XX:G1HeapWastePercent=5",
            "-XX:G1MixedGCCountTarget=4",
            "-XX:InitiatingHeapOccupancyPercent=15",
            "-XX:G1MixedGCLiveThresholdPercent=90",
            "-XX:G1RSetUpdatingPauseTimePercent=5",
            "-XX:SurvivorRatio=32",
            "-XX:+PerfDisableSharedMem",
            "-XX:MaxTenuringThreshold=1",
            "-Dusing.aikars.flags=https://mcflags.emc.gs",
            "-Daikars.new.flags=true",
        };
    }

    /// <summary>
    /// Width and height are appended unless the version's own game arguments already gave them.
    /// </summary>
    public static List<string> BuildGameArgs(MinecraftVersion version, LaunchOptions opt, string gameDir)
    {
        // These key/value pairs come first, and their keys also act as the set of keys to skip in
        // the version's arguments below.
        var args = new List<string>
        {
            "--username", opt.PlayerName,
            "--version", version.Id,
            "--gameDir", gameDir,
            "--assetsDir", Path.Combine(opt.MinecraftDir, "assets"),
            "--assetIndex", version.AssetIndex,
            "--uuid", opt.Uuid ?? OfflineUuid(opt.PlayerName),
            "--accessToken", string.IsNullOrEmpty(opt.AccessToken) ? "0" : opt.AccessToken,
            "--userType", string.IsNullOrEmpty(opt.UserType) ? "legacy" : opt.UserType,
            "--userProperties", "{}",
            "--versionType", "release",
        };

        // 版本 JSON 中的游戏参数（旧版本为 minecraftArguments）；上面已有的 --key 连同其值跳过
        var versionArgs = version.Json["arguments"]?["game"] is JsonArray
            ? CollectArguments(version.Json, "game", opt)
            : (version.Json["minecraftArguments"]?.GetValue<string>() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Skipping a fixed key also skips its value, unless the next token is another key. For
        // example, ["--username","${auth_player_name}","--tweakClass","X"] adds only
        // "--tweakClass" and "X".
        var fixedKeys = args.Where(a => a.StartsWith("--")).ToHashSet();
        for (int i = 0; i < versionArgs.Count; i++)
        {
            if (!fixedKeys.Contains(versionArgs[i]))
                args.Add(Substitute(versionArgs[i], version, opt, gameDir, gameDir));
            else if (i + 1 < versionArgs.Count && !versionArgs[i + 1].StartsWith("--"))
                i++;
        }

        // 窗口分辨率
        string width = string.IsNullOrWhiteSpace(opt.GameWidth) ? "854" : opt.GameWidth;
        string height = string.IsNullOrWhiteSpace(opt.GameHeight) ? "480" : opt.GameHeight;
        // The check looks at the whole list, so a --width that came from the version arguments
        // stops the default from being added.
        if (!args.Contains("--width"))  { args.Add("--width");  args.Add(width); }
        if (!args.Contains("--height")) { args.Add("--height"); args.Add(height); }

        // 额外自定义游戏参数（如 --demo、--fullscreen 等）
        if (!string.IsNullOrWhiteSpace(opt.ExtraGameArgs))
        {
            // Quoted segments stay as one argument, and placeholders are expanded just as they are
            // for the version's arguments.
            foreach (var arg in SplitArgs(opt.ExtraGameArgs))
                args.Add(Substitute(arg, version, opt, gameDir, gameDir));
        }

        // 自动进服（--quickPlayMultiplayer）
        if (!string.IsNullOrWhiteSpace(opt.AutoServer))
        {
            args.Add("--quickPlayMultiplayer");
            args.Add(opt.AutoServer.Trim());
        }

        return args;
    }

    /// <summary>拼接启动 classpath（仅本机存在的库 + 自身 jar）。</summary>
    public static string BuildClassPath(MinecraftVersion version, string minecraftDir, bool disableWrapper = false)
    {
        // Each library resolves its file from downloads.artifact.path first, falling back to its
        // Maven coordinate. Any file that is missing is left out without an error.
        var librariesDir = Path.Combine(minecraftDir, "libraries");
        var cp = new List<string>();

        foreach (var lib in SelectLibraries(version))
        {
            if (IsNativeOnly(lib)) continue;

            string? path = lib["downloads"]?["artifact"]?["path"]?.GetValue<string>();
            string? full = null;
            if (!string.IsNullOrEmpty(path))
            {
                full = Path.Combine(librariesDir, path.Replace('/', Path.DirectorySeparatorChar));
            }
            else if (lib["name"] is { } nameNode)
            {
                var maven = MavenName.Parse(nameNode.GetValue<string>());
                if (maven != null) full = Path.Combine(librariesDir, maven.ToPath());
            }

            // If no alternative is found, full becomes null and the library is dropped from the
            // classpath entirely.
            if (full != null && disableWrapper &&
                Path.GetFileName(full).Contains("wrapper", StringComparison.OrdinalIgnoreCase))
            {
                full = ResolveWrapperAlternative(full);
            }

            if (full != null && File.Exists(full))
                cp.Add(full);
        }

        // The version jar always comes last. Entries are joined with ';', which matches the
        // "${classpath_separator}" value in Substitute.
        if (File.Exists(version.JarPath)) cp.Add(version.JarPath);

        return string.Join(';', cp);
    }

    /// <summary>
    /// 当禁用 wrapper 时，尝试定位 wrapper 的替代 jar。
    /// 启发式：把文件名中的 "wrapper" 替换为 "universal"；若不存在则尝试去掉 "-wrapper" 后缀。
    /// 找不到返回 null。
    /// </summary>
    private static string? ResolveWrapperAlternative(string wrapperPath)
    {
        var dir = Path.GetDirectoryName(wrapperPath);
        if (string.IsNullOrEmpty(dir)) return null;

        var nameNoExt = Path.GetFileNameWithoutExtension(wrapperPath);
        // The candidates are tried in order. For "foo-wrapper-1.0", "foo-universal-1.0.jar" is
        // tried first, then "foo-1.0.jar".
        var candidates = new[]
        {
            nameNoExt.Replace("wrapper", "universal"),
            nameNoExt.Replace("-wrapper", ""),
        };
        foreach (var baseName in candidates)
        {
            var alt = Path.Combine(dir, baseName + ".jar");
            if (File.Exists(alt)) return alt;
        }
        return null;
    }

    private static bool IsNativeOnly(JsonObject lib)
    {
        var name = lib["name"]?.GetValue<string>();
        if (string.IsNullOrEmpty(name)) return false;
        var parts = name.Split(':');
        // A fourth coordinate part starting with "natives-" marks a classifier-only native jar,
        // and so does a natives map that has no plain artifact to put on the classpath.
        if (parts.Length >= 4 && parts[3].StartsWith("natives-")) return true;
        if (lib["natives"] is JsonObject && lib["downloads"]?["artifact"] is null) return true;
        return false;
    }

    /// <summary>筛选当前平台可用的库（应用 rules + natives 节点）。</summary>
    public static IEnumerable<JsonObject> SelectLibraries(MinecraftVersion version)
    {
        if (version.Json["libraries"] is not JsonArray libs) yield break;

        foreach (var node in libs)
        {
            if (node is not JsonObject lib) continue;

            // A library with a natives map is kept only if that map has an entry for the current
            // OS key, and this check runs before the rules.
            if (lib["natives"] is JsonObject natives)
            {
                var os = OperatingSystem.CurrentName;
                if (!natives.ContainsKey(os)) continue;
            }

            if (!Rules.Allow(lib["rules"] as JsonArray)) continue;
            yield return lib;
        }
    }

    /// <summary>收集 arguments.&lt;section&gt;：字符串直接取，对象按 rules 过滤后取其 value。</summary>
    public static List<string> CollectArguments(JsonObject json, string section, LaunchOptions opt)
    {
        var result = new List<string>();
        // When the section is missing, the result is an empty list, which BuildGameArgs avoids by
        // falling back to minecraftArguments.
        if (json["arguments"]?[section] is not JsonArray arr) return result;

        foreach (var node in arr)
        {
            switch (node)
            {
                case JsonValue v:
                {
                    var s = v.GetValue<string>();
                    // 含 ${classpath} 的条目直接跳过，classpath 已由 -cp 提供（${classpath_separator} 由 Substitute 替换）。
                    if (s.Contains("${classpath}"))
                        break;
                    result.Add(s);
                    break;
                }
                // Objects whose rules deny them match no case and add nothing. An allowed value
                // can be either an array of strings or a single string.
                case JsonObject o when Rules.Allow(o["rules"] as JsonArray):
                    if (o["value"] is JsonArray multi)
                        foreach (var m in multi) result.Add(m!.GetValue<string>());
                    else if (o["value"] is JsonValue single)
                        result.Add(single.GetValue<string>());
                    break;
            }
        }
        return result;
    }

    /// <summary>参数占位符替换，未识别的占位符保持原样。</summary>
    public static string Substitute(string arg, MinecraftVersion version, LaunchOptions opt,
                                    string gameDir, string nativesDir)
    {
        // Placeholders are replaced one after another in a fixed order, so a token that none of
        // them matches stays in the argument literally.
        if (!arg.Contains("${")) return arg;

        return arg
            .Replace("${natives_directory}", nativesDir)
            .Replace("${launcher_name}", "零号启动器")
            .Replace("${launcher_version}", "0.1.0")
            .Replace("${classpath_separator}", ";")
            .Replace("${library_directory}", Path.Combine(opt.MinecraftDir, "libraries"))
            .Replace("${version_name}", version.Id)
            .Replace("${game_directory}", gameDir)
            .Replace("${assets_root}", Path.Combine(opt.MinecraftDir, "assets"))
            .Replace("${assets_index_name}", version.AssetIndex)
            .Replace("${auth_player_name}", opt.PlayerName)
            .Replace("${auth_uuid}", opt.Uuid ?? OfflineUuid(opt.PlayerName))
            .Replace("${auth_access_token}", string.IsNullOrEmpty(opt.AccessToken) ? "0" : opt.AccessToken)
            .Replace("${user_type}", string.IsNullOrEmpty(opt.UserType) ? "legacy" : opt.UserType)
            .Replace("${version_type}", "release")
            .Replace("${user_properties}", "{}")
            .Replace("${resolution_width}", string.IsNullOrWhiteSpace(opt.GameWidth)  ? "854" : opt.GameWidth)
            .Replace("${resolution_height}", string.IsNullOrWhiteSpace(opt.GameHeight) ? "480" : opt.GameHeight);
    }

    /// <summary>离线玩家 UUID = nameUUIDFromBytes(("OfflinePlayer:" + name))（版本3 MD5）的标准形式。</summary>
    public static string OfflineUuid(string name)
    {
        var hash = System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
        // These lines turn the MD5 digest into an RFC 4122 name-based UUID: byte 6 gets version 3
        // in its high nibble and byte 8 gets the variant bits 10.
        hash[6] = (byte)((hash[6] & 0x0F) | 0x30);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        var hex = Convert.ToHexString(hash).ToLowerInvariant();
        // The 32 hex digits are split 8-4-4-4-12 into the usual hyphenated form.
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    /// <summary>按空格分割参数，保留双引号内的内容作为一个参数。</summary>
    private static IEnumerable<string> SplitArgs(string raw)
    {
        var current = new System.Text.StringBuilder();
        bool inQuote = false;
        foreach (char c in raw)
        {
            // Quote characters are removed rather than kept, and an unclosed quote keeps
            // everything after it in one argument. For example, -Da="x y" -Xss1m gives "-Da=x y"
            // and "-Xss1m".
            if (c == '"') { inQuote = !inQuote; continue; }
            if (char.IsWhiteSpace(c) && !inQuote)
            {
                if (current.Length > 0) { yield return current.ToString(); current.Clear(); }
                continue;
            }
            current.Append(c);
        }
        if (current.Length > 0) yield return current.ToString();
    }
}
