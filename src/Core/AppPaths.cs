/*
 * Resolves every launcher-owned path relative to the executable's directory, so the data, log and
 * skin folders travel with the program. The DataDir, LogDir and SkinDir getters create their
 * folder on every access, so callers such as DataFile can write without checking that it exists;
 * SkinDir sits inside DataDir. MigrateLegacyLayout moves files from older flat or renamed layouts
 * into these folders. It never replaces an existing destination, except for loose skin files, so
 * if a settings file is written to the data folder first, the old copy stays behind.
 */
namespace MCLauncher.Core;

/// <summary>
/// 启动器自身文件的存放位置。
///   ·数据文件（设置 / 账号 / 皮肤）→ 启动器目录下的「零号启动器\」文件夹
///   ·日志 → 启动器目录下的「log」文件夹
/// 均使用相对路径，程序整体搬到别处也能正常使用。
/// </summary>
public static class AppPaths
{
    private const string DataFolderName = "零号启动器";

    /// <summary>启动器所在目录（exe 所在位置）</summary>
    public static string Root => AppContext.BaseDirectory;

    /// <summary>启动器数据目录（"零号启动器" 文件夹，不存在时自动创建）</summary>
    public static string DataDir
    {
        get
        {
            var dir = Path.Combine(Root, DataFolderName);
            // CreateDirectory does nothing when the folder already exists, so repeated reads of
            // this property are harmless.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>数据目录下的文件绝对路径</summary>
    public static string DataFile(string name) => Path.Combine(DataDir, name);

    /// <summary>日志目录（启动器目录下的 "log"，不存在时自动创建）</summary>
    public static string LogDir
    {
        get
        {
            var dir = Path.Combine(Root, "log");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>启动器主日志：log\launcher.log</summary>
    public static string LogFile => Path.Combine(LogDir, "launcher.log");

    /// <summary>离线皮肤 / 披风手动覆盖目录（数据目录\skins）</summary>
    public static string SkinDir
    {
        get
        {
            var dir = Path.Combine(DataDir, "skins");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// 把旧版本写在程序目录下的数据一次性迁移过来（迁移失败则维持原样不动）。
    /// </summary>
    public static void MigrateLegacyLayout()
    {
        try
        {
            // Built directly instead of through DataDir, so the folder is only created once
            // something is actually moved into it.
            var dataDir = Path.Combine(Root, DataFolderName);

            // 工具原名「零号启动器」，源码改名后曾按 csproj 生成过「MCLauncher」文件夹，把它再改回去
            var renamedDir = Path.Combine(Root, "MCLauncher");
            if (Directory.Exists(renamedDir))
            {
                foreach (var src in Directory.GetFiles(renamedDir, "*", SearchOption.AllDirectories))
                {
                    // The relative path keeps subfolders, e.g. MCLauncher\skins\a.png lands in the
                    // data folder as skins\a.png.
                    var dst = Path.Combine(dataDir, Path.GetRelativePath(renamedDir, src));
                    // An existing destination wins; the source copy is then discarded by the
                    // recursive delete below.
                    if (!File.Exists(dst))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                        File.Move(src, dst);
                    }
                }

                // A failed delete is swallowed so that a locked leftover folder does not stop the
                // remaining steps.
                try { Directory.Delete(renamedDir, true); } catch { }
            }

            // 数据文件
            foreach (var name in new[] { "launcher-settings.json", "offline-players.json", "version-profiles.json", "mc-folders.json", "microsoft-account.json" })
            {
                var oldPath = Path.Combine(Root, name);
                var newPath = Path.Combine(dataDir, name);
                if (File.Exists(oldPath) && !File.Exists(newPath))
                {
                    Directory.CreateDirectory(dataDir);
                    File.Move(oldPath, newPath);
                }
            }

            // 日志
            var oldLog = Path.Combine(Root, "launcher.log");
            // Spelled out instead of using LogDir so the log folder is not created when there is
            // no old log.
            var newLog = Path.Combine(Root, "log", "launcher.log");
            if (File.Exists(oldLog) && !File.Exists(newLog))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(newLog)!);
                File.Move(oldLog, newLog);
            }

            // 离线皮肤目录
            var oldSkins = Path.Combine(Root, "skins");
            var newSkins = Path.Combine(dataDir, "skins");
            // The whole folder moves only when the target is absent; otherwise the old folder
            // stays where it is.
            if (Directory.Exists(oldSkins) && !Directory.Exists(newSkins))
                Directory.Move(oldSkins, newSkins);

            // 程序目录下散落的离线皮肤覆盖文件
            foreach (var skinFile in Directory.GetFiles(Root, "skin-*.png"))
            {
                Directory.CreateDirectory(newSkins);
                // Overwrite is true here, so a loose file replaces a same-named file already in
                // the skins folder.
                File.Move(skinFile, Path.Combine(newSkins, Path.GetFileName(skinFile)), true);
            }

        }
        catch
        {
            // 迁移失败不影响启动
        }
    }

}
