/*
 * Checks how Planner turns profiles and BackupOptions into CopyJob lists. It covers which catalog
 * items each mode picks, how the .ost exclusion follows IncludeOst, and what the profile remainder
 * job leaves out. It also covers how overlapping jobs collapse and how found .pst paths are
 * grouped into one job per folder. Tree supplies real folders wherever the planner needs them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VELNENEX.ProfileBackup.Core;
using Xunit;

namespace VELNENEX.ProfileBackup.Tests;

public class PlannerTests
{
    /// <summary>
    /// Makes six real folders under p. The remainder test expects the first five to be excluded
    /// from ProfileFolders, and Projects, an ordinary folder, to stay in it.
    /// </summary>
    static UserProfile Profile(Tree t, string name = "dana")
    {
        foreach (var dir in new[] { "AppData", "Desktop", "Documents", ".config", "OneDrive - Sales", "Projects" })
            t.Dir("p/" + dir);
        return new UserProfile { Name = name, Path = t.At("p") };
    }

    /// <summary>
    /// Reduces a plan to its distinct item ids in sorted order, so a test compares what was chosen
    /// regardless of job order or how many jobs one item makes.
    /// </summary>
    static string Items(List<CopyJob> jobs) => string.Join(",", jobs.Select(j => j.ItemId).Distinct().OrderBy(i => i));

    [Fact]
    public void Each_mode_picks_its_catalog_items_and_OST_only_when_asked()
    {
        using var t = new Tree();
        var users = new[] { Profile(t) };

        // Quick mode yields these five items, although Profile made no Downloads, Favorites or
        // Pictures folder.
        Assert.Equal("Desktop,Documents,Downloads,Favorites,Pictures", Items(Planner.Build(users, new BackupOptions { Mode = BackupMode.Quick })));
        var custom = new BackupOptions { Mode = BackupMode.Custom, CustomItems = { "Music", "Public" } };
        Assert.Equal("Music,Public", Items(Planner.Build(users, custom)));
        // With no profiles the plan is empty, even when custom items are named.
        Assert.Empty(Planner.Build(new UserProfile[0], custom));

        Assert.Contains("ProfileFolders", Items(Planner.Build(users, new BackupOptions { Mode = BackupMode.Full })));

        var desktop = Planner.Build(users, new BackupOptions { Mode = BackupMode.Custom, CustomItems = { "Desktop" } });
        Assert.Equal("Desktop", Items(desktop));
        // Without IncludeOst, the Desktop job carries a *.ost file exclusion.
        Assert.Contains("*.ost", desktop[0].ExcludeFiles);
        var ost = Planner.Build(users, new BackupOptions { Mode = BackupMode.Custom, CustomItems = { "Desktop" }, IncludeOst = true });
        // IncludeOst adds a separate OutlookOst item and lifts the *.ost exclusion from every job.
        Assert.Equal("Desktop,OutlookOst", Items(ost));
        Assert.All(ost, j => Assert.DoesNotContain("*.ost", j.ExcludeFiles));
        // Files mode ignores IncludeOst, so only the named item is planned.
        Assert.Equal("Desktop", Items(Planner.Build(users, new BackupOptions { Mode = BackupMode.Files, CustomItems = { "Desktop" }, IncludeOst = true })));
    }

    [Fact]
    public void The_profile_remainder_leaves_out_known_and_plumbing_folders_and_each_user_gets_a_folder()
    {
        using var t = new Tree();
        // The slash in the profile name becomes an underscore in every destination, as Users\A_B
        // shows.
        var user = Profile(t, "A/B");
        user.Folders["Pictures"] = t.Dir("p/Documents/Pictures");

        var jobs = Planner.Build(new[] { user }, new BackupOptions { Mode = BackupMode.Full });

        var rest = jobs.Single(j => j.ItemId == "ProfileFolders");
        Assert.Equal(@"Users\A_B\ProfileFolders", rest.DestRel);
        // The remainder leaves out ntuser* files and the folders that other items or profile
        // plumbing already cover.
        Assert.Contains("ntuser*", rest.ExcludeFiles);
        foreach (var dir in new[] { "AppData", "Desktop", "Documents", ".config", "OneDrive - Sales" })
            Assert.Contains(t.At("p/" + dir), rest.ExcludeDirs);
        Assert.DoesNotContain(t.At("p/Projects"), rest.ExcludeDirs);
        Assert.Equal(@"Users\A_B\Desktop", jobs.Single(j => j.ItemId == "Desktop").DestRel);
        // Pictures lies inside Documents, which copies everything, so it is not copied twice.
        Assert.DoesNotContain(jobs, j => j.ItemId == "Pictures");
    }

    [Fact]
    public void Overlapping_jobs_collapse_and_found_PST_files_make_one_job_a_folder()
    {
        var a = Catalog.Job(null, "A", "/data/x", "x");
        // A source differing only in letter case counts as the same, so this job is dropped and
        // the first one wins.
        var same = Catalog.Job(null, "B", "/DATA/X", "y");
        // A non-recursive job below a's folder is covered by a, which copies everything under it.
        var inside = Catalog.Job(null, "C", "/data/x/y", "y", recurse: false, "*.txt");
        Assert.Equal(new[] { a }, Planner.RemoveOverlaps(new List<CopyJob> { a, same, inside }));
        // Inside a remainder, a job that copies something specific keeps its own job.
        a.IsRemainder = true;
        // The kept jobs stay in the order of the input list.
        Assert.Equal(new[] { a, inside }, Planner.RemoveOverlaps(new List<CopyJob> { a, inside }));

        var mail = Path.Combine(Path.GetTempPath(), "Mail");
        var found = new[] { Path.Combine(mail, "a.pst"), Path.Combine(mail, "b.pst"), Path.Combine(Path.GetTempPath(), "Old", "c.pst") };
        // Three .pst paths in two folders give two jobs, one per folder, with no user.
        var pst = Planner.Build(new UserProfile[0], new BackupOptions { Mode = BackupMode.Full }, found);

        Assert.Equal(2, pst.Count);
        Assert.All(pst, j => { Assert.Equal("PstSearch", j.ItemId); Assert.Null(j.UserName); Assert.StartsWith(@"Other\PST\", j.DestRel); Assert.False(j.Recurse); });
        Assert.Equal(mail, pst[0].Source);
        // The folder's files become exact include names with Recurse off, so nothing else in that
        // folder is copied.
        Assert.Equal(new[] { "a.pst", "b.pst" }, pst[0].Include);
        // With SearchPst off, the found paths are ignored.
        Assert.Empty(Planner.Build(new UserProfile[0], new BackupOptions { Mode = BackupMode.Full, SearchPst = false }, found));
    }
}
