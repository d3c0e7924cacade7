/*
 * Finds the places a backup can go (the ready drives, and folders picked by hand), reads their free
 * space, and checks a destination against a plan before a backup starts: room enough, no file too
 * large for FAT32, a folder that takes a file, and a note when it shares a drive with a source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VELNENEX.ProfileBackup.Core;

/// <summary>What Validate found: errors block the backup, warnings only inform.</summary>
public sealed class DestinationCheck
{
    public List<string> Errors = new();
    public List<string> Warnings = new();
    public bool Ok => Errors.Count == 0;
}

public static class Destinations
{
    /// <summary>
    /// The ready drives, removable as External, fixed as Internal and network as Network, then each
    /// extra folder as ForFolder describes it.
    /// </summary>
    public static List<Destination> Detect(IEnumerable<string> extraFolders = null)
    {
        var list = new List<Destination>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady) continue;
                DestKind kind;
                if (d.DriveType == DriveType.Removable) kind = DestKind.External;
                else if (d.DriveType == DriveType.Fixed) kind = DestKind.Internal;
                else if (d.DriveType == DriveType.Network) kind = DestKind.Network;
                else continue;
                list.Add(new Destination
                {
                    Kind = kind, Path = d.RootDirectory.FullName, Label = d.VolumeLabel,
                    FileSystem = d.DriveFormat, Total = d.TotalSize, Free = d.AvailableFreeSpace,
                });
            }
            catch { }
        }
        if (extraFolders != null) list.AddRange(extraFolders.Select(ForFolder));
        return list;
    }

    /// <summary>
    /// Network for a UNC path or a folder on a network drive, Cloud for a folder inside the user's
    /// OneDrive, else Folder; with its drive's figures where they can be read.
    /// </summary>
    public static Destination ForFolder(string path)
    {
        var dest = new Destination { Path = path, Kind = DestKind.Folder };
        DriveInfo drive = null;
        try
        {
            drive = new DriveInfo(Root(path));
            dest.Label = drive.VolumeLabel;
            dest.FileSystem = drive.DriveFormat;
            dest.Total = drive.TotalSize;
            dest.Free = drive.AvailableFreeSpace;
        }
        catch { }

        var oneDrive = new[] { "OneDrive", "OneDriveCommercial" }.Select(Environment.GetEnvironmentVariable);
        if (path.StartsWith(@"\\") || drive?.DriveType == DriveType.Network)
            dest.Kind = DestKind.Network;
        else if (oneDrive.Any(o => !string.IsNullOrEmpty(o) && FileScanner.IsInside(path, o)))
        {
            dest.Kind = DestKind.Cloud;
            dest.Provider = "OneDrive";
        }
        return dest;
    }

    /// <summary>
    /// Checks path before a backup of plan that needs neededBytes. With final, the folder itself is
    /// created and must take a file.
    /// </summary>
    public static DestinationCheck Validate(string path, List<CopyJob> plan, long neededBytes, string fileSystem, bool final)
    {
        var check = new DestinationCheck();
        if (TryFree(path, out var free, out _) && free < neededBytes)
            check.Errors.Add($"אין מספיק מקום ביעד: נדרש {Fmt.Size(neededBytes)}, פנוי {Fmt.Size(free)}.");

        var files = plan.Where(j => !j.SourceMissing && j.Files != null).SelectMany(j => j.Files);
        if (string.Equals(fileSystem, "FAT32", StringComparison.OrdinalIgnoreCase) && files.Any(f => f.Size >= 4L * 1024 * 1024 * 1024))
            check.Errors.Add(ErrorKinds.Describe(223) + " — יש לבחור דיסק NTFS או exFAT.");

        if (final)
        {
            try
            {
                Directory.CreateDirectory(Native.Long(path));
                var probe = Path.Combine(path, "write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(Native.Long(probe), "");
                File.Delete(Native.Long(probe));
            }
            catch (Exception ex) { check.Errors.Add("לא ניתן לכתוב ליעד: " + ex.Message); }
        }

        if (plan.Any(j => !j.SourceMissing && SameDrive(j.Source, path)))
            check.Warnings.Add("היעד נמצא על אותו דיסק שממנו מגבים — גיבוי כזה לא יגן על הקבצים אם הדיסק יתקלקל.");
        return check;
    }

    static bool SameDrive(string a, string b)
    {
        try { return string.Equals(Root(a), Root(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    static string Root(string path) => Path.GetPathRoot(Path.GetFullPath(path));

    /// <summary>The free and total bytes of the drive that holds root; false when it can't be read.</summary>
    public static bool TryFree(string root, out long free, out long total)
    {
        free = total = 0;
        try
        {
            var d = new DriveInfo(Root(root));
            if (!d.IsReady) return false;
            free = d.AvailableFreeSpace;
            total = d.TotalSize;
            return true;
        }
        catch { return false; }
    }
}
