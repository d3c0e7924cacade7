/*
 * Writes four reports of a finished backup into a Reports folder under the backup destination: an
 * HTML page, JSON data, a tab-separated error log and a CSV list of every file. Write stores the
 * four paths on the result before writing, so callers can read them afterwards. The page and JSON
 * are written as UTF-8 without a byte-order mark, and the log and CSV with one. Page text goes
 * through E for HTML encoding, CSV text goes through Csv, and every path passes through
 * Native.Long before a file call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace VELNENEX.ProfileBackup.Core {

  public static class Reports {

    public const string Credit = "נוצר ע״י ישראל ישראלי · 050-0000000 · לפרטים היכנסו לאתר שלנו";

    static readonly UTF8Encoding Utf8Bom = new UTF8Encoding(true);

    public static void Write(BackupResult r, BackupInfo info, BackupOptions o) {
      string dir = Path.Combine(r.Folder, "Reports");
      // Creates the folder before any file is written into it; if the folder already exists,
      // nothing changes.
      Directory.CreateDirectory(Native.Long(dir));
      r.ReportHtml = Path.Combine(dir, "BackupReport.html");
      r.ReportJson = Path.Combine(dir, "BackupReport.json");
      r.ErrorsLog = Path.Combine(dir, "Errors.log");
      r.ManifestCsv = Path.Combine(dir, "FilesManifest.csv");
      // WriteAllText replaces any earlier report of the same name in this folder.
      File.WriteAllText(Native.Long(r.ReportHtml), Html(r, info, o), new UTF8Encoding(false));
      File.WriteAllText(Native.Long(r.ReportJson), JsonReport(r, info), new UTF8Encoding(false));
      WriteErrors(r);
      WriteManifest(r);
    }

    /// <summary>
    /// Any status other than the three named ones gets the red default.
    /// </summary>
    public static string StatusColor(BackupStatus s) {
      switch (s) {
        case BackupStatus.Success: return "#1E9E5A";
        case BackupStatus.Partial: return "#E08A00";
        case BackupStatus.Stopped: return "#6B7A8F";
        default: return "#D93838";
      }
    }

    /// <summary>
    /// Null becomes an empty string, so a missing value renders as a blank cell.
    /// </summary>
    static string E(string s) { return WebUtility.HtmlEncode(s ?? ""); }

    /// <summary>
    /// Embeds the logo as base64 so the page needs no side files. If the resource is absent, it
    /// returns an empty string and the img tag has an empty src.
    /// </summary>
    public static string LogoDataUri() {
      using (Stream res = typeof(Reports).Assembly.GetManifestResourceStream("velnenex-logo.png")) {
        if (res == null) return "";
        using (var ms = new MemoryStream()) {
          res.CopyTo(ms);
          return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
        }
      }
    }

    /// <summary>
    /// Builds the whole page in order: head with inline styles, header, status card, details, jobs
    /// table, warnings, unbacked files, footer. Every value taken from the result or info is
    /// HTML-encoded through E or through Num and Row.
    /// </summary>
    static string Html(BackupResult r, BackupInfo info, BackupOptions o) {
      var sb = new StringBuilder();
      string color = StatusColor(r.Status);
      sb.Append("<!doctype html><html lang=\"he\" dir=\"rtl\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n<title>דוח גיבוי — ")
        .Append(E(info.ComputerName))
        .Append("</title><style>\n" +
                "body{font-family:'Segoe UI',Arial,sans-serif;background:#F4F7FB;color:#1B2533;margin:0}\n" +
                ".wrap{max-width:980px;margin:0 auto;padding:24px 16px}\n" +
                "header{background:#0A2342;color:#fff;padding:16px 24px;display:flex;align-items:center;gap:16px}\n" +
                "header .logo{background:#fff;border-radius:10px;padding:6px 10px}header .logo img{height:40px;display:block}\n" +
                "header h1{font-size:20px;margin:0}header small{color:#8FA3BF}\n" +
                ".card{background:#fff;border-radius:14px;padding:20px 24px;margin-bottom:16px;box-shadow:0 1px 3px rgba(10,35,66,.08)}\n" +
                ".status{display:flex;align-items:center;gap:16px}.dot{width:22px;height:22px;border-radius:50%;flex:none}\n" +
                ".status h2{margin:0;font-size:24px}.muted{color:#6B7A8F}\n" +
                ".nums{display:grid;grid-template-columns:repeat(auto-fit,minmax(150px,1fr));gap:12px;margin-top:16px}\n" +
                ".num{background:#F4F7FB;border-radius:12px;padding:12px;text-align:center}.num b{display:block;font-size:22px}\n" +
                "table{width:100%;border-collapse:collapse;font-size:14px}td,th{padding:7px 8px;border-bottom:1px solid #E9EDF2;text-align:right;vertical-align:top}\n" +
                "th{color:#6B7A8F;font-weight:600}td.p{direction:ltr;text-align:left;word-break:break-all;font-family:Consolas,monospace;font-size:12.5px}\n" +
                "h3{margin:0 0 12px}.warn{background:#FFF6E5;border-radius:10px;padding:10px 14px;margin:8px 0}\n" +
                "footer{text-align:center;color:#6B7A8F;font-size:13px;padding:20px}a{color:#28529D}\n" +
                "</style></head><body>");

      sb.Append("<header><div class=\"logo\"><img src=\"").Append(LogoDataUri())
        .Append("\" alt=\"VELNENEX\"></div><div><h1>דוח גיבוי פרופיל משתמש</h1><small>VELNENEX User Profile Backup ")
        .Append(E(AppInfo.Version)).Append("</small></div></header><div class=\"wrap\">");

      sb.Append("<div class=\"card\"><div class=\"status\"><div class=\"dot\" style=\"background:").Append(color)
        .Append("\"></div><div><h2>").Append(E(r.Headline)).Append("</h2><div class=\"muted\">").Append(E(r.Explanation))
        .Append("</div></div></div><div class=\"nums\">");
      // Shown as verified over expected, for example 980 / 1000 when 20 files did not verify.
      Num(sb, "קבצים שאומתו", Fmt.Num(r.Verified) + " / " + Fmt.Num(r.FilesTotal));
      Num(sb, "נפח שגובה", Fmt.Size(r.BytesVerified));
      Num(sb, "לא גובו", Fmt.Num(r.NotBackedUp));
      Num(sb, "רק בענן", Fmt.Num(r.CloudOnly));
      Num(sb, "משך", Fmt.Duration(r.Duration));
      sb.Append("</div></div>");

      sb.Append("<div class=\"card\"><h3>פרטי הגיבוי</h3><table>");
      // An empty client name is shown as a dash.
      Row(sb, "לקוח", info.ClientName.Length > 0 ? info.ClientName : "—");
      Row(sb, "שם המחשב", info.ComputerName);
      Row(sb, "Windows", info.Windows);
      Row(sb, "משתמשים", string.Join(", ", info.Users));
      // Only the time of the finish is printed, so a run that crosses midnight shows just the
      // start date.
      Row(sb, "תאריך ושעה", r.Started.ToString("dd/MM/yyyy HH:mm") + " – " + r.Finished.ToString("HH:mm"));
      Row(sb, "מצב גיבוי", o.Mode == BackupMode.Quick ? "מהיר" : o.Mode == BackupMode.Full ? "מלא" : "מותאם אישית");
      // The path flag gives the cell the p class, which the styles set to left-to-right monospace
      // with breaks anywhere.
      Row(sb, "יעד", r.Folder, true);
      Row(sb, "אימות", r.HashChecked ? "קיום, גודל ותוכן (SHA-256) של כל קובץ" : "קיום וגודל של כל קובץ, ומבנה התיקיות");
      sb.Append("</table></div>");

      sb.Append("<div class=\"card\"><h3>מה גובה</h3><table><tr><th>משתמש</th><th>סוג</th><th>מקור</th><th>קבצים</th><th>נפח</th><th>אומתו</th></tr>");
      // Skips jobs whose source was missing, as well as jobs that have neither files nor folders.
      foreach (CopyJob job in r.Jobs.Where(x => !x.SourceMissing && x.Files.Count + x.RelDirs.Count > 0)) {
        // Uses the catalog title for the item, or the raw item id when the catalog has no match.
        string title = Catalog.Items.FirstOrDefault(i => i.Id == job.ItemId)?.Title ?? job.ItemId;
        // If every file verified, the last column shows a check mark instead of the count. A job
        // with folders but no files also gets the mark, since 0 equals 0.
        int verified = job.Files.Count(f => f.State == FileState.Verified);
        sb.Append("<tr><td>").Append(E(job.UserName ?? "כללי"))
          .Append("</td><td>").Append(E(title))
          .Append("</td><td class=\"p\">").Append(E(job.Source))
          .Append("</td><td>").Append(Fmt.Num(job.Files.Count))
          .Append("</td><td>").Append(Fmt.Size(job.Bytes))
          .Append("</td><td>").Append(verified == job.Files.Count ? "✔" : Fmt.Num(verified))
          .Append("</td></tr>");
      }
      sb.Append("</table></div>");

      // The warnings card appears only when at least one of these four conditions holds.
      if (r.CloudOnly > 0 || r.UnreadableDirs.Count > 0 || r.Notes.Count > 0 || r.DirsMissing > 0) {
        sb.Append("<div class=\"card\"><h3>אזהרות</h3>");
        if (r.CloudOnly > 0)
          sb.Append("<div class=\"warn\">").Append(Fmt.Num(r.CloudOnly)).Append(" קבצים (").Append(Fmt.Size(r.CloudOnlyBytes))
            .Append(") נמצאים רק בענן של OneDrive ולא הורדו למחשב, ולכן <b>לא נמצאים בגיבוי</b>. הם זמינים בחשבון OneDrive של הלקוח. כדי לכלול אותם: סמן \"הורד קבצים שנמצאים רק בענן\" והרץ שוב.</div>");
        if (r.UnreadableDirs.Count > 0)
          sb.Append("<div class=\"warn\">").Append(r.UnreadableDirs.Count)
            .Append(" תיקיות לא היו נגישות (הרשאות) — הקבצים שבתוכן לא נבדקו ולא גובו. הרץ את התוכנה כמנהל.</div>");
        if (r.DirsMissing > 0)
          sb.Append("<div class=\"warn\">").Append(r.DirsMissing).Append(" תיקיות מהמקור לא נמצאו ביעד.</div>");
        foreach (string note in r.Notes)
          sb.Append("<div class=\"warn\">").Append(E(note)).Append("</div>");
        if (r.UnreadableDirs.Count > 0) {
          sb.Append("<table>");
          // Only the first 200 folders are listed, while the warning above shows the full count.
          foreach (string d in r.UnreadableDirs.Take(200))
            sb.Append("<tr><td class=\"p\">").Append(E(d)).Append("</td></tr>");
          sb.Append("</table>");
        }
        sb.Append("</div>");
      }

      // Cloud-only files are left out because the warning card already reports them as a total.
      List<Problem> problems = r.Problems.Where(p => p.File.State != FileState.CloudOnly).ToList();
      if (problems.Count > 0) {
        sb.Append("<div class=\"card\"><h3>קבצים שלא גובו (").Append(Fmt.Num(problems.Count))
          .Append(")</h3><table><tr><th>קובץ</th><th>סיבה</th></tr>");
        // At most 2000 rows are written. The note below points to the log and CSV, which hold the
        // full list.
        foreach (Problem p in problems.Take(2000))
          sb.Append("<tr><td class=\"p\">").Append(E(p.SourcePath)).Append("</td><td>").Append(E(p.Reason)).Append("</td></tr>");
        sb.Append("</table>");
        if (problems.Count > 2000)
          sb.Append("<p class=\"muted\">הרשימה המלאה ב-Errors.log וב-FilesManifest.csv</p>");
        sb.Append("</div>");
      }

      sb.Append("</div><footer>").Append(E(Credit))
        .Append(" <a href=\"https://profile-tools.example\">PROFILE-TOOLS.EXAMPLE</a></footer></body></html>");
      return sb.ToString();
    }

    /// <summary>
    /// Both the label and the value are encoded, so callers can pass raw text.
    /// </summary>
    static void Num(StringBuilder sb, string label, string value) {
      sb.Append("<div class=\"num\"><b>").Append(E(value)).Append("</b><span class=\"muted\">").Append(E(label)).Append("</span></div>");
    }

    static void Row(StringBuilder sb, string k, string v, bool path = false) {
      sb.Append("<tr><th style=\"width:150px\">").Append(E(k)).Append("</th><td").Append(path ? " class=\"p\"" : "")
        .Append('>').Append(E(v)).Append("</td></tr>");
    }

    /// <summary>
    /// Dictionary keys become JSON property names. Dates use the sortable "s" format, and the
    /// duration is cut to whole seconds, so 90.7 s becomes 90. Problems are capped at 5000, and a
    /// job whose Files list is null reports 0 files.
    /// </summary>
    static string JsonReport(BackupResult r, BackupInfo info) {
      var root = new Dictionary<string, object> {
        ["status"] = r.Status.ToString(),
        ["headline"] = r.Headline,
        ["explanation"] = r.Explanation,
        ["computer"] = info.ComputerName,
        ["client"] = info.ClientName,
        ["windows"] = info.Windows,
        ["users"] = info.Users,
        ["started"] = r.Started.ToString("s"),
        ["finished"] = r.Finished.ToString("s"),
        ["durationSeconds"] = (int)r.Duration.TotalSeconds,
        ["destination"] = r.Folder,
        ["filesExpected"] = r.FilesTotal,
        ["filesVerified"] = r.Verified,
        ["filesNotBackedUp"] = r.NotBackedUp,
        ["filesCloudOnly"] = r.CloudOnly,
        ["filesDeletedDuringBackup"] = r.SourceGone,
        ["bytesExpected"] = r.BytesTotal,
        ["bytesVerified"] = r.BytesVerified,
        ["sha256"] = r.HashChecked,
        ["unreadableFolders"] = r.UnreadableDirs,
        ["missingFolders"] = r.DirsMissing,
        ["fatal"] = r.FatalReason,
        ["notes"] = r.Notes,
        ["jobs"] = r.Jobs.Select(j => new Dictionary<string, object> {
          ["user"] = j.UserName,
          ["item"] = j.ItemId,
          ["source"] = j.Source,
          ["destination"] = j.DestRel,
          ["files"] = j.Files?.Count ?? 0,
          ["bytes"] = j.Bytes,
          ["robocopyExit"] = j.ExitCode,
          ["robocopyResult"] = Robocopy.Describe(j.ExitCode),
          ["sourceMissing"] = j.SourceMissing,
        }).ToList(),
        ["problems"] = r.Problems.Take(5000).Select(p => new Dictionary<string, object> {
          ["file"] = p.SourcePath,
          ["state"] = p.File.State.ToString(),
          ["error"] = p.File.ErrorCode,
          ["reason"] = p.Reason,
        }).ToList(),
      };
      // Raising MaxJsonLength stops the serializer's default length limit from throwing on large
      // reports.
      var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
      return Json.Pretty(ser.Serialize(root));
    }

    /// <summary>
    /// Writes a header, the fatal reason if there is one, failed robocopy jobs, unreadable folders,
    /// every problem and then the notes. Unlike the HTML and JSON, nothing here is capped.
    /// </summary>
    static void WriteErrors(BackupResult r) {
      using (var w = new StreamWriter(Native.Long(r.ErrorsLog), false, Utf8Bom)) {
        w.WriteLine(string.Format("VELNENEX User Profile Backup {0} — {1:yyyy-MM-dd HH:mm:ss}", AppInfo.Version, r.Started));
        w.WriteLine(string.Format("Status: {0} — {1}", r.Status, r.Headline));
        if (r.FatalReason != null) w.WriteLine("Fatal: " + r.FatalReason);
        // Robocopy exit codes of 8 and above signal failure. Negative codes are listed too, except
        // for jobs whose source was missing.
        foreach (CopyJob j in r.Jobs.Where(x => x.ExitCode >= 8 || (x.ExitCode < 0 && !x.SourceMissing)))
          w.WriteLine(string.Format("Robocopy exit {0} ({1}): {2}", j.ExitCode, Robocopy.Describe(j.ExitCode), j.Source));
        foreach (string d in r.UnreadableDirs)
          w.WriteLine("Unreadable folder: " + d);
        // Fields are tab-separated: state, error code, reason and path. The error code is left
        // blank when it is 0.
        foreach (Problem p in r.Problems)
          w.WriteLine(string.Format("{0}\t{1}\t{2}\t{3}", p.File.State, p.File.ErrorCode != 0 ? p.File.ErrorCode.ToString() : "", p.Reason, p.SourcePath));
        foreach (string note in r.Notes)
          w.WriteLine("Note: " + note);
      }
    }

    /// <summary>
    /// Writes one CSV row per file of every job whose source exists, with the full source path and
    /// the backup-relative path built from each entry's relative path.
    /// </summary>
    static void WriteManifest(BackupResult r) {
      using (var w = new StreamWriter(Native.Long(r.ManifestCsv), false, Utf8Bom)) {
        w.WriteLine("User,Item,Source,BackupPath,Size,Modified,Status,Error");
        foreach (CopyJob j in r.Jobs.Where(x => !x.SourceMissing)) {
          foreach (ManifestEntry e in j.Files) {
            // Text fields are quoted through Csv. Size, modified time, state and error code are
            // written unquoted, and the time comes from the entry's ticks through Fmt.FromTicks.
            w.WriteLine(string.Join(",", new object[] {
              Csv(j.UserName ?? ""), Csv(j.ItemId),
              Csv(Path.Combine(j.Source, e.Rel)), Csv(Path.Combine(j.DestRel, e.Rel)),
              e.Size, Fmt.FromTicks(e.WriteTicks).ToString("yyyy-MM-dd HH:mm:ss"),
              e.State, e.ErrorCode
            }));
          }
        }
      }
    }

    /// <summary>
    /// Always wraps the value in quotes and doubles any inner quote, so a"b becomes "a""b". Null
    /// becomes "".
    /// </summary>
    static string Csv(string s) { return "\"" + (s ?? "").Replace("\"", "\"\"") + "\""; }
  }
}
