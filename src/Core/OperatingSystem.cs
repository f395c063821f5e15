/*
 * Supplies the fixed OS key that natives maps and rules match against.
 */
namespace MCLauncher.Core;

/// <summary>当前系统名。</summary>
public static class OperatingSystem
{
    public static string CurrentName => "windows";
}
