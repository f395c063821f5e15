/*
 * Decides whether a library or argument applies on this machine, from its JSON rule array.
 */
using System.Text.Json.Nodes;

namespace MCLauncher.Core;

/// <summary>
/// 依赖/参数的启用规则判定。
/// 解析顺序与规则表一致：后面规则命中会改写 allow（即「最后一条匹配规则生效」），
/// 而非「拒绝拥有优先级」。
/// </summary>
public static class Rules
{
    /// <summary>规则表为空 => 允许；否则按 OS 逐条匹配。</summary>
    public static bool Allow(JsonArray? rules)
    {
        // If rules exist but none matches, the result is false. For example,
        // [{action:allow},{action:disallow, os:{name:windows}}] on Windows ends as false.
        if (rules is null || rules.Count == 0) return true;

        bool allow = false;
        foreach (var node in rules)
        {
            if (node is not JsonObject r) continue;
            if (!Matches(r)) continue;
            // Any action other than "allow", or a missing action, counts as disallow.
            allow = r["action"]?.GetValue<string>() == "allow";
        }
        return allow;
    }

    private static bool Matches(JsonObject rule)
    {
        // 启动器不开启任何 feature（演示模式、自定义分辨率、快速游戏等），带 features 的规则不匹配
        if (rule["features"] is JsonObject) return false;

        // os 条件
        if (rule["os"] is JsonObject os)
        {
            var name = os["name"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(name) && name != OperatingSystem.CurrentName) return false;

            var ver = os["version"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(ver))
            {
                try
                {
                    // os.version is used as a regular expression against the OS version string. An
                    // invalid pattern is treated as no match.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(
                            System.Environment.OSVersion.Version.ToString(), ver)) return false;
                }
                catch
                {
                    return false;
                }
            }

            var arch = os["arch"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(arch))
            {
                // Only "x86" is checked, and it fails on 64-bit systems. Any other arch value
                // passes.
                bool x64 = System.Environment.Is64BitOperatingSystem;
                // 注意 "x86" 仅匹配 32 位系统
                if (arch == "x86" && x64) return false;
            }
        }

        return true;
    }
}
