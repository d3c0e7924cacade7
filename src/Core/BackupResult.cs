/*
 * Plain data carriers shared between the engine and its callers. ProgressInfo is the snapshot sent
 * to the progress callback. Problem pairs a job with one manifest entry that did not verify.
 * BackupResult gathers the counts, lists and texts filled in by Run, Verify and Decide.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VELNENEX.ProfileBackup.Core
{
    public sealed class ProgressInfo
    {
        public string    Phase;
        public double    Percent;
        public long      BytesDone, BytesTotal;
        public int       FilesDone, FilesTotal;
        public double    Speed;
        public TimeSpan? Eta;
        public string    CurrentFile;
        public string    CurrentFolder;
    }

    public sealed class Problem
    {
        public CopyJob       Job;
        public ManifestEntry File;

        /// <summary>
        /// Rebuilds the full source path from the job's source root and the entry's relative path.
        /// </summary>
        public string SourcePath { get { return Path.Combine(Job.Source, File.Rel); } }

        /// <summary>
        /// A note wins first. Otherwise a nonzero robocopy code is described, and failing that the
        /// state text is used. A Verified entry without a note yields an empty string.
        /// </summary>
        public string Reason
        {
            get
            {
                return File.Note
                    ?? (File.ErrorCode == 0 ? StateText(File.State) : ErrorKinds.Describe(File.ErrorCode));
            }
        }

        public static string StateText(FileState s)
        {
            switch (s)
            {
                case FileState.CloudOnly:    return "קיים רק בענן (OneDrive) — לא הורד";
                case FileState.Missing:      return "לא הועתק";
                case FileState.SizeMismatch: return "הגודל ביעד שונה מהמקור";
                case FileState.Failed:       return "ההעתקה נכשלה";
                case FileState.SourceGone:   return "נמחק מהמקור במהלך הגיבוי";
                default:                     return "";
            }
        }
    }

    public sealed class BackupResult
    {
        public BackupStatus Status;
        public string       Folder;
        public string       Headline;
        public string       Explanation;
        public DateTime     Started, Finished;
        /// <summary>
        /// This is meaningful only after Run has set Finished.
        /// </summary>
        public TimeSpan     Duration { get { return Finished - Started; } }

        public int  FilesTotal, Verified, CloudOnly, NotBackedUp, SourceGone, DirsMissing;
        public long BytesTotal, BytesVerified, CloudOnlyBytes;
        public bool HashChecked;

        public string FatalReason;                 // why the run could not finish at all

        public List<CopyJob>  Jobs;
        public List<Problem>  Problems = new List<Problem>();
        public List<string>   UnreadableDirs = new List<string>();
        public List<string>   Notes = new List<string>();

        public string ReportHtml, ReportJson, ErrorsLog, ManifestCsv;
    }
}
