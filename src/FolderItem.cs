/*
 * Holds a file or folder path for a list and derives the shown name from its last segment,
 * ignoring trailing slashes or backslashes.
 */
using System.IO;

namespace MCLauncher
{
    // 文件/文件夹列表项：名称 = 文件/文件夹名
    public class FolderItem
    {
        public string Name
        {
            get
            {
                var trimmed = Path.TrimEnd('\\', '/');
                var name = System.IO.Path.GetFileName(trimmed);
                return string.IsNullOrEmpty(name) ? trimmed : name;
            }
        }

        public string Path { get; init; } = "";
    }
}
