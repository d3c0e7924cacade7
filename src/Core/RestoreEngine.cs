/*
 * Carries out a planned restore: goes through every file Analyze put in the given categories,
 * copies it as its action and the conflict policy require, then registers any restored fonts and
 * writes an HTML report. Outcomes are stored on each RestoreFile (Ok, Result) and totalled in a
 * RestoreResult, which also carries the report path and the folder holding replaced files. A file
 * that throws is recorded as a problem and the loop moves on. Cancellation stops before the next
 * file, but fonts are still registered and the report is still written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace VELNENEX.ProfileBackup.Core
{
    public static class RestoreEngine
    {
        public static RestoreResult Run(string backupFolder, List<RestoreCategory> cats,
            ConflictPolicy policy, Action<ProgressInfo> progress, CancellationToken ct, string saveRoot = null)
        {
            var r = new RestoreResult();
            // The stamp is taken once, so every replaced file of one run goes into the same
            // folder.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmm");
            // Files replaced during a restore are kept, so they can be put back if needed.
            string backupOfReplaced = Path.Combine(saveRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "VELNENEX_Restore_Backup_" + stamp);

            // Flattens to (category, file) pairs so the progress text and font handling know which
            // category each file came from.
            var files = cats.SelectMany(c => c.Files.Select(f => (cat: c, f))).ToList();
            // Identical files, and conflicts that Skip leaves, are left out of the byte total, since
            // nothing is copied for them.
            long total = files.Where(x => x.f.Action != RestoreAction.Identical && !(x.f.Action == RestoreAction.Conflict && policy == ConflictPolicy.Skip)).Sum(x => x.f.Size);
            long done = 0;
            var sw = Stopwatch.StartNew();
            int n = 0;
            var fonts = new List<string>();

            foreach (var (cat, f) in files)
            {
                // Cancellation is checked only between files; a copy already started runs to its
                // end.
                if (ct.IsCancellationRequested) { r.Stopped = true; break; }
                n++;
                progress?.Invoke(new ProgressInfo
                {
                    Phase = "משחזר " + cat.Title,
                    BytesDone = done, BytesTotal = total,
                    FilesDone = n, FilesTotal = files.Count,
                    Percent = total > 0 ? 100.0 * done / total : 100.0 * n / files.Count,
                    Speed = sw.Elapsed.TotalSeconds > 1 ? done / sw.Elapsed.TotalSeconds : 0,
                    CurrentFile = Path.GetFileName(f.Target),
                    CurrentFolder = Path.GetDirectoryName(f.Target)
                });

                try
                {
                    string target = f.Target;
                    if (f.Action == RestoreAction.Identical)
                    { r.Identical++; f.Ok = true; f.Result = "כבר קיים"; continue; }

                    if (f.Action == RestoreAction.Conflict)
                    {
                        if (policy == ConflictPolicy.Skip)
                        { r.Skipped++; f.Ok = true; f.Result = "דולג (קיים קובץ אחר)"; continue; }
                        if (policy == ConflictPolicy.Rename)
                            target = FreeName(target);
                        else // replace, keep the old one
                        {
                            // Mirrors the target's path under the saved-files folder with the
                            // drive letter as the first folder, e.g. D:\Data\a.txt becomes
                            // <saved-files folder>\D\Data\a.txt.
                            var keep = Path.Combine(backupOfReplaced,
                                (Path.GetPathRoot(target) ?? "").Replace(":", "").Trim('\\', '/'),
                                target.Substring(Path.GetPathRoot(target).Length).TrimStart('\\', '/'));
                            Directory.CreateDirectory(Native.Long(Path.GetDirectoryName(keep)));
                            File.Copy(Native.Long(target), Native.Long(keep), true);
                            // Set only once a replaced file has actually been saved, so the report
                            // names the folder only when it holds something.
                            r.BackupOfReplaced = backupOfReplaced;
                        }
                    }

                    Directory.CreateDirectory(Native.Long(Path.GetDirectoryName(target)));
                    // Overwrite is allowed only for a Replace conflict. A New or renamed target
                    // that appeared after Analyze makes the copy throw, and the file is recorded
                    // as failed rather than silently overwritten.
                    File.Copy(Native.Long(f.Source), Native.Long(target), overwrite: policy == ConflictPolicy.Replace && f.Action == RestoreAction.Conflict);
                    // A copy whose resulting size differs from the planned size is treated as a
                    // failure.
                    if (!Native.TryStat(target, out long ns, out _, out _) || ns != f.Size)
                        throw new IOException("הגודל אחרי ההעתקה שונה מהגיבוי");

                    if (f.Action == RestoreAction.Conflict && policy == ConflictPolicy.Rename) r.Renamed++;
                    else if (f.Action == RestoreAction.Conflict) r.Replaced++;
                    else r.Copied++;
                    r.Bytes += f.Size;
                    f.Ok = true;
                    // A result naming the new file marks a renamed copy, because only Rename
                    // changes target.
                    f.Result = target == f.Target ? "שוחזר" : "שוחזר בשם " + Path.GetFileName(target);
                    if (cat.Id == "Fonts") fonts.Add(target);
                }
                catch (Exception ex)
                {
                    r.Failed++;
                    f.Ok = false; f.Result = ex.Message;
                    r.Problems.Add(f);
                }
                // Advanced after failures too, so the progress bar keeps moving past files that
                // could not be copied.
                done += f.Size;
            }

            RegisterFonts(fonts);
            // A report that cannot be written leaves Report null and never fails the restore.
            try { r.Report = WriteReport(backupFolder, cats, policy, r); } catch { }
            return r;
        }

        /// <summary>
        /// Returns the first free name of the form "name (מהגיבוי).ext", then "name (מהגיבוי
        /// 2).ext", "name (מהגיבוי 3).ext" and so on, keeping the original folder and extension.
        /// </summary>
        public static string FreeName(string path)
        {
            string dir = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            for (int i = 1; ; i++)
            {
                string candidate = Path.Combine(dir, name + " (מהגיבוי" + (i > 1 ? " " + i : "") + ")" + ext);
                // The loop has no upper bound; it ends at the first candidate that TryStat reports
                // as absent.
                if (!Native.TryStat(candidate, out _, out _, out _)) return candidate;
            }
        }

        /// <summary>
        /// Registers restored fonts for the current user and loads them into the
        /// session — otherwise the font sits in the folder but cannot be picked.
        /// </summary>
        private static void RegisterFonts(List<string> files)
        {
            // An empty list does not touch the registry.
            if (files.Count == 0) return;
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
                {
                    foreach (var f in files)
                    {
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        // Only .ttf, .otf and .ttc files are registered; other files in the fonts
                        // folder are copied but left alone.
                        if (ext != ".ttf" && ext != ".otf" && ext != ".ttc") continue;
                        // The value name is the file name plus "(OpenType)" for .otf and
                        // "(TrueType)" for .ttf and .ttc; the value data is the full path of the
                        // restored file.
                        key.SetValue(Path.GetFileNameWithoutExtension(f) + (ext == ".otf" ? " (OpenType)" : " (TrueType)"), f);
                        Native.AddFontResourceW(f);
                    }
                }
            }
            catch { }
        }

        private static string WriteReport(string backupFolder, List<RestoreCategory> cats, ConflictPolicy policy, RestoreResult r)
        {
            // Encodes every piece of text put into the HTML; null becomes an empty string.
            string E(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");
            var sb = new StringBuilder();
            // Any failure or a stop turns the heading from the success colour and text to the
            // warning ones, and a stop takes precedence over errors in the wording.
            bool ok = r.Failed == 0 && !r.Stopped;
            sb.Append("<!doctype html><html lang=\"he\" dir=\"rtl\"><head><meta charset=\"utf-8\"><title>דוח שחזור</title><style>")
              .Append("body{font-family:'Segoe UI',Arial;background:#F4F7FB;color:#1B2533;margin:0}header{background:#0A2342;color:#fff;padding:16px 24px;display:flex;gap:16px;align-items:center}")
              .Append("header .logo{background:#fff;border-radius:10px;padding:6px 10px}header img{height:40px;display:block}.wrap{max-width:980px;margin:0 auto;padding:24px 16px}")
              .Append(".card{background:#fff;border-radius:14px;padding:20px 24px;margin-bottom:16px}table{width:100%;border-collapse:collapse;font-size:14px}td,th{padding:6px 8px;border-bottom:1px solid #E9EDF2;text-align:right}")
              .Append("td.p{direction:ltr;text-align:left;word-break:break-all;font-family:Consolas,monospace;font-size:12.5px}footer{text-align:center;color:#6B7A8F;font-size:13px;padding:20px}</style></head><body>")
              .Append("<header><div class=\"logo\"><img src=\"").Append(Reports.LogoDataUri()).Append("\"></div><h1 style=\"font-size:20px;margin:0\">דוח שחזור למחשב ").Append(E(Environment.MachineName)).Append("</h1></header><div class=\"wrap\">")
              .Append("<div class=\"card\"><h2 style=\"color:").Append(ok ? "#1E9E5A" : "#E08A00").Append("\">")
              .Append(ok ? "השחזור הושלם" : r.Stopped ? "השחזור נעצר" : "השחזור הושלם עם שגיאות").Append("</h2><table>")
              .AppendFormat("<tr><th>שוחזרו</th><td>{0} ({1})</td></tr><tr><th>כבר היו קיימים</th><td>{2}</td></tr>",
                    r.Copied + r.Renamed + r.Replaced, Fmt.Size(r.Bytes), r.Identical)
              .AppendFormat("<tr><th>דולגו בגלל קונפליקט</th><td>{0}</td></tr><tr><th>שוחזרו בשם חדש</th><td>{1}</td></tr><tr><th>הוחלפו</th><td>{2}</td></tr><tr><th>נכשלו</th><td>{3}</td></tr>",
                    r.Skipped, r.Renamed, r.Replaced, r.Failed);
            sb.Append("<tr><th>גיבוי מקור</th><td class=\"p\">").Append(E(backupFolder)).Append("</td></tr>");
            if (r.BackupOfReplaced != null) sb.Append("<tr><th>קבצים שהוחלפו נשמרו ב</th><td class=\"p\">").Append(E(r.BackupOfReplaced)).Append("</td></tr>");
            sb.Append("</table></div><div class=\"card\"><h3>לפי סוג</h3><table>");
            // One row per category with its planned file count and size, whatever each file's
            // outcome was.
            foreach (var c in cats)
                sb.Append("<tr><td>").Append(E(c.Title)).Append("</td><td>").Append(c.Files.Count).Append(" קבצים</td><td>")
                  .Append(Fmt.Size(c.Bytes)).Append("</td></tr>");
            sb.Append("</table></div>");
            if (r.Problems.Count > 0)
            {
                sb.Append("<div class=\"card\"><h3>קבצים שלא שוחזרו</h3><table>");
                // The list of failed files is cut at 2000 rows to keep the report readable.
                foreach (var f in r.Problems.Take(2000))
                    sb.Append("<tr><td class=\"p\">").Append(E(f.Target)).Append("</td><td>").Append(E(f.Result)).Append("</td></tr>");
                sb.Append("</table></div>");
            }
            sb.Append("</div><footer>").Append(E("נוצר ע״י דנה לוי · 050-0000000 · לפרטים היכנסו לאתר שלנו")).Append(" <a href=\"https://profile-tools.example\">PROFILE-TOOLS.EXAMPLE</a></footer></body></html>");

            // The name carries the machine name and the time to the minute, so a second run in the
            // same minute overwrites the earlier report in that folder.
            string name = $"RestoreReport_{Catalog.Safe(Environment.MachineName)}_{DateTime.Now:yyyy-MM-dd_HHmm}.html";
            // Tries the backup's Reports folder first and the temp folder only if that fails;
            // returns the path of the first successful write, or null when both fail.
            foreach (string d in new[] { Path.Combine(backupFolder, "Reports"), Path.GetTempPath() })
                try
                {
                    Directory.CreateDirectory(d);
                    string hp = Path.Combine(d, name);
                    // UTF-8 is written without a byte-order mark; the meta charset tag declares
                    // the encoding.
                    File.WriteAllText(hp, sb.ToString(), new UTF8Encoding(false));
                    return hp;
                }
                catch { }
            return null;
        }
    }
}
