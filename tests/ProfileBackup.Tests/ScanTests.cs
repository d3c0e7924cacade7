/*
 * Checks that Planner.Scan fills each CopyJob with the files and folders robocopy would copy, and
 * how Destinations judges and lists targets. Scan honours include patterns, excluded files and
 * folders, recursion and a missing source. The plan given to Validate is scanned first, so its
 * file sizes are known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VELNENEX.ProfileBackup.Core;
using Xunit;

namespace VELNENEX.ProfileBackup.Tests;

public class ScanTests
{
    /// <summary>
    /// Sorts with '/' separators, so the expected lists read the same whatever separator the paths
    /// use.
    /// </summary>
    static string Sorted(IEnumerable<string> items) => string.Join(",", items.Select(i => i.Replace('\\', '/')).OrderBy(i => i));

    [Fact]
    public void Scan_lists_what_robocopy_will_copy()
    {
        using var t = new Tree();
        t.File("src/a.txt");
        t.File("src/~$a.docx");
        t.File("src/sub/b.txt");
        t.Dir("src/empty");
        t.File("src/skip/c.txt");
        t.File("src/skip/deeper/d.txt");
        // The upper-case extension shows the *.pst pattern matching regardless of case.
        t.File("src/x.PST");
        t.File("src/sub/y.pst");

        var all = Catalog.Job(null, "Test", t.At("src"), "all");
        all.ExcludeFiles.Add("~$*");
        all.ExcludeDirs.Add(t.At("src/skip"));
        var pst = Catalog.Job(null, "Test", t.At("src"), "pst", recurse: false, "*.pst");
        var missing = Catalog.Job(null, "Test", t.At("nothing"), "missing");
        Planner.Scan(new List<CopyJob> { all, pst, missing }, null, CancellationToken.None);

        // ~$a.docx and all of skip, including its deeper folder, are left out.
        Assert.Equal("a.txt,sub/b.txt,sub/y.pst,x.PST", Sorted(all.Files.Select(f => f.Rel)));
        // RelDirs lists the folders, empty ones included, minus the excluded one.
        Assert.Equal("empty,sub", Sorted(all.RelDirs));
        Assert.Equal(new FileInfo(t.At("src/a.txt")).LastWriteTimeUtc.Ticks, all.Files.First(f => f.Rel == "a.txt").WriteTicks);
        // Tree writes "data" by default, which is 4 bytes.
        Assert.Equal(4, all.Files.First(f => f.Rel == "a.txt").Size);

        // The non-recursive pst job finds x.PST but not sub/y.pst, and lists no folders.
        Assert.Equal("x.PST", Sorted(pst.Files.Select(f => f.Rel)));
        Assert.Empty(pst.RelDirs);

        // A missing source is flagged, and every list is empty rather than null.
        Assert.True(missing.SourceMissing);
        Assert.Empty(missing.Files);
        Assert.Empty(missing.RelDirs);
        Assert.Empty(missing.SkippedLinks);
        Assert.Empty(missing.UnreadableDirs);

        // A token canceled beforehand stops the scan with OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() => FileScanner.Scan(all, new CancellationToken(true)));
    }

    [Fact]
    public void Validate_blocks_too_little_space_and_a_4GB_file_on_FAT32()
    {
        using var t = new Tree();
        t.File("src/small.txt");
        // 4L << 30 is 4,294,967,296 bytes, one more than the largest file FAT32 can hold;
        // SetLength sets the size without writing the data.
        using (var big = File.Create(t.At("src/big.iso"))) big.SetLength(4L << 30);
        var plan = new List<CopyJob> { Catalog.Job(null, "Test", t.At("src"), "d") };
        Planner.Scan(plan, null, CancellationToken.None);
        var dest = t.At("dest/backup");

        // With NTFS and a small third argument, validation passes and creates the destination
        // folder but leaves no file in it.
        var fine = Destinations.Validate(dest, plan, 1, "NTFS", true);
        Assert.True(fine.Ok);
        Assert.True(Directory.Exists(dest));
        Assert.Empty(Directory.GetFiles(dest));

        // long.MaxValue as the third argument yields the single space error.
        var full = Destinations.Validate(dest, plan, long.MaxValue, "NTFS", false);
        Assert.StartsWith("אין מספיק מקום", Assert.Single(full.Errors));

        var fat = Destinations.Validate(dest, plan, 1, "FAT32", false);
        // On FAT32 the 4 GiB file gives one error, holding the text for kind 223.
        Assert.Contains(ErrorKinds.Describe(223), Assert.Single(fat.Errors));
    }

    [Fact]
    public void Destinations_lists_the_ready_drives_and_tells_what_a_picked_folder_is()
    {
        using var t = new Tree();
        // Detect takes extra folders, which come after the drives in the list.
        var list = Destinations.Detect(new[] { t.Root });

        Assert.Contains(list, d => d.Kind == DestKind.Internal && d.Total > 0 && d.Free > 0);
        var picked = list.Last();
        Assert.Equal((DestKind.Folder, t.Root), (picked.Kind, picked.Path));
        Assert.True(picked.Total > 0);

        // Points the cloud-folder environment variable at a tree folder, so a folder beneath it is
        // classed as Cloud. It is cleared in finally so other tests see no change.
        Environment.SetEnvironmentVariable("OneDrive", t.Dir("OneDrive"));
        try
        {
            var cloud = Destinations.ForFolder(t.At("OneDrive/Backups"));
            Assert.Equal((DestKind.Cloud, "OneDrive"), (cloud.Kind, cloud.Provider));
        }
        finally { Environment.SetEnvironmentVariable("OneDrive", null); }
    }
}
