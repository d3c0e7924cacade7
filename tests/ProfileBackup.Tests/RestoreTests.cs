/*
 * Runs the restore path end to end against real folders. BackupStore finds recorded backups,
 * RestorePlanner lists users and categories, and Analyze labels each file New, Identical or
 * Conflict. SpaceProblems checks room for a conflict policy, and RestoreEngine.Run applies the
 * plan. Analyze must run before SpaceProblems and Run, since both read the actions it sets.
 * Dispose removes only what carries the per-instance id, or folders the tests created and left
 * empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using VELNENEX.ProfileBackup.Core;
using Xunit;

namespace VELNENEX.ProfileBackup.Tests;

/// <summary>
/// Finding backups, planning a restore and running it, as the restore tab does. Restore targets
/// are the current user's own folders, so every file the tests put there sits in a folder of a name
/// no one else uses, and is removed again.
/// </summary>
public class RestoreTests : IDisposable
{
    /// <summary>
    /// Holds the backup side of the test data, apart from the real restore targets.
    /// </summary>
    readonly Tree _t = new();
    /// <summary>
    /// A new id for each test instance. Restored files lie in a folder of this name or, in the
    /// favorites folder, carry it in their file name, which is what Dispose searches for.
    /// </summary>
    readonly string _id = "pb-" + Guid.NewGuid().ToString("N");
    readonly string _desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    readonly string _documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
    readonly string _favorites;
    readonly bool _hadDesktop, _hadFavorites;

    public RestoreTests()
    {
        // The favorites folder on the Desktop where a restored bookmark export lands.
        _favorites = Path.Combine(_desktop, "מועדפים מהמחשב הישן");
        // Recorded so Dispose deletes these folders only when the tests created them and they end
        // up empty.
        _hadDesktop = Directory.Exists(_desktop);
        _hadFavorites = Directory.Exists(_favorites);
    }

    public void Dispose()
    {
        _t.Dispose();
        foreach (var dir in new[] { Path.Combine(_desktop, _id), Path.Combine(_documents, _id) })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        // The favorites folder may hold other files, so only files whose names contain the id are
        // deleted.
        foreach (var file in Directory.Exists(_favorites) ? Directory.GetFiles(_favorites, "*" + _id + "*") : new string[0])
            File.Delete(file);
        if (!_hadFavorites && Directory.Exists(_favorites) && !Directory.EnumerateFileSystemEntries(_favorites).Any()) Directory.Delete(_favorites);
        if (!_hadDesktop && Directory.Exists(_desktop) && !Directory.EnumerateFileSystemEntries(_desktop).Any()) Directory.Delete(_desktop);
    }

    /// <summary>
    /// Writes a BackupInfo record marked Success into the folder. Without a computer argument the
    /// record keeps its default computer name, which LatestOfThisPc treats as this PC.
    /// </summary>
    static void Record(string folder, string created, string computer = null)
    {
        Directory.CreateDirectory(folder);
        var info = new BackupInfo { Created = created, Status = "Success" };
        if (computer != null) info.ComputerName = computer;
        info.Save(folder);
    }

    [Fact]
    public void Find_lists_recorded_backups_newest_first_and_LatestOfThisPc_takes_this_pcs_newest()
    {
        var root = Path.Combine(_t.At("disk"), BackupStore.RootName);
        Record(Path.Combine(root, "old"), "2026-01-01T10:00:00");
        Record(Path.Combine(root, "new"), "2026-03-01T10:00:00");
        Record(Path.Combine(root, "other-pc"), "2026-05-01T10:00:00", "ANOTHER-PC");
        // A folder with no record is not reported by Find.
        Directory.CreateDirectory(Path.Combine(root, "no-record"));
        // A backup folder outside the root, which is passed to Find directly.
        Record(_t.At("picked"), "2026-02-01T10:00:00");

        var found = BackupStore.Find(new[] { root, _t.At("picked") });

        // The order follows Created, newest first, whatever root or computer each backup came
        // from.
        Assert.Equal(new[] { "other-pc", "new", "picked", "old" }, found.Select(b => Path.GetFileName(b.Folder)));
        Assert.Equal("Success", found[0].Info.Status);
        // LatestOfThisPc looks under RootName on the given disk and passes over other-pc, even
        // though it is the newest.
        Assert.Equal(Path.Combine(root, "new"), BackupStore.LatestOfThisPc(_t.At("disk")).Folder);
        // The picked folder holds a record itself but has no RootName folder beneath it, so
        // nothing is found.
        Assert.Null(BackupStore.LatestOfThisPc(_t.At("picked")));
    }

    /// <summary>A backup of dana: three files on the Desktop, one in Documents, and Chrome's export.</summary>
    string BackupOfDana()
    {
        // The backup is laid out as Users\<user>\<category>\..., with the id folder inside each
        // category so that targets fall in the fixture's folders.
        _t.File($"backup/Users/dana/Desktop/{_id}/new.txt", "new");
        var same = _t.File($"backup/Users/dana/Desktop/{_id}/same.txt", "same");
        _t.File($"backup/Users/dana/Desktop/{_id}/conflict.txt", "from the backup");
        _t.File($"backup/Users/dana/Documents/{_id}/letter.txt", "letter");
        _t.File($"backup/Users/dana/Browsers/Chrome/{_id}/bookmarks.html", "<DL>");
        _t.File($"backup/Users/dana/Browsers/Chrome/{_id}/History", "history");

        Directory.CreateDirectory(Path.Combine(_desktop, _id));
        // same.txt gets equal content and write time on the Desktop, so Analyze marks it
        // Identical. conflict.txt differs and becomes a Conflict.
        File.Copy(same, Path.Combine(_desktop, _id, "same.txt"));
        File.SetLastWriteTimeUtc(Path.Combine(_desktop, _id, "same.txt"), File.GetLastWriteTimeUtc(same));
        File.WriteAllText(Path.Combine(_desktop, _id, "conflict.txt"), "already here");
        return _t.At("backup");
    }

    [Fact]
    public void A_restore_plan_holds_the_backups_categories_and_tells_new_identical_and_conflicting_files()
    {
        var backup = BackupOfDana();

        var user = Assert.Single(RestorePlanner.BackupUsers(backup));
        Assert.Equal("dana", user);
        var cats = RestorePlanner.Categories(backup, user);
        // Categories come back in this order, which the indexes below rely on.
        Assert.Equal(new[] { "Desktop", "Documents", "Browsers" }, cats.Select(c => c.Id));

        RestorePlanner.Analyze(backup, cats, CancellationToken.None);

        var desktop = cats[0].Files.ToDictionary(f => Path.GetFileName(f.Target), f => f.Action);
        Assert.Equal(RestoreAction.New, desktop["new.txt"]);
        Assert.Equal(RestoreAction.Identical, desktop["same.txt"]);
        Assert.Equal(RestoreAction.Conflict, desktop["conflict.txt"]);
        Assert.Equal(Path.Combine(_documents, _id, "letter.txt"), Assert.Single(cats[1].Files).Target);
        // Of the two browser files, only the bookmarks export is planned; History gets no restore
        // file.
        var bookmarks = Assert.Single(cats[2].Files);
        // The export is flattened into the favorites folder, with browser name, id and file name
        // joined by spaces.
        Assert.Equal(Path.Combine(_favorites, $"Chrome {_id} bookmarks.html"), bookmarks.Target);
        // These small files under the Replace policy raise no space problem.
        Assert.Empty(RestorePlanner.SpaceProblems(cats, ConflictPolicy.Replace));
    }

    [Fact]
    public void SpaceProblems_counts_a_replaced_conflict_twice_and_skips_what_writes_nothing()
    {
        var target = Path.Combine(_desktop, _id, "big.bin");
        Assert.True(Destinations.TryFree(Path.GetPathRoot(target), out var free, out _));
        // Once it fits beside the 200 MB margin, twice it does not.
        var size = (long)((free - 200L * 1024 * 1024) * 0.6);
        var conflict = new RestoreCategory { Files = { new RestoreFile { Target = target, Size = size, Action = RestoreAction.Conflict } } };
        // An Identical file writes nothing, so even this huge size adds no need for space.
        var identical = new RestoreCategory { Files = { new RestoreFile { Target = target, Size = long.MaxValue / 4, Action = RestoreAction.Identical } } };

        // Replace needs room for the conflict twice, once for the new copy and once for the saved
        // old file, so the check fails.
        Assert.Single(RestorePlanner.SpaceProblems(new[] { conflict }, ConflictPolicy.Replace));
        // Rename counts the conflict once, which fits.
        Assert.Empty(RestorePlanner.SpaceProblems(new[] { conflict }, ConflictPolicy.Rename));
        // Skip writes neither file.
        Assert.Empty(RestorePlanner.SpaceProblems(new[] { conflict, identical }, ConflictPolicy.Skip));
    }

    RestoreResult Restore(string backup, ConflictPolicy policy)
    {
        // Plans only the Desktop category and checks space before Run. The last argument is the
        // folder where replaced files are kept.
        var cats = RestorePlanner.Categories(backup, "dana").Where(c => c.Id == "Desktop").ToList();
        RestorePlanner.Analyze(backup, cats, CancellationToken.None);
        Assert.Empty(RestorePlanner.SpaceProblems(cats, policy));
        return RestoreEngine.Run(backup, cats, policy, null, CancellationToken.None, _t.At("saved"));
    }

    [Fact]
    public void A_restore_skips_keeps_both_or_replaces_keeping_the_old_file()
    {
        var backup = BackupOfDana();
        var conflict = Path.Combine(_desktop, _id, "conflict.txt");

        var skip = Restore(backup, ConflictPolicy.Skip);
        // Skip copies new.txt, finds same.txt identical and leaves conflict.txt as it was.
        Assert.Equal((1, 1, 1), (skip.Copied, skip.Identical, skip.Skipped));
        Assert.Equal("already here", File.ReadAllText(conflict));
        Assert.Equal("new", File.ReadAllText(Path.Combine(_desktop, _id, "new.txt")));
        Assert.True(File.Exists(skip.Report));
        // The run report is written into the backup's Reports folder.
        Assert.StartsWith(Path.Combine(backup, "Reports"), skip.Report);

        var rename = Restore(backup, ConflictPolicy.Rename);
        // After the Skip run new.txt already matches, so two files are identical and nothing is
        // copied.
        Assert.Equal((0, 2, 1), (rename.Copied, rename.Identical, rename.Renamed));
        Assert.Equal("from the backup", File.ReadAllText(Path.Combine(_desktop, _id, "conflict (מהגיבוי).txt")));
        // conflict.txt is still a conflict, and the first renamed copy now exists, so a counter is
        // added to the name.
        Restore(backup, ConflictPolicy.Rename);
        Assert.Equal("from the backup", File.ReadAllText(Path.Combine(_desktop, _id, "conflict (מהגיבוי 2).txt")));

        var replace = Restore(backup, ConflictPolicy.Replace);
        // 15 bytes is the length of "from the backup", the only file written in this run.
        Assert.Equal((1, 0, 15L), (replace.Replaced, replace.Failed, replace.Bytes));
        Assert.Equal("from the backup", File.ReadAllText(conflict));
        // The replaced file is kept somewhere below BackupOfReplaced, hence the recursive search.
        var saved = Directory.GetFiles(replace.BackupOfReplaced, "conflict.txt", SearchOption.AllDirectories);
        Assert.Equal("already here", File.ReadAllText(Assert.Single(saved)));
        Assert.StartsWith(_t.At("saved"), replace.BackupOfReplaced);

        // A target whose path starts with a share's double separator keeps its old file under the
        // saved-files folder too.
        File.WriteAllText(conflict, "changed again");
        var cats = RestorePlanner.Categories(backup, "dana").Where(c => c.Id == "Desktop").ToList();
        RestorePlanner.Analyze(backup, cats, CancellationToken.None);
        // Analyze has already run on the plain paths, so each file keeps its action while Run gets
        // the altered targets.
        foreach (var f in cats[0].Files) f.Target = Path.DirectorySeparatorChar + f.Target;
        var share = RestoreEngine.Run(backup, cats, ConflictPolicy.Replace, null, CancellationToken.None, _t.At("saved-share"));
        Assert.Equal((1, 0), (share.Replaced, share.Failed));
        saved = Directory.GetFiles(_t.At("saved-share"), "conflict.txt", SearchOption.AllDirectories);
        Assert.Equal("changed again", File.ReadAllText(Assert.Single(saved)));
    }
}
