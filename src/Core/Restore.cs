/*
 * Holds the data for a restore: categories that group files with their source-to-destination path
 * maps, each file with its planned action and outcome, and a result that counts each outcome and
 * lists problem files.
 */
using System.Collections.Generic;

namespace VELNENEX.ProfileBackup.Core {

  public sealed class RestoreCategory {
    public string Id;
    public string Title;
    public string Hint;
    public bool DefaultOn = true;
    public List<string> FileFilter;
    public List<(string Src, string Dst)> Maps = new List<(string, string)>();
    public List<RestoreFile> Files = new List<RestoreFile>();
    /// <summary>
    /// Sums Size over Files on every read instead of storing a total, so it is 0 for an empty list
    /// and always matches the current list.
    /// </summary>
    public long Bytes { get { long s = 0; foreach (RestoreFile f in Files) s += f.Size; return s; } }
    public string BlockedReason;
  }

  public sealed class RestoreFile {
    public string Source;                                 // בתוך הגיבוי
    public string Target;                                 // ביעד
    public long Size;
    public RestoreAction Action;
    public string Result;
    public bool Ok;
  }

  public sealed class RestoreResult {
    public int Copied, Identical, Skipped, Renamed, Replaced, Failed;
    public long Bytes;
    public string BackupOfReplaced;                       // תיקיית הגניזה
    public string Report;
    public List<RestoreFile> Problems = new List<RestoreFile>();
    public bool Stopped;
  }
}
