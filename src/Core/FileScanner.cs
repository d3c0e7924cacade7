/*
 * Lists what robocopy will copy for a job, with the same rules as the switches Robocopy.BuildArgs
 * writes: the source's files (and its subfolders' with Recurse), include and exclude patterns,
 * excluded folders, and junctions and links left unfollowed. Also finds files by pattern below a
 * root, lists subfolders, and compares paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace VELNENEX.ProfileBackup.Core;

public static class FileScanner
{
    /// <summary>
    /// Fills Files, RelDirs, SkippedLinks, UnreadableDirs and SourceMissing. RelDirs holds every
    /// folder walked below Source, empty ones included. folder, when given, hears each folder as it
    /// is read.
    /// </summary>
    public static void Scan(CopyJob job, CancellationToken ct, Action<string> folder = null)
    {
        job.Files = new List<ManifestEntry>();
        job.RelDirs = new List<string>();
        job.SkippedLinks = new List<string>();
        job.UnreadableDirs = new List<string>();
        job.SourceMissing = !Native.DirExists(job.Source);
        if (job.SourceMissing) return;

        var include = job.Include.Select(Wildcard).ToList();
        var exclude = job.ExcludeFiles.Select(Wildcard).ToList();
        var pending = new Stack<string>();
        pending.Push("");
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var rel = pending.Pop();
            var dir = Path.Combine(job.Source, rel);
            folder?.Invoke(dir);

            FileSystemInfo[] entries;
            try { entries = new DirectoryInfo(Native.Long(dir)).GetFileSystemInfos(); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                job.UnreadableDirs.Add(dir);
                continue;
            }

            foreach (var e in entries)
            {
                var full = Path.Combine(dir, e.Name);
                var sub = Path.Combine(rel, e.Name);
                if (IsLink(e))
                {
                    job.SkippedLinks.Add(full);
                }
                else if (e is DirectoryInfo)
                {
                    if (!job.Recurse || job.ExcludeDirs.Any(x => IsInside(full, x))) continue;
                    job.RelDirs.Add(sub);
                    pending.Push(sub);
                }
                else if ((include.Count == 0 || include.Any(r => r.IsMatch(e.Name))) && !exclude.Any(r => r.IsMatch(e.Name)))
                {
                    job.Files.Add(new ManifestEntry
                    {
                        Rel = sub,
                        Size = ((FileInfo)e).Length,
                        WriteTicks = e.LastWriteTimeUtc.Ticks,
                        Attributes = (int)e.Attributes,
                    });
                }
            }
        }
    }

    /// <summary>
    /// A junction or symbolic link. OneDrive's files and folders are reparse points of their own
    /// kinds and are read like any other; a reparse point whose kind can't be read counts as a link.
    /// </summary>
    static bool IsLink(FileSystemInfo e)
    {
        if ((e.Attributes & FileAttributes.ReparsePoint) == 0) return false;
        var tag = Native.ReparseTag(e.FullName);
        return tag == 0 || tag == 0xA0000003 || tag == 0xA000000C;
    }

    /// <summary>
    /// Full paths of the files below root whose names match pattern, skipping the excluded and the
    /// unreadable folders. A drive given as "C:" is read from its root.
    /// </summary>
    public static List<string> Find(string root, string pattern, IEnumerable<string> exclude, CancellationToken ct)
    {
        var job = new CopyJob { Source = root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, Include = { pattern }, ExcludeDirs = exclude.ToList() };
        Scan(job, ct);
        return job.Files.Select(f => Path.Combine(job.Source, f.Rel)).ToList();
    }

    /// <summary>The folders directly in path; none when it is missing or can't be read.</summary>
    public static string[] SubDirs(string path)
    {
        try { return Directory.GetDirectories(path); }
        catch { return new string[0]; }
    }

    public static string Norm(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>path is parent itself or lies below it, ignoring case.</summary>
    public static bool IsInside(string path, string parent)
    {
        string p = Norm(path), q = Norm(parent);
        return p.Equals(q, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(q + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Matches a whole file name against a * and ? pattern, ignoring case.</summary>
    public static Regex Wildcard(string pattern) =>
        new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
}
