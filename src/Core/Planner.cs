/*
 * Builds the backup plan. Build turns the selected catalog items into copy jobs, one set per user
 * or one set for the whole machine, and adds a job for each folder of found PST files. It then
 * removes overlapping jobs and adds the common exclusions and a per-user destination prefix.
 * SearchPst produces the PST list that Build takes, and Scan fills each planned job with its file
 * listing after Build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VELNENEX.ProfileBackup.Core
{
    /// <summary>Turns source locations + options into a list of copy jobs.</summary>
    public static class Planner
    {
        public static List<CopyJob> Build(IList<UserProfile> users, BackupOptions o,
                                          IList<string> pstFound = null)
        {
            var jobs = new List<CopyJob>();

            foreach (var item in Catalog.Items)
            {
                // The OutlookOst item is also taken when OST backup is turned on, except in Files
                // mode, even if the item itself is not selected.
                bool included = o.Includes(item) || (item.Id == "OutlookOst" && o.IncludeOst && o.Mode != BackupMode.Files);
                if (!included) continue;

                if (item.PerUser)
                {
                    // Per-user items give one batch of jobs per profile. Machine-wide items are
                    // added once, and only when at least one user is given, so an empty user list
                    // yields no catalog jobs (PST jobs can still be added).
                    foreach (var u in users)
                        jobs.AddRange(item.Jobs(u));
                }
                else if (users.Count > 0)
                {
                    jobs.AddRange(item.Jobs(null));
                }
            }

            // PST jobs need all three: a search result passed in, the PstSearch item selected and
            // the SearchPst option on.
            if (pstFound != null && o.Includes(Catalog.Get("PstSearch")) && o.SearchPst)
                jobs.AddRange(PstJobs(pstFound));

            jobs = RemoveOverlaps(jobs);

            // Office lock files and thumbnail caches are recreated, so there is
            // no worth in backing them up.
            foreach (var j in jobs)
            {
                j.ExcludeFiles.Add("~$*");
                j.ExcludeFiles.Add("Thumbs.db");
                // OST files are excluded from every job unless OST backup is on; the OutlookOst
                // job keeps them either way.
                if (!o.IncludeOst && j.ItemId != "OutlookOst")
                    j.ExcludeFiles.Add("*.ost");

                // Only per-user jobs get the Users\<safe name>\ prefix, which keeps each user's
                // tree apart. The prefix is added after overlap removal, so the earlier
                // comparisons see the destinations as created.
                if (j.UserName != null)
                    j.DestRel = @"Users\" + Catalog.Safe(j.UserName) + @"\" + j.DestRel;
            }
            return jobs;
        }

        #region Remainder resolution

        /// <summary>
        /// No folder gets backed up twice, but none are lost either.
        /// Jobs that copy *everything* (AppData) own their tree outright: anything more
        /// specific (Outlook Templates inside Roaming) is removed from the walk rather
        /// than copied a second time. Jobs that copy something specific (Documents) each
        /// win only their own files back, and the AppData job becomes a remainder that
        /// takes whatever is left (Adobe and every other app that never had its own row).
        /// </summary>
        public static List<CopyJob> RemoveOverlaps(List<CopyJob> input)
        {
            // Two jobs are duplicates when they have the same key for the same user, compared
            // ignoring case; the first one in input order is kept.
            var unique = new List<CopyJob>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var j in input)
                if (seen.Add(j.Key + "|" + j.UserName))
                    unique.Add(j);

            // Each remainder job gets, as excluded directories, the sources of the other
            // copy-everything jobs that lie strictly inside its tree. Its walk then skips those
            // folders instead of copying them a second time.
            foreach (var r in unique.Where(j => j.IsRemainder))
                foreach (var j in unique)
                    if (!ReferenceEquals(j, r) && j.CopiesEverything && !Same(j.Source, r.Source)
                        && FileScanner.IsInside(j.Source, r.Source)
                        && !r.ExcludeDirs.Contains(j.Source, StringComparer.OrdinalIgnoreCase))
                        r.ExcludeDirs.Add(j.Source);

            var output = new List<CopyJob>();
            // Each job is checked against every other deduplicated job, including jobs that are
            // dropped themselves. Only a parent that copies everything and contains the job's
            // source can cause the drop.
            for (int i = 0; i < unique.Count; i++)
            {
                var j = unique[i];
                bool drop = false;

                for (int k = 0; k < unique.Count && !drop; k++)
                {
                    if (k == i) continue;
                    var p = unique[k];
                    if (!p.CopiesEverything || !FileScanner.IsInside(j.Source, p.Source)) continue;
                    if (p.ExcludeDirs.Any(x => FileScanner.IsInside(j.Source, x))) continue;   // parent doesn't cover it

                    // With equal sources, take two plain copy-everything jobs at positions 0 and
                    // 2: at i=2, k=0 the earlier one wins and job 2 is dropped; at i=0, k=2 the
                    // k<i test fails, so job 0 is kept. When the source is strictly inside the
                    // parent, the child is kept only if the parent is a remainder and the child is
                    // a specific job that copies only its own files back.
                    if (Same(p.Source, j.Source))
                        // Duplicates: prefer a plain everything-job over a remainder, else the earlier one.
                        drop = !j.CopiesEverything || (j.IsRemainder && !p.IsRemainder) || (j.IsRemainder == p.IsRemainder && k < i);
                    else
                        drop = !p.IsRemainder || j.CopiesEverything || j.IsRemainder;   // child covered by parent
                }

                if (!drop) output.Add(j);
            }
            return output;
        }

        private static bool Same(string a, string b) => FileScanner.Norm(a).Equals(FileScanner.Norm(b), StringComparison.OrdinalIgnoreCase);

        #endregion

        #region PST (drive-wide, not "per user")

        /// <summary>
        /// Makes one job per directory that holds PST files, grouped ignoring case, and each job
        /// lists only those file names. The destination copies the path under Other\PST:
        /// D:\Mail\Old becomes Other\PST\D\Mail\Old, and \\host\share becomes Other\PST\host\share.
        /// </summary>
        private static IEnumerable<CopyJob> PstJobs(IList<string> files) =>
            files.GroupBy(f => Path.GetDirectoryName(f), StringComparer.OrdinalIgnoreCase)
                 .Select(g =>
                 {
                     string dir = g.Key.TrimEnd('\\');
                     string rel = dir.Length >= 2 && dir[1] == ':' ? dir.Substring(0, 1) + dir.Substring(2)
                                : dir.TrimStart('\\');
                     return Catalog.Job(null, "PstSearch", dir, @"Other\PST\" + rel.Trim('\\'), false,
                                        g.Select(Path.GetFileName).ToArray());
                 });

        /// <summary>Searches fixed drives for PST files, skipping system, install and profile folders.</summary>
        public static List<string> SearchPst(string destination, System.Threading.CancellationToken ct)
        {
            // If the key is missing or the registry read fails, profilesDir stays null and is then
            // simply not excluded.
            string profilesDir = null;
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                    profilesDir = Environment.ExpandEnvironmentVariables(k?.GetValue("ProfilesDirectory") as string ?? "");
            }
            catch { }

            var all = new List<string>();
            foreach (var d in DriveInfo.GetDrives())
            {
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                // The trailing backslash is removed, so C:\ becomes C: and the entries below read
                // C:\Windows and so on.
                string root = d.RootDirectory.FullName.TrimEnd('\\');

                var exclude = new List<string>
                {
                    root + @"\Windows",  root + @"\Program Files",  root + @"\Program Files (x86)",
                    root + @"\ProgramData",  root + @"\$Recycle.Bin",  root + @"\System Volume Information",
                    root + @"\Recovery",  root + @"\$WinREAgent",  root + @"\Users",  root + @"\" + BackupStore.RootName
                };
                if (!string.IsNullOrEmpty(profilesDir)) exclude.Add(profilesDir);
                // The backup destination is excluded, so output from earlier runs is not picked up
                // as stray PST files.
                if (!string.IsNullOrEmpty(destination)) exclude.Add(destination);

                all.AddRange(FileScanner.Find(root, "*.pst", exclude, ct));
            }
            return all;
        }
        #endregion

        #region Scanning (measure sources, no copying)

        /// <summary>
        /// Fill in Files/RelDirs for every job. Cancellable between jobs.
        /// A cache keyed by job key lets jobs already scanned be reused without
        /// walking their source again.
        /// </summary>
        public static void Scan(List<CopyJob> jobs, Dictionary<string, CopyJob> cache, System.Threading.CancellationToken ct, Action<string> status = null)
        {
            foreach (var j in jobs)
            {
                // Cancellation is checked here only between jobs; a walk already under way depends
                // on the token passed to FileScanner.Scan.
                ct.ThrowIfCancellationRequested();
                if (cache != null && cache.TryGetValue(j.Key, out var prev))
                {
                    // On a cache hit this job gets new copies of each file entry, so changing its
                    // entries leaves the cached job untouched. The other fields are assigned
                    // straight from the cached job.
                    j.Files = prev.Files.Select(f => new ManifestEntry { Rel = f.Rel, Size = f.Size, WriteTicks = f.WriteTicks, Attributes = f.Attributes }).ToList();
                    j.RelDirs = prev.RelDirs;
                    j.SkippedLinks = prev.SkippedLinks; j.UnreadableDirs = prev.UnreadableDirs;
                    j.SourceMissing = prev.SourceMissing;
                    continue;
                }
                // Status is reported only for jobs that are actually walked, not for cache hits.
                // The scanned job itself becomes the cache entry for its key.
                status?.Invoke(j.Source);
                FileScanner.Scan(j, ct, null); if (cache != null) cache[j.Key] = j;
            }
        }
        #endregion
    }
}
