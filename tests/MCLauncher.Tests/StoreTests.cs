/*
 * Exercises the launcher's JSON stores for settings, offline player names, per-version profiles
 * and game folders, plus the move of an older file layout into the data folder, all against real
 * files in the data directory. Each test writes through a store or by hand, reads back through the
 * store, and deletes what it touched in a finally block so the next test starts from missing
 * files. Membership in the "data" collection stops xUnit from running these tests in parallel with
 * others sharing that folder.
 */
using System.Text.Json.Nodes;
using MCLauncher.Core;
using Xunit;

namespace MCLauncher.Tests;

/// <summary>The stores under AppPaths.DataDir (the test bin folder): each test removes what it writes.</summary>
[Collection("data")]
public class StoreTests
{
    /// <summary>
    /// File.Delete raises no error for a missing file, so cleanup also works when a test failed
    /// before writing anything.
    /// </summary>
    private static void Delete(params string[] names)
    {
        foreach (var n in names) File.Delete(AppPaths.DataFile(n));
    }

    [Fact]
    public void SettingsRoundTrip()
    {
        try
        {
            // The non-ASCII title checks that text survives the save and load unchanged.
            AppSettingsStore.Save(new AppSettings { DownloadSource = 1, DownloadThreads = 8, GameWindowTitle = "零号", Animations = false });
            var s = AppSettingsStore.Load();
            Assert.Equal((1, 8, "零号", false), (s.DownloadSource, s.DownloadThreads, s.GameWindowTitle, s.Animations));
        }
        finally { Delete("launcher-settings.json"); }
    }

    [Fact]
    public void HandEditedSettingsAreReadLenientlyAndClamped()
    {
        try
        {
            // The hand-written file uses a number in a string, keys in other casings and a
            // trailing comma, and has no DownloadThreads. The expected values show 150 clamped to
            // 100, -3 clamped to 0, track 99 clamped to the last track index, and threads falling
            // back to the default of 32.
            File.WriteAllText(AppPaths.DataFile("launcher-settings.json"), """{ "musicVolume": "150", "BACKDROPINDEX": -3, "MusicTrack": 99, "DownloadSource": 2, }""");
            var s = AppSettingsStore.Load();
            Assert.Equal((100, 0, BackgroundMusic.Tracks.Count - 1, 2, 32), (s.MusicVolume, s.BackdropIndex, s.MusicTrack, s.DownloadSource, s.DownloadThreads));
        }
        finally { Delete("launcher-settings.json"); }
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void BadSettingsFileGivesDefaults(string content)
    {
        try
        {
            // Both malformed text and a literal JSON null must produce the defaults: volume 35, 32
            // threads, animations on.
            File.WriteAllText(AppPaths.DataFile("launcher-settings.json"), content);
            var s = AppSettingsStore.Load();
            Assert.Equal((35, 32, true), (s.MusicVolume, s.DownloadThreads, s.Animations));
        }
        finally { Delete("launcher-settings.json"); }
    }

    [Fact]
    public void OfflineNamesNewestFirstDedupedAndCapped()
    {
        try
        {
            // Remember returns the updated list, newest first, matching names after trimming and
            // ignoring case. Here it goes [Steve], then [Alex, Steve], then " steve" replaces
            // Steve with its trimmed spelling at the front, giving [steve, Alex].
            OfflineAccountStore.Remember("Steve");
            OfflineAccountStore.Remember("Alex");
            Assert.Equal(["steve", "Alex"], OfflineAccountStore.Remember(" steve"));
            // Forget also matches ignoring case and returns what remains.
            Assert.Equal(["steve"], OfflineAccountStore.Forget("ALEX"));

            // Blank and whitespace entries are dropped and the list is capped at 12 in its given
            // order, so P1 to P14 keep P1 to P12.
            OfflineAccountStore.Save(["", "  ", .. Enumerable.Range(1, 14).Select(i => $"P{i}")]);
            Assert.Equal(Enumerable.Range(1, 12).Select(i => $"P{i}"), OfflineAccountStore.Load());

            // A truncated array must read as an empty list, not throw.
            File.WriteAllText(AppPaths.DataFile("offline-players.json"), "[");
            Assert.Empty(OfflineAccountStore.Load());
        }
        finally { Delete("offline-players.json"); }
    }

    [Fact]
    public void VersionProfilesSavedSortedAndPruned()
    {
        var path = AppPaths.DataFile("version-profiles.json");
        // Only ids ending in "-test" are kept, so other profiles in the shared file cannot affect
        // the assertions.
        List<string> SavedIds() => JsonNode.Parse(File.ReadAllText(path))!.AsArray().Select(p => (string)p!["Id"]!).Where(id => id.EndsWith("-test")).ToList();
        try
        {
            // b-test is saved first but is expected after a-test in the file, and Get finds it by
            // "B-TEST", ignoring case.
            VersionProfileStore.Save(new VersionProfile { Id = "b-test", DisplayName = "乙", Isolated = false, MemoryMb = 4096 });
            VersionProfileStore.Save(new VersionProfile { Id = "a-test" });
            var b = VersionProfileStore.Get("B-TEST");
            Assert.Equal(("乙", false, 4096), (b.DisplayName, b.Isolated, b.MemoryMb));
            Assert.Equal(["a-test", "b-test"], SavedIds());

            // Prune keeps only the listed ids, compared ignoring case. Get on a removed id still
            // returns a profile with that id and an empty DisplayName.
            VersionProfileStore.Prune(["A-TEST"]);
            Assert.Equal(["a-test"], SavedIds());
            Assert.Equal(("b-test", ""), (VersionProfileStore.Get("b-test").Id, VersionProfileStore.Get("b-test").DisplayName));

            // An import copies the file over; the store reads it again. Ids differing only in case keep the first.
            File.WriteAllText(path, """[{ "Id": "c-test", "DisplayName": "丙" }, { "Id": "d-test" }, { "Id": "C-TEST" }]""");
            // reload: true forces the file to be read again after the direct write. "C-TEST" is
            // dropped as a case-only duplicate of c-test.
            VersionProfileStore.Load(reload: true);
            Assert.Equal(("丙", "d-test"), (VersionProfileStore.Get("c-test").DisplayName, VersionProfileStore.Get("d-test").Id));

            // an unreadable file is kept aside before the next save replaces it
            File.WriteAllText(path, "[{");
            VersionProfileStore.Load(reload: true);
            // The unreadable content must be copied to the .bak file before the save writes a file
            // holding only e-test.
            VersionProfileStore.Save(new VersionProfile { Id = "e-test" });
            Assert.Equal("[{", File.ReadAllText(path + ".bak"));
            Assert.Equal(["e-test"], SavedIds());
        }
        finally
        {
            // Pruning against an empty list empties the store before its file is removed.
            VersionProfileStore.Prune([]);
            File.Delete(path);
            File.Delete(path + ".bak");
        }
    }

    [Fact]
    public void GameFoldersDedupedIgnoringCase()
    {
        try
        {
            // "C:\Games\.minecraft" and "c:\games\.MINECRAFT" differ only in case, so the first
            // spelling is kept; the whitespace entry is dropped.
            VersionProfileStore.SaveFolders([@"C:\Games\.minecraft", @"c:\games\.MINECRAFT", " ", @"D:\pack"]);
            Assert.Equal([@"C:\Games\.minecraft", @"D:\pack"], VersionProfileStore.LoadFolders());
        }
        finally { Delete("mc-folders.json"); }
    }

    [Fact]
    public void MigrationMovesTheOldLayoutIntoTheDataFolder()
    {
        var root = AppContext.BaseDirectory;
        // The MCLauncher folder under the base directory plays the old layout, and the GUID tag
        // keeps the test's file names from clashing with real files.
        var renamed = Path.Combine(root, "MCLauncher");
        var data = AppPaths.DataDir;
        var tag = Guid.NewGuid().ToString("N");
        string[] written = [$"moved-{tag}.txt", $"kept-{tag}.txt", "offline-players.json", Path.Combine("skins", $"s-{tag}.png"), Path.Combine("skins", $"skin-{tag}.png")];
        try
        {
            Delete("offline-players.json");
            Directory.CreateDirectory(Path.Combine(renamed, "skins"));
            File.WriteAllText(Path.Combine(renamed, $"moved-{tag}.txt"), "a");
            File.WriteAllText(Path.Combine(renamed, "skins", $"s-{tag}.png"), "s");
            File.WriteAllText(Path.Combine(renamed, $"kept-{tag}.txt"), "old");
            // The same name exists in both places, so the data folder's "new" copy must survive
            // the migration.
            File.WriteAllText(Path.Combine(data, $"kept-{tag}.txt"), "new");
            File.WriteAllText(Path.Combine(root, "offline-players.json"), """["Old"]""");
            // A skin image left in the base directory must end up in the data folder's skins
            // subfolder.
            File.WriteAllText(Path.Combine(root, $"skin-{tag}.png"), "x");

            AppPaths.MigrateLegacyLayout();

            Assert.False(Directory.Exists(renamed));
            // the renamed folder's files keep their subpaths; a file already in the data folder wins
            Assert.Equal(["a", "new", "s"], written.Take(4).Where(f => f.Contains(tag)).Select(f => File.ReadAllText(AppPaths.DataFile(f))));
            Assert.Equal(["Old"], OfflineAccountStore.Load());
            Assert.True(File.Exists(Path.Combine(data, "skins", $"skin-{tag}.png")) && !File.Exists(Path.Combine(root, $"skin-{tag}.png")));
        }
        finally
        {
            Delete(written);
            File.Delete(Path.Combine(root, "offline-players.json"));
            File.Delete(Path.Combine(root, $"skin-{tag}.png"));
            if (Directory.Exists(renamed)) Directory.Delete(renamed, true);
            // Deleting without recursion fails while the skins folder still holds other files, and
            // that failure is ignored.
            try { Directory.Delete(AppPaths.SkinDir); } catch { /* not empty */ }
        }
    }
}
