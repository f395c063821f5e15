/*
 * Shared static members of the main window's partial class. SettingsFiles lists the data-folder
 * files handled on export and import; unlike the AppPaths migration list, it leaves out
 * microsoft-account.json. ParseVersionParts turns a version string into integers. For example,
 * "1.20.4-rc1" becomes 1, 20, 4, -1, and an empty string gives a single -1. LoaderInfo pairs a
 * loader name with an installed text, and both are empty by default.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Media;
using MCLauncher.Core;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Cursors = System.Windows.Input.Cursors;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using Keyboard = System.Windows.Input.Keyboard;
using Key = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using TextBox = System.Windows.Controls.TextBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using CheckBox = System.Windows.Controls.CheckBox;
using ListBox = System.Windows.Controls.ListBox;

namespace MCLauncher;

public partial class MainWindow : Window
{
    private static readonly Brush ModeAccent = new SolidColorBrush(Color.FromRgb(0x1E, 0x6F, 0xD9));

    /// <summary>需要随导出 / 导入一起迁移的设置文件</summary>
    private static readonly string[] SettingsFiles =
        ["version-profiles.json", "mc-folders.json", "offline-players.json", "launcher-settings.json"];

    // 按点或连字符切分，非数字部分记为 -1
    internal static int[] ParseVersionParts(string s) =>
        s.Split('.', '-').Select(p => int.TryParse(p, out var n) ? n : -1).ToArray();

    private sealed class LoaderInfo
    {
        public string Name { get; init; } = "";
        public string Installed { get; init; } = "";
    }
}
