/*
 * Pairs a loader name and version with an optional display note.
 */
namespace MCLauncher.Core;

public record LoaderBuild(string Name, string Version, string Note = "")
{
    public string Label => string.IsNullOrEmpty(Note)
        ? $"{Name} {Version}"
        : $"{Name} {Version}   ({Note})";
}
