/*
 * Keeps up to 12 offline player names in a JSON file in the data directory, most recent first.
 * Load and Save swallow every error, giving an empty list or doing nothing. Remember and Forget
 * each load the list, edit it and save it again.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MCLauncher.Core;

/// <summary>离线玩家档案：只保存用户名列表。</summary>
public static class OfflineAccountStore
{
    private const int MaxCount = 12;

    private static string FilePath => AppPaths.DataFile("offline-players.json");

    public static List<string> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new List<string>();
            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? new List<string>();
        }
        catch { return new List<string>(); }
    }

    public static void Save(IEnumerable<string> names)
    {
        try
        {
            // Example: [" Steve", "steve", "", "Alex"] is saved as ["Steve", "Alex"]. Blank names
            // are dropped, names are trimmed, and the first spelling of a name that differs only
            // in case is kept, capped at 12.
            var list = names.Where(n => !string.IsNullOrWhiteSpace(n))
                            .Select(n => n.Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Take(MaxCount)
                            .ToList();
            File.WriteAllText(FilePath, JsonSerializer.Serialize(list));
        }
        catch { }
    }

    /// <summary>把一个用户名置顶加入档案（去重）。</summary>
    public static List<string> Remember(string name)
    {
        var list = Load();
        list.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        // Putting the name at the front means that, once the list is full, Save's cap drops the
        // last and oldest name.
        list.Insert(0, name.Trim());
        Save(list);
        // Reloaded so the caller gets the list as Save normalized it, or the unchanged file if
        // writing failed.
        return Load();
    }

    /// <summary>从档案中移除。</summary>
    public static List<string> Forget(string name)
    {
        var list = Load();
        list.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        Save(list);
        // Returns the edited in-memory list, not a fresh read of the file.
        return list;
    }
}
