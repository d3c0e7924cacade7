/*
 * Keeps the JSON status record at the root of a backup folder. Save writes pretty-printed UTF-8
 * without a byte-order mark through the long-path helper. Load returns null on any failure, which
 * Run treats as no earlier record. The field initialisers stamp the tool, machine, Windows version
 * and current user; deserialization runs them and then overwrites them with the stored values.
 * FoundBackup wraps a folder and its record into two display lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace VELNENEX.ProfileBackup.Core
{
    /// <summary>
    /// The record of a backup, kept as JSON at the root of its folder.
    /// </summary>
    public sealed class BackupInfo
    {
        public string Tool        = "VELNENEX User Profile Backup";
        public string Version     = AppInfo.Version;
        public string ComputerName= Environment.MachineName;
        public string ClientName  = "";
        public string Windows     = AppInfo.WindowsVersion;
        public string Technician  = Environment.UserName;
        public string Created, Finished;
        public string Mode;
        public string Status      = "InProgress";
        public long   Bytes;
        public int    Files, Verified, NotBackedUp, CloudOnly;
        public List<string> Users = new List<string>();
        public List<JobInfo> Jobs  = new List<JobInfo>();

        public const string FileName = "BackupInfo.json";

        public void Save(string folder)
        {
            // The default JSON length limit is lifted so a record with many jobs still serializes.
            var ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            File.WriteAllText(Native.Long(Path.Combine(folder, FileName)),
                              Json.Pretty(ser.Serialize(this)), new System.Text.UTF8Encoding(false));
        }

        public static BackupInfo Load(string folder)
        {
            try
            {
                var p = Path.Combine(folder, FileName);
                if (!File.Exists(p)) return null;
                var ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                return ser.Deserialize<BackupInfo>(File.ReadAllText(p));
            }
            catch { return null; }
        }

        /// <summary>
        /// ScriptIgnore keeps these computed properties out of the saved JSON.
        /// </summary>
        [ScriptIgnore]
        public DateTime CreatedTime
        {
            // A null or unparseable Created gives DateTime.MinValue.
            get { DateTime d; return DateTime.TryParse(Created, out d) ? d : DateTime.MinValue; }
        }

        [ScriptIgnore]
        public string StatusHebrew
        {
            get
            {
                // Anything except the four final statuses, including InProgress left by an
                // interrupted run, reads as not finished.
                switch (Status)
                {
                    case "Success":   return "גיבוי מלא ומאומת";
                    case "Partial":   return "הושלם עם אזהרות";
                    case "Failed":    return "נכשל";
                    case "Stopped":   return "נעצר באמצע";
                    default:          return "לא הסתיים";
                }
            }
        }

        public sealed class JobInfo
        {
            public string User, Item, Source, Dest;
            public int    Files;
            public long   Bytes;
        }
    }

    public sealed class FoundBackup
    {
        public string     Folder { get; set; }
        public BackupInfo Info { get; set; }

        /// <summary>
        /// Shows the machine, then the client name only when one is set, then the creation time.
        /// U+200F marks keep the pieces in right-to-left order.
        /// </summary>
        public string Title    { get { return string.Format("{0}{1}\u200F · \u200F{2:dd/MM/yyyy HH:mm}",
                                     Info.ComputerName, string.IsNullOrEmpty(Info.ClientName) ? "" : "\u200F · \u200F" + Info.ClientName,
                                     Info.CreatedTime); } }
        public string Details  { get { return string.Join(", ", Info.Users) + "\u200F · \u200F" + Fmt.Size(Info.Bytes)
                                     + "\u200F · \u200F" + Info.StatusHebrew + "\u200F · \u200F" + Folder; } }
    }
}
