/*
 * Runs a backup in two phases. First, for each job whose source exists, it launches robocopy with
 * its own temporary log and turns the log reader's file-start, percent and error events into
 * running ProgressInfo reports. It also stores per-file error codes on the manifest entries. Then,
 * only if the destination still exists, it exports Chromium bookmarks and checks every manifest
 * entry against its source by size and optionally SHA-256, tallying the results into a
 * BackupResult that Decide turns into one status. The BackupInfo record is saved as InProgress
 * before any copying and rewritten with the final counts at the end. The _robocopy field is shared
 * by RunRobocopy and KillRobocopy so that a cancel can stop the live process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace VELNENEX.ProfileBackup.Core
{
    /// <summary>
    /// Copies the selected folders to the destination and then checks, file by file, what actually arrived.
    /// A failed backup is worse than none, because it looks done — so the finish line is verification,
    /// not the end of robocopy.
    /// </summary>
    public sealed class BackupEngine
    {
        /// <summary>
        /// The scanned jobs. Their ManifestEntry objects are changed in place (ErrorCode, State,
        /// Note), and the same list object is handed to the result as Jobs.
        /// </summary>
        private readonly List<CopyJob>        _jobs;
        private readonly BackupOptions        _o;
        private readonly string               _folder;
        private readonly IList<UserProfile>   _users;
        private readonly Action<ProgressInfo> _progress;
        /// <summary>
        /// Holds a process only while RunRobocopy is inside its using block; it is null otherwise.
        /// KillRobocopy reads it.
        /// </summary>
        private Process _robocopy;

        public BackupEngine(IList<UserProfile> users, List<CopyJob> scannedJobs, BackupOptions options,
                            string backupFolder, Action<ProgressInfo> progress)
        {
            _users = users; _jobs = scannedJobs; _o = options; _folder = backupFolder;
            // A null callback becomes a no-op, so every report site can call _progress without
            // checking.
            _progress = progress ?? (_ => { });
        }

        public BackupResult Run(CancellationToken ct)
        {
            var r = new BackupResult { Folder = _folder, Started = DateTime.Now, Jobs = _jobs };

            // Directory.CreateDirectory also creates every missing parent, so this makes _folder
            // itself exist before the record is saved into it.
            Directory.CreateDirectory(Native.Long(Path.Combine(_folder, "Reports")));

            // The record goes down first and is updated at the end: a backup still marked InProgress on disk
            // is how we tell the next run that this one did not finish.
            var info = BackupInfo.Load(_folder) ?? new BackupInfo { Created = r.Started.ToString("s") };
            // Load returns null for a missing or unparseable file, so an earlier record (and its
            // Created time) is reused only when it reads back. A null client name is stored as an
            // empty string.
            info.ClientName = _o.ClientName ?? "";
            info.Mode       = _o.Mode.ToString();
            info.Status     = "InProgress";
            info.Users      = _users.Select(u => u.Name).ToList();
            // The per-job summary records the scanned file count and byte total, not what was
            // actually copied.
            info.Jobs       = _jobs.Select(j => new BackupInfo.JobInfo
            {
                User = j.UserName, Item = j.ItemId, Source = j.Source, Dest = j.DestRel,
                Files = j.Files?.Count ?? 0, Bytes = j.Bytes,
            }).ToList();
            // From here until the final save, the file on disk says InProgress.
            info.Save(_folder);

            // Jobs with a missing source are skipped entirely: not copied, not counted in the
            // totals, and not verified.
            var present      = _jobs.Where(j => !j.SourceMissing).ToList();
            // Totals use only Copyable files, so cloud-only placeholders are left out unless
            // DownloadCloudFiles is on, and progress measures the same set.
            var totalBytes   = present.Sum(CopyBytes);
            var totalFiles   = present.Sum(j => j.Files.Count(Copyable));
            long doneBytes   = 0;
            int  doneFiles   = 0;
            long transferred = 0;                       // bytes actually copied, for speed + ETA
            var sw           = Stopwatch.StartNew();
            // Speed survives across jobs and Report calls; while less than a second has elapsed it
            // keeps its last value.
            double speed     = 0;

            try
            {
                foreach (var job in present)
                {
                    // Cancellation is checked here only between jobs; during a job RunRobocopy
                    // watches the token.
                    if (ct.IsCancellationRequested) break;

                    var destAbs = Path.Combine(_folder, job.DestRel);
                    var title   = "מגבה " + PhaseTitle(job);

                    // jobDoneBytes and jobFiles credit files finished within this job. curFile,
                    // curSize and curPct describe the file robocopy is on now and are set by the
                    // reader events below.
                    long jobBytes = CopyBytes(job), jobDoneBytes = 0;
                    int  jobFiles = 0;
                    string curFile = null;
                    long curSize = 0;
                    double curPct = 0;

                    // This local function closes over the loop's locals, so the event handlers and
                    // the poll loop share one view. Example: jobBytes 1000, jobDoneBytes 600,
                    // curSize 200, curPct 50 give jobSoFar = min(1000, 700) = 700. With doneBytes
                    // 5000 and totalBytes 20000, Percent is 28.5.
                    void Report()
                    {
                        // The Min keeps a job from reporting more than its scanned byte total when
                        // files turn out larger than at scan time.
                        var jobSoFar = Math.Min(jobBytes, jobDoneBytes + (long)(curSize * curPct / 100.0));
                        var b = doneBytes + jobSoFar;

                        var secs = sw.Elapsed.TotalSeconds;
                        // transferred grows only as files are reported by the reader, while
                        // doneBytes jumps by the whole jobBytes at job end. Speed therefore
                        // ignores bytes of files robocopy never started.
                        if (secs > 1) speed = (transferred + (long)(curSize * curPct / 100.0)) / secs;

                        // Percent is capped at 99.9 so the copy phase never shows 100 before
                        // verification. ETA is given only above 1024 bytes per second, to avoid
                        // absurd estimates.
                        _progress(new ProgressInfo
                        {
                            Phase       = title,
                            BytesDone   = b,
                            BytesTotal  = totalBytes,
                            Percent     = totalBytes > 0 ? Math.Min(99.9, 100.0 * b / totalBytes) : 0,
                            FilesDone   = doneFiles + jobFiles,
                            FilesTotal  = totalFiles,
                            Speed       = speed,
                            Eta         = speed > 1024 ? TimeSpan.FromSeconds((totalBytes - b) / speed) : null,
                            CurrentFile   = curFile == null ? null : Path.GetFileName(curFile),
                            CurrentFolder = curFile == null ? job.Source : Path.GetDirectoryName(curFile),
                        });
                    }

                    // Manifest files in this job, keyed by full source path, so we can put the error code that
                    // robocopy names onto the right entry.
                    var byFull = job.Files.ToDictionary(f => Path.Combine(job.Source, f.Rel), f => f,
                                                        StringComparer.OrdinalIgnoreCase);

                    // Each job gets a uniquely named log in the temp folder, which is deleted once
                    // the job ends.
                    var log     = Path.Combine(Path.GetTempPath(), "VELNENEX-robocopy-" + Guid.NewGuid().ToString("N") + ".log");
                    // If one path gets several errors, the last code reported wins.
                    var errors  = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                    using (var reader = new RobocopyLogReader(log))
                    {
                        // The start of a new file is treated as the end of the previous one, whose
                        // full size is credited at that moment.
                        reader.FileStarted += (path, size) =>
                        {
                            if (curFile != null)
                            {
                                jobDoneBytes += curSize;
                                transferred  += curSize;
                                jobFiles++;
                            }
                            curFile = path; curSize = size; curPct = 0;
                            Report();
                        };
                        // This only records the value; it appears on screen at the next Report
                        // call from the poll loop.
                        reader.Percent += p => { curPct = p; };
                        reader.Error   += (path, code, _) => { errors[path] = code; };

                        bool cloudOnlyHeavy;
                        // The cloudOnlyHeavy flag only adds a note to the result; the job is still
                        // copied.
                        var args = Robocopy.BuildArgs(job, destAbs, log, _o, out cloudOnlyHeavy);
                        if (cloudOnlyHeavy)
                            r.Notes.Add("ב-" + job.Source + " יש יותר מדי קבצי ענן לרשימת החרגה; קבצים בלי סימון Offline "
                                      + "עלולים לרדת מהענן.");

                        // This first report shows the new job title before the first poll tick.
                        Report();
                        // A return of -1 marks cancellation.
                        var code = RunRobocopy(args, reader, Report, ct);
                        job.ExitCode = code;
                        reader.Finish();

                        // The last file of the job has no following FileStarted event, so it is
                        // credited here, but only if its percent reached 100.
                        if (curFile != null && curPct >= 100) { jobDoneBytes += curSize; transferred += curSize; jobFiles++; curFile = null; }
                    }
                    // A failed delete is ignored; the log stays in the temp folder.
                    try { File.Delete(log); } catch {}

                    // robocopy copied the source folder's attributes onto the destination root, so if the source
                    // was a hidden folder the backup lands inside a hidden folder and the technician never sees it.
                    // A backup has to be findable: the root is never hidden.
                    UnhideRoot(destAbs);

                    // Turn the codes we collected into something that says what happened to each file.
                    foreach (var kv in errors)
                    {
                        // A code whose path is not in the manifest sets no file state but can
                        // still set FatalReason. Only the first fatal description is kept.
                        ManifestEntry f;
                        if (byFull.TryGetValue(kv.Key, out f)) f.ErrorCode = kv.Value;
                        if (ErrorKinds.IsFatalForDestination(kv.Value) && r.FatalReason == null)
                            r.FatalReason = ErrorKinds.Describe(kv.Value);
                    }

                    // Done is false when the cancel arrived during this job.
                    job.Done    = !ct.IsCancellationRequested;
                    // The whole job's bytes count as done even if some files failed, so the next
                    // job's progress starts from the right base.
                    doneBytes  += jobBytes;
                    doneFiles  += job.Files.Count(f => Copyable(f));

                    // If the destination disappeared there is no point in copying the rest.
                    if (!Native.DirExists(_folder))
                    {
                        r.FatalReason = "היעד לא זמין יותר — ייתכן שהדיסק נותק או שהחיבור לרשת נפל.";
                        break;
                    }
                    // A fatal error code also stops the loop after the current job.
                    if (r.FatalReason != null) break;
                }
            }
            finally
            {
                // The finally block makes sure a running robocopy is killed even if an exception
                // leaves the loop.
                KillRobocopy();
            }

            // Without the destination, nothing is exported or verified; a FatalReason set in the
            // loop then makes Decide report Failed.
            if (Native.DirExists(_folder))
            {
                // The exported bookmarks.html is not in any manifest, so it does not change the
                // verification counts.
                ExportBookmarks();
                Verify(r, ct);
            }

            // A cancel still lets Verify run, by size alone from then on, and the run ends Stopped.
            var stopped = ct.IsCancellationRequested;
            r.Finished = DateTime.Now;
            Decide(r, stopped);

            // Only describe a backup to whoever reads this tool if there is a backup to describe.
            if (Native.DirExists(_folder))
            {
                // The record takes the verified totals. Files here counts all manifest files of
                // present jobs, cloud-only ones included.
                info.Finished = r.Finished.ToString("s");
                info.Status   = r.Status.ToString();
                info.Bytes    = r.BytesVerified;
                info.Files    = r.FilesTotal;
                info.Verified = r.Verified;
                info.NotBackedUp = r.NotBackedUp;
                info.CloudOnly   = r.CloudOnly;
                // A failed save is ignored so the reports can still be written; a failed report
                // becomes a note on the result.
                try { info.Save(_folder); } catch {}
                try { Reports.Write(r, info, _o); }
                catch (Exception ex) { r.Notes.Add("יצירת הדוח נכשלה: " + ex.Message); }
            }

            return r;
        }

        public bool LowImpact { get { return _o.LowImpact; } }

        /// <summary>
        /// A cloud-only placeholder counts as copyable only when DownloadCloudFiles is set.
        /// </summary>
        private bool Copyable(ManifestEntry f) { return _o.DownloadCloudFiles || !f.IsCloudOnly; }

        private long CopyBytes(CopyJob j)
        {
            return j.Files.Where(Copyable).Sum(f => f.Size);
        }

        /// <summary>
        /// Falls back to the raw ItemId when Catalog has no matching item. The trailing U+200F
        /// right-to-left mark keeps the Hebrew title in order when the user name is Latin.
        /// </summary>
        private static string PhaseTitle(CopyJob j)
        {
            var item = Catalog.Items.FirstOrDefault(i => i.Id == j.ItemId);
            var name = item?.Title ?? j.ItemId;
            return j.UserName == null ? name : name + " של " + j.UserName + "\u200F";
        }

        /// <summary>
        /// Runs one robocopy process to completion, polling its log and reporting every 250 ms, and
        /// kills it when the token is cancelled.
        /// </summary>
        private int RunRobocopy(string args, RobocopyLogReader reader, Action report, CancellationToken ct)
        {
            // Using the full System32 path means no other robocopy.exe found on PATH is started.
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "robocopy.exe"), args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };

            using (var p = new Process { StartInfo = psi })
            {
                // The console output is noise to us; the log file carries everything. Reading it keeps the
                // pipes from filling up and wedging the process.
                p.OutputDataReceived += (_, __) => { };
                p.ErrorDataReceived  += (_, __) => { };

                p.Start();
                _robocopy = p;
                // Setting the priority can throw if the process has already exited; that case is
                // ignored.
                try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch {}
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                // Each 250 ms timeout polls the log, reports, and checks for a cancel. The process
                // exiting ends the loop.
                while (!p.WaitForExit(250))
                {
                    reader.Poll();
                    report();
                    if (ct.IsCancellationRequested) { KillRobocopy(); break; }
                }
                // The untimed WaitForExit also waits for the redirected output streams to finish
                // reading.
                p.WaitForExit();
                _robocopy = null;
                // A cancel returns -1 instead of robocopy's own exit code.
                return ct.IsCancellationRequested ? -1 : p.ExitCode;
            }
        }

        /// <summary>
        /// Clears only the Hidden and System attributes on the root folder; the contents keep
        /// theirs. Any error is swallowed.
        /// </summary>
        private static void UnhideRoot(string dir)
        {
            try
            {
                var d = Native.Long(dir);
                if (!Directory.Exists(d)) return;
                var a = File.GetAttributes(d);
                var b = a & ~(FileAttributes.Hidden | FileAttributes.System);
                if (b != a) File.SetAttributes(d, b);
            }
            catch {}
        }

        /// <summary>
        /// Waits up to five seconds for the killed process to exit. Errors, such as the process
        /// having already exited, are swallowed.
        /// </summary>
        private void KillRobocopy()
        {
            try { if (_robocopy != null && !_robocopy.HasExited) { _robocopy.Kill(); _robocopy.WaitForExit(5000); } }
            catch {}
        }

        /// <summary>
        /// robocopy copies the bookmarks file verbatim, so the backup would hold Chrome's own JSON rather
        /// than something the customer can read. Exported as an HTML file Chrome and Edge both import.
        /// </summary>
        private void ExportBookmarks()
        {
            // Only Chrome and Edge jobs are handled, using a file named Bookmarks at the job's
            // destination root. Failures are caught per job, so one bad file does not stop the
            // others.
            foreach (var job in _jobs.Where(j => j.ItemId == "Chrome" || j.ItemId == "Edge"))
            {
                var dir     = Path.Combine(_folder, job.DestRel);
                var bookmarks = Path.Combine(dir, "Bookmarks");
                try
                {
                    if (File.Exists(bookmarks))
                        File.WriteAllText(Path.Combine(dir, "bookmarks.html"),
                                          Bookmarks.ChromiumToHtml(File.ReadAllText(bookmarks)));
                }
                catch {}
            }
        }

        /// <summary>
        /// Checks every file that should have been copied. Writes no reports of its own.
        /// </summary>
        private void Verify(BackupResult r, CancellationToken ct)
        {
            // Unlike the progress totals, this list includes cloud-only files, so they appear in
            // FilesTotal and in the per-file results.
            var all = _jobs.Where(j => !j.SourceMissing)
                           .SelectMany(j => j.Files.Select(f => new { Job = j, File = f }))
                           .ToList();

            r.FilesTotal = all.Count;
            r.BytesTotal = all.Sum(x => x.File.Size);
            r.HashChecked = _o.Sha256;

            int seen = 0;
            var sw = Stopwatch.StartNew();
            _progress(new ProgressInfo { Phase = "מאמת את הגיבוי", FilesTotal = all.Count });

            foreach (var x in all)
            {
                // Reports on every 256th file (when seen & 0xFF is 0) or after 300 ms, whichever
                // comes first. This keeps callbacks cheap on large trees.
                if ((++seen & 0xFF) == 0 || sw.ElapsedMilliseconds > 300)
                {
                    sw.Restart();
                    _progress(new ProgressInfo
                    {
                        Phase = "מאמת את הגיבוי", FilesDone = seen, FilesTotal = all.Count,
                        Percent = 100.0 * seen / Math.Max(1, all.Count),
                        CurrentFile = Path.GetFileName(x.File.Rel), CurrentFolder = x.Job.Source,
                    });
                }

                var src = Path.Combine(x.Job.Source, x.File.Rel);
                var dst = Path.Combine(_folder, x.Job.DestRel, x.File.Rel);

                long dstLen, srcLen, srcTicks;
                bool dstHere = Native.TryStat(dst, out dstLen, out _, out _);
                bool srcHere = Native.TryStat(src, out srcLen, out srcTicks, out _);

                // States follow in this order: absent destination, size differs from a live
                // source, size differs from the scanned size when the source is gone, otherwise
                // Verified.
                if (!dstHere)
                {
                    // Distinguish "the source lost the file while we were copying" from "it never arrived".
                    if (!srcHere)                                          { x.File.State = FileState.SourceGone;   }
                    else if (x.File.IsCloudOnly && !_o.DownloadCloudFiles)  { x.File.State = FileState.CloudOnly;   }
                    else                                                   { x.File.State = x.File.ErrorCode != 0 ? FileState.Failed : FileState.Missing; }
                }
                else if (srcHere && dstLen != srcLen)
                {
                    // The file grew or shrank while it was being copied — the destination holds whatever was
                    // there at that moment, which is valid as far as size goes. Note, not an error.
                    if (srcTicks != x.File.WriteTicks && dstLen == x.File.Size)
                    {
                        x.File.State = FileState.Verified;
                        x.File.Note  = "השתנה במהלך הגיבוי — נשמרה הגרסה שהייתה בזמן ההעתקה";
                    }
                    else
                    {
                        x.File.State = FileState.SizeMismatch;
                    }
                }
                else if (!srcHere && dstLen != x.File.Size)
                {
                    x.File.State = FileState.SizeMismatch;
                }
                else
                {
                    x.File.State = FileState.Verified;
                }

                // Optional hash compare for the files that matter — catches silent corruption.
                // This is the only place verification reacts to cancellation: it hashes no more.
                if (x.File.State == FileState.Verified && _o.Sha256 && srcHere && !ct.IsCancellationRequested
                    && !(x.File.IsCloudOnly && !_o.DownloadCloudFiles) && x.File.Note == null)
                {
                    if (!SameHash(src, dst))
                    {
                        x.File.State = FileState.SizeMismatch;
                        x.File.Note  = "תוכן הקובץ ביעד שונה מהמקור (SHA-256)";
                    }
                }

                // Verified adds the destination's length. CloudOnly adds the scanned size.
                // SourceGone is a problem but not counted in NotBackedUp. Missing, Failed and
                // SizeMismatch all fall under NotBackedUp.
                switch (x.File.State)
                {
                    case FileState.Verified:
                        r.Verified++; r.BytesVerified += dstLen;
                        break;
                    case FileState.CloudOnly:
                        r.CloudOnly++; r.CloudOnlyBytes += x.File.Size;
                        r.Problems.Add(new Problem { Job = x.Job, File = x.File });
                        break;
                    case FileState.SourceGone:
                        r.SourceGone++;
                        r.Problems.Add(new Problem { Job = x.Job, File = x.File });
                        break;
                    default:
                        r.NotBackedUp++;
                        r.Problems.Add(new Problem { Job = x.Job, File = x.File });
                        break;
                }
            }

            // Folders that should exist even when empty.
            foreach (var job in _jobs.Where(j => !j.SourceMissing))
            {
                // Each scanned folder path must exist at the destination even if it is empty.
                // Folders the scan could not read are passed straight into the result.
                foreach (var rel in job.RelDirs)
                    if (!Native.DirExists(Path.Combine(_folder, job.DestRel, rel))) r.DirsMissing++;
                r.UnreadableDirs.AddRange(job.UnreadableDirs);
            }
        }

        /// <summary>
        /// Any error while opening or reading either file returns false, so an unreadable file is
        /// treated as a mismatch. The source is opened with ReadWrite and Delete sharing so files
        /// held open elsewhere can still be read. One SHA256 instance serves both files because
        /// ComputeHash starts fresh each call.
        /// </summary>
        public static bool SameHash(string a, string b)
        {
            try
            {
                using (var sha = SHA256.Create())
                {
                    byte[] ha, hb;
                    using (var f = new FileStream(Native.Long(a), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        ha = sha.ComputeHash(f);
                    using (var f = new FileStream(Native.Long(b), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        hb = sha.ComputeHash(f);
                    return ha.SequenceEqual(hb);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The rule the whole product rests on: never say "complete" when something is missing, and never say
        /// "failed" when every file is there.
        /// </summary>
        public static void Decide(BackupResult r, bool stopped)
        {
            // The order of checks matters: stopped beats everything, then fatal or nothing
            // verified, then fully clean, otherwise partial. Example: 500 files with 498 verified
            // and 2 cloud-only gives Partial. SourceGone is not tested, so files deleted from the
            // source during the backup still allow Success.
            if (stopped)
            {
                r.Status = BackupStatus.Stopped;
                r.Headline = "הגיבוי נעצר";
                r.Explanation = "מה שהועתק נשמר. אפשר להמשיך מאותה נקודה — רק הקבצים החסרים יועתקו.";
                return;
            }
            // With FilesTotal 0 and no FatalReason this test fails, so an empty selection ends as
            // Success with a count of zero.
            if (r.FatalReason != null || (r.Verified == 0 && r.FilesTotal > 0))
            {
                r.Status = BackupStatus.Failed;
                r.Headline = "הגיבוי נכשל";
                r.Explanation = r.FatalReason ?? "אף קובץ לא אומת ביעד.";
                return;
            }
            if (r.NotBackedUp == 0 && r.CloudOnly == 0 && r.UnreadableDirs.Count == 0 && r.DirsMissing == 0)
            {
                r.Status = BackupStatus.Success;
                r.Headline = "הגיבוי הושלם ואומת";
                r.Explanation = "כל " + Fmt.Num(r.Verified) + " הקבצים נמצאו ביעד בגודל הנכון" +
                                (r.HashChecked ? " ותוכנם נבדק ב-SHA-256" : "") + ".";
                return;
            }

            r.Status = BackupStatus.Partial;
            r.Headline = "הגיבוי הושלם עם אזהרות";
            var parts = new List<string>();
            if (r.NotBackedUp > 0)   parts.Add(Fmt.Num(r.NotBackedUp) + " קבצים לא גובו");
            if (r.CloudOnly > 0)     parts.Add(Fmt.Num(r.CloudOnly) + " קבצים נמצאים רק בענן ולא הורדו");
            if (r.UnreadableDirs.Count > 0) parts.Add(r.UnreadableDirs.Count + " תיקיות לא נגישות");
            if (r.DirsMissing > 0)   parts.Add(r.DirsMissing + " תיקיות חסרות ביעד");
            // U+200F marks around the separator keep the number-and-text parts in right-to-left
            // order.
            r.Explanation = string.Join("\u200F · \u200F", parts) + ". הפירוט בדוח.";
        }
    }
}
