/*
 * Plays one looping background track from audio embedded in the assembly. Apply is the entry
 * point: it pauses when disabled and only sets volume if the same track is loaded. Otherwise it
 * closes the old player, extracts the chosen track to a temp file and opens a new player on it.
 * The player, file path and track index are shared static state that ClosePlayer resets together.
 */
using System.IO;

namespace MCLauncher.Core;

public sealed record MusicTrack(string Title, string Resource);

/// <summary>
/// 启动器背景循环音乐。resources 下嵌入资源的 .mp3 由资源清单自动识别，
/// 新增曲目只需放入 resources 并在清单里登记即可。
/// </summary>
public static class BackgroundMusic
{
    private static System.Windows.Media.MediaPlayer? _player;
    private static string? _filePath;
    /// <summary>
    /// -1 means no track is loaded, so the first enabled Apply always builds a player.
    /// </summary>
    private static int _trackIndex = -1;

    /// <summary>启动器内置的曲目列表（顺序即列表顺序）。</summary>
    public static readonly IReadOnlyList<MusicTrack> Tracks = new[]
    {
        new MusicTrack("静谧（默认）", "bgm-main.mp3"),
        new MusicTrack("晨风草原", "bgm-2.mp3"),
        new MusicTrack("像素冒险", "bgm-3.mp3"),
        new MusicTrack("星夜", "bgm-4.mp3"),
        new MusicTrack("熔岩深处", "bgm-5.mp3"),
        new MusicTrack("末地漫游", "bgm-6.mp3"),
    };

    /// <summary>把任意索引约束到合法曲目范围内（新增/删除曲目后旧存储值依然可用）。</summary>
    public static int NormalizeTrack(int index) => Math.Clamp(index, 0, Tracks.Count - 1);

    public static void Apply(bool enabled, int volume, int trackIndex)
    {
        // Disabling only pauses and keeps the player and index, so re-enabling with the same index
        // resumes where it stopped.
        if (!enabled)
        {
            _player?.Pause();
            return;
        }
        int index = NormalizeTrack(trackIndex);
        try
        {
            if (_player != null && index == _trackIndex)
            {
                _player.Volume = Normalize(volume);
            }
            else
            {
                // Closing first also clears the cached file path, so EnsureExtracted resolves the
                // newly chosen track instead of returning the previous file.
                ClosePlayer();
                string? file = EnsureExtracted(index);
                if (file == null) return;
                var player = new System.Windows.Media.MediaPlayer { Volume = Normalize(volume) };
                // Loops the track by rewinding and replaying on end; the handler captures this
                // local player rather than the static field.
                player.MediaEnded += (_, _) =>
                {
                    player.Position = TimeSpan.Zero;
                    player.Play();
                };
                player.MediaFailed += (_, _) =>
                {
                    /* 播放失败静默忽略，避免影响启动器主流程 */
                };
                player.Open(new Uri(file, UriKind.Absolute));
                _player = player;
                _trackIndex = index;
            }
            _player.Play();
        }
        catch { /* 播放失败静默忽略，避免影响启动器主流程 */ }
    }

    public static void Stop() => ClosePlayer();

    private static void ClosePlayer()
    {
        try
        {
            _player?.Stop();
            _player?.Close();
        }
        catch { /* 忽略关闭时的异常 */ }
        _player = null;
        _filePath = null;
        _trackIndex = -1;
    }

    /// <summary>
    /// Maps the 0–100 setting to MediaPlayer's 0.0–1.0 range, so 150 clamps to 100 and gives 1.0.
    /// </summary>
    private static double Normalize(int volume) => Math.Clamp(volume, 0, 100) / 100.0;

    /// 把内嵌在程序集里的音乐资源释放到临时目录，供 MediaPlayer 播放；失败返回 null
    private static string? EnsureExtracted(int index)
    {
        try
        {
            string file = BackgroundMusic.Tracks[index].Resource;
            if (!string.IsNullOrEmpty(_filePath) && File.Exists(_filePath)) return _filePath;

            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            string? resource = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(file, StringComparison.OrdinalIgnoreCase));
            if (resource == null) return null;

            string dir = Path.Combine(Path.GetTempPath(), "零号启动器");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, file);
            using Stream? stream = asm.GetManifestResourceStream(resource);
            if (stream == null) return null;
            // The temp copy is rewritten when missing or when its length differs from the embedded
            // resource; a file of equal length is reused as is.
            if (!File.Exists(path) || new FileInfo(path).Length != stream.Length)
            {
                using FileStream fs = File.Create(path);
                stream.CopyTo(fs);
            }
            _filePath = path;
            return path;
        }
        catch { return null; }
    }
}
