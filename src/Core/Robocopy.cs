/*
 * Turns one copy job and the backup options into a single robocopy argument string, and maps
 * robocopy's exit code to bit flags and a Hebrew message. BuildArgs writes the fixed switches
 * first and the exclusions after them. The per-file list of cloud and skipped-link paths is added
 * only if the whole line, including the /XD list, stays under MaxCommandLine. The out flag tells
 * the caller when cloud paths had to be left out. Q quotes every path that goes on the line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace VELNENEX.ProfileBackup.Core;

/// <summary>עטיפת Robocopy — בניית פקודה ופירוש קוד היציאה.</summary>
public static class Robocopy
{
    /// <summary>קוד יציאה הוא ביטים, לא בחירה.</summary>
    [Flags]
    public enum Exit
    {
        None = 0,
        Copied = 1,
        Extra = 2,
        Mismatch = 4,
        Failed = 8,
        Fatal = 16
    }

    /// <summary>
    /// בניית שורת הפקודה. קבצי ענן ברשימת /XF מושמטים אם השורה ארוכה מדי.
    /// </summary>
    public static string BuildArgs(
        CopyJob job, string dest, string logFile, BackupOptions o, out bool cloudListDropped)
    {
        // Source and destination come first as robocopy's positional arguments. The include
        // patterns follow as more positional file filters.
        var sb = new StringBuilder();
        sb.Append(Q(job.Source)).Append(' ').Append(Q(dest));

        foreach (var inc in job.Include)
            sb.Append(' ').Append(Q(inc));
        // Without /E only the top level of Source is copied.
        if (job.Recurse)
            sb.Append(" /E");

        sb.Append(" /COPY:DAT /DCOPY:T");
        sb.Append(" /R:2 /W:3");
        sb.Append(" /FFT /DST");
        sb.Append(" /XX");                 // לא למחוק ביעד
        sb.Append(" /FP /BYTES /NDL /NJH /NJS /TBD");

        if (o.LowImpact)
            sb.Append(" /IPG:4");

        // XA:O — דילוג על קבצים במצב Offline (placeholders של הענן)
        if (!o.DownloadCloudFiles)
            sb.Append(" /XA:O");

        sb.Append(" /UNILOG:").Append(Q(logFile));

        var skippedLink = job.SkippedLinks ?? new List<string>();

        // Combined excluded directories: /XD exclusions + the junctions and links the scan skipped
        var allXd = job.ExcludeDirs.Concat(skippedLink).ToList();

        // /XF by pattern: ExcludeFiles
        if (job.ExcludeFiles.Count > 0)
            sb.Append(" /XF ").Append(string.Join(" ", job.ExcludeFiles.Select(Q)));

        var cloud = new List<string>();
        if (!o.DownloadCloudFiles && job.Files != null)
            cloud = job.Files.Where(f => f.IsCloudOnly && (f.Attributes & (int)FileAttributes.Offline) == 0) // FILE_ATTRIBUTE_OFFLINE כבר מכוסה ב-/XA:O
                             .Select(f => Path.Combine(job.Source, f.Rel)).ToList();

        // Build the list here and add it later once we know whether we'll fit.
        cloudListDropped = false;
        var cloudSb = new StringBuilder();
        // If there are only skipped links and the line is too long, they are left out and
        // cloudListDropped stays false, because the flag reflects cloud paths only.
        if (cloud.Count > 0 || skippedLink.Count > 0)
        {
            // Any /XF patterns already written are the last text in sb, so these paths just extend
            // that same list. Only when there are none does the list need its own switch.
            if (job.ExcludeFiles.Count == 0)
                cloudSb.Append(" /XF");
            foreach (var p in cloud.Concat(skippedLink))
                cloudSb.Append(' ').Append(Q(p));
        }

        // The +3 accounts for the space + quotes around each pattern in the final /XD list.
        if (sb.Length + cloudSb.Length + allXd.Sum(d => d.Length + 3) < MaxCommandLine)
            sb.Append(cloudSb);
        else
            cloudListDropped = cloud.Count > 0;

        // /XD is written after the length check and was counted in it, so it is always present
        // even when the cloud list is dropped.
        if (allXd.Count > 0)
            sb.Append(" /XD ").Append(string.Join(" ", allXd.Select(Q)));

        return sb.ToString();
    }

    /// <summary>
    /// The limit is compared against the length of the argument string alone, in characters.
    /// </summary>
    public const int MaxCommandLine = 30_000;

    /// <summary>
    /// A trailing backslash is doubled so it cannot escape the closing quote. For example, C:\
    /// becomes "C:\\".
    /// </summary>
    public static string Q(string s) => "\"" + (s.EndsWith("\\") ? s + "\\" : s) + "\"";

    /// <summary>
    /// Negative codes mean robocopy never produced an exit code and are treated as Fatal. Any other
    /// value is cast bit for bit.
    /// </summary>
    public static Exit Interpret(int code) => code < 0 ? Exit.Fatal : (Exit)code;

    /// <summary>
    /// Flags are checked from most to least severe. Code 9 gives the Failed text, and code 3
    /// (Copied|Extra) gives the Copied text. Code 2 (Extra only) falls through to the no-changes
    /// text.
    /// </summary>
    public static string Describe(int code) => code < 0 ? "Robocopy לא רץ" : Interpret(code) switch
    {
        var e when (e & Exit.Fatal) != 0 => "שגיאה חמורה — ההעתקה לא בוצעה (יעד או מקור לא זמינים)",
        var e when (e & Exit.Failed) != 0 => "חלק מהקבצים לא הועתקו",
        var e when (e & Exit.Mismatch) != 0 => "נמצאו אי-התאמות",
        var e when (e & Exit.Copied) != 0 => "הועתקו קבצים",
        _ => "אין שינויים — הכל כבר קיים ביעד"
    };
}
