/*
 * Finds earlier backups and names new ones. Find looks for an VELNENEX_Backups folder at the root
 * of each ready drive that is not a CD drive, plus any extra roots given, keeps the folders that
 * BackupInfo.Load accepts, and sorts them newest first. LatestOfThisPc relies on that order to
 * pick a single base backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VELNENEX.ProfileBackup.Core;

// ---------------------------------------------------------------------------
// Locating existing backups - used for the client dropdown and to warn before
// another backup is made on top of one that already exists.
// ---------------------------------------------------------------------------
public static class BackupStore
{
    public const string RootName = "VELNENEX_Backups";

    /// <summary>
    /// Produces client_machine_yyyy-MM-dd_HHmm, with each name passed through Catalog.Safe. A
    /// client that is empty after Safe is dropped together with its underscore. For example, client
    /// "A/B" on PC1 gives "A_B_PC1_" followed by the timestamp.
    /// </summary>
    public static string FolderName(string client, DateTime when) =>
        (Catalog.Safe(client ?? "") is { Length: > 0 } c ? c + "_" : "") +
        Catalog.Safe(Environment.MachineName) + "_" + when.ToString("yyyy-MM-dd_HHmm");

    public static List<FoundBackup> Find(IEnumerable<string> extraRoots = null)
    {
        var roots = new List<string>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.IsReady && drive.DriveType != DriveType.CDRom)
                    roots.Add(Path.Combine(drive.RootDirectory.FullName, RootName));
            }
            catch { }
        }
        if (extraRoots != null) roots.AddRange(extraRoots);

        var found = new List<FoundBackup>();
        // A root given twice with different case is read only once. A root that throws while being
        // read is skipped entirely and does not stop the search.
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!Directory.Exists(root)) continue;

                // Either the backup folder itself, or a folder of them.
                var info = BackupInfo.Load(root);
                if (info != null) { found.Add(new FoundBackup { Folder = root, Info = info }); continue; }

                // Only one level below the root is searched.
                foreach (var dir in Directory.GetDirectories(root))
                {
                    var i = BackupInfo.Load(dir);
                    if (i != null) found.Add(new FoundBackup { Folder = dir, Info = i });
                }
            }
            catch { }
        }
        return found.OrderByDescending(b => b.Info.CreatedTime).ToList();
    }

    /// <summary>The newest backup of THIS computer, if there is one.</summary>
    public static FoundBackup LatestOfThisPc(string baseFolder)
    {
        try
        {
            // Our own disk(s) only - never pick another drive's backup as the increment base.
            var root = Path.Combine(baseFolder, RootName);
            // Find returns newest first, so FirstOrDefault gives the newest match. The result is
            // null when nothing matches or when any step throws.
            return Find(new[] { root })
                .Where(b => b.Info.ComputerName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                            && FileScanner.IsInside(b.Folder, root))
                .FirstOrDefault();
        }
        catch { return null; }
    }
}
