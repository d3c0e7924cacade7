/*
 * Drives whole backups into a temporary tree and checks the outcome. Profile lays out a small
 * user, and Backup runs the steps in the window's order. The facts check counts, copied files and
 * folders, reports, a second run into the same folder, changes made to the source after the scan,
 * a cancelled token, and the order of rules in BackupEngine.Decide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VELNENEX.ProfileBackup.Core;
using Xunit;

namespace VELNENEX.ProfileBackup.Tests;

/// <summary>
/// The backup job as the window runs it: Planner.Build, Planner.Scan, Destinations.Validate, then
/// BackupEngine.Run, with the robocopy stand-in (built beside the tests) on PATH.
/// </summary>
public class BackupTests
{
    static BackupTests()
    {
        var here = AppDomain.CurrentDomain.BaseDirectory;
        Environment.SetEnvironmentVariable("PATH", here + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>A profile named dana with Desktop, Documents (a subfolder and an empty one) and Projects.</summary>
    static UserProfile Profile(Tree t)
    {
        t.File("dana/Desktop/a.txt", "desktop");
        t.File("dana/Documents/b.txt", "documents");
        t.File("dana/Documents/sub/c.txt", "in a subfolder");
        t.Dir("dana/Documents/empty");
        t.File("dana/Projects/d.txt", "elsewhere in the profile");
        return new UserProfile { Name = "dana", Path = t.At("dana"), IsCurrent = true };
    }

    static BackupResult Backup(UserProfile user, string folder, Action<List<CopyJob>> afterScan = null, CancellationToken ct = default)
    {
        var users = new List<UserProfile> { user };
        var options = new BackupOptions { Mode = BackupMode.Full };
        var plan = Planner.Build(users, options, null);
        Planner.Scan(plan, new Dictionary<string, CopyJob>(), CancellationToken.None);
        // Validate is asked for only 1 byte on NTFS, so only a full drive or an unwritable folder
        // fails it. With final set, it also creates the folder and writes and deletes a probe
        // file.
        Assert.True(Destinations.Validate(folder, plan, 1, "NTFS", true).Ok);
        Planner.Scan(plan, null, CancellationToken.None);
        // afterScan runs after the last scan and before Run, so changes it makes to the source are
        // seen only by the copy and the verification.
        afterScan?.Invoke(plan);
        return new BackupEngine(users, plan, options, folder, null).Run(ct);
    }

    [Fact]
    public void Full_backup_copies_verifies_and_reports_every_file_then_resumes()
    {
        using var t = new Tree();
        var user = Profile(t);
        var folder = Path.Combine(t.At("dest"), BackupStore.RootName, BackupStore.FolderName("Client", DateTime.Now));

        var r = Backup(user, folder);

        Assert.Equal(BackupStatus.Success, r.Status);
        // There are four files, a, b, c and d. The empty folder holds no file, so it is not
        // counted.
        Assert.Equal(4, r.FilesTotal);
        Assert.Equal(4, r.Verified);
        Assert.Equal("desktop".Length + "documents".Length + "in a subfolder".Length + "elsewhere in the profile".Length, r.BytesVerified);
        Assert.Equal("desktop", File.ReadAllText(Path.Combine(folder, @"Users\dana\Desktop", "a.txt")));
        Assert.Equal("in a subfolder", File.ReadAllText(Path.Combine(folder, @"Users\dana\Documents", "sub", "c.txt")));
        Assert.True(Directory.Exists(Path.Combine(folder, @"Users\dana\Documents", "empty")));
        Assert.True(File.Exists(Path.Combine(folder, @"Users\dana\ProfileFolders", "Projects", "d.txt")));
        Assert.Equal("Success", BackupInfo.Load(folder).Status);
        foreach (var report in new[] { "BackupReport.html", "BackupReport.json", "Errors.log", "FilesManifest.csv" })
            Assert.True(File.Exists(Path.Combine(folder, "Reports", report)), report);
        // One header line plus one row for each of the four manifest entries.
        Assert.Equal(1 + 4, File.ReadAllLines(r.ManifestCsv).Length);

        var again = Backup(user, folder);
        Assert.Equal(BackupStatus.Success, again.Status);
        Assert.Equal(4, again.Verified);
        Assert.All(again.Jobs.Where(j => !j.SourceMissing), j => Assert.Equal(0, j.ExitCode));
    }

    [Fact]
    public void A_file_or_folder_gone_from_the_source_after_the_scan_is_told_apart()
    {
        using var t = new Tree();
        var user = Profile(t);
        var folder = t.At("dest/backup");

        var r = Backup(user, folder, plan =>
        {
            // The scan still lists a.txt and the empty folder, so they are counted as SourceGone
            // and DirsMissing rather than dropped. The missing folder is why the status is
            // Partial.
            File.Delete(t.At("dana/Desktop/a.txt"));
            Directory.Delete(t.At("dana/Documents/empty"));
        });

        Assert.Equal(BackupStatus.Partial, r.Status);
        Assert.Equal(1, r.SourceGone);
        Assert.Equal(1, r.DirsMissing);
        Assert.Equal(3, r.Verified);
        Assert.Equal(FileState.SourceGone, Assert.Single(r.Problems).File.State);
    }

    [Fact]
    public void A_backup_cancelled_before_it_starts_ends_stopped()
    {
        using var t = new Tree();
        // The token is already cancelled, yet Run still records Stopped in the folder's backup
        // info.
        var r = Backup(Profile(t), t.At("dest/backup"), ct: new CancellationToken(true));

        Assert.Equal(BackupStatus.Stopped, r.Status);
        Assert.Equal(0, r.Verified);
        Assert.Equal("Stopped", BackupInfo.Load(t.At("dest/backup")).Status);
    }

    [Fact]
    public void Decide_checks_stopped_then_fatal_or_nothing_verified_then_clean_else_partial()
    {
        BackupResult Decided(BackupResult r, bool stopped = false) { BackupEngine.Decide(r, stopped); return r; }

        // A stop wins even over a fatal reason.
        Assert.Equal(BackupStatus.Stopped, Decided(new BackupResult { FatalReason = "x", FilesTotal = 3 }, stopped: true).Status);
        var fatal = Decided(new BackupResult { FatalReason = "הדיסק נותק", FilesTotal = 3, Verified = 3 });
        Assert.Equal(BackupStatus.Failed, fatal.Status);
        Assert.Equal("הדיסק נותק", fatal.Explanation);
        // Files but none verified means Failed, even without a fatal reason. An empty result is
        // Success.
        Assert.Equal(BackupStatus.Failed, Decided(new BackupResult { FilesTotal = 3 }).Status);
        Assert.Equal(BackupStatus.Success, Decided(new BackupResult()).Status);
        // Three files, two verified and one gone from the source, still gives Success.
        Assert.Equal(BackupStatus.Success, Decided(new BackupResult { FilesTotal = 3, Verified = 2, SourceGone = 1 }).Status);

        // Each nonzero count adds a part, in this order: not backed up, cloud only, unreadable
        // folders, folders missing at the destination. The parts are joined by a dot between
        // right-to-left marks, and a closing sentence follows.
        var partial = Decided(new BackupResult { FilesTotal = 500, Verified = 496, NotBackedUp = 2, CloudOnly = 2, DirsMissing = 1, UnreadableDirs = { "x" } });
        Assert.Equal(BackupStatus.Partial, partial.Status);
        Assert.Equal("2 קבצים לא גובו\u200F · \u200F2 קבצים נמצאים רק בענן ולא הורדו\u200F · \u200F1 תיקיות לא נגישות\u200F · \u200F1 תיקיות חסרות ביעד. הפירוט בדוח.",
                     partial.Explanation);
    }
}
