/*
 * Builds the restore plan from a backup folder: which backed-up users exist, which categories of
 * files can be restored and where each goes on this computer, what restoring each file would do to
 * the target, and whether the target drives have room. Categories returns category objects whose
 * Maps pair a path relative to the backup folder with a local target folder. Analyze then fills
 * each category's Files from those maps, and SpaceProblems reads those Files and their actions.
 * Analyze must run before SpaceProblems, and both should get the same category list that the
 * restore later runs on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace VELNENEX.ProfileBackup.Core
{
    public static class RestorePlanner
    {
        /// <summary>
        /// Returns the names of the subfolders of the backup's Users folder; each name is what
        /// Categories expects as backupUser. A backup with no Users folder gives an empty list, not
        /// an error.
        /// </summary>
        public static List<string> BackupUsers(string backupFolder)
        {
            var users = Path.Combine(backupFolder, "Users");
            if (!Directory.Exists(users)) return new List<string>();
            // Path.GetFileName on a directory path without a trailing separator yields the last
            // folder name, e.g. "X:\Backup\Users\dana" becomes "dana".
            return Directory.GetDirectories(users).Select(Path.GetFileName).ToList();
        }

        /// <summary>
        /// Builds every known category for one backed-up user, mapping each backup subfolder onto
        /// its place in the current user's profile, and returns only the categories the backup
        /// actually contains. Target paths are resolved on this machine at call time.
        /// </summary>
        public static List<RestoreCategory> Categories(string backupFolder, string backupUser)
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string myDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string myDesk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            // Resolves a known folder through Native.KnownFolder and, when that gives null, falls
            // back to a folder of the given name directly under the user profile.
            string K(Guid known, string fallback) => Native.KnownFolder(known) ?? Path.Combine(userProfile, fallback);

            // Per-user sources live under Users\<backupUser>; the PST "Other" and "Public" sources
            // instead sit at the top of the backup and belong to no user.
            string userRoot = Path.Combine("Users", backupUser);

            // Shorthand that turns the tuple list into a category; each tuple is (source relative
            // to the backup folder, absolute target folder).
            RestoreCategory C(string id, string title, bool on, params (string, string)[] maps)
                => new RestoreCategory { Id = id, Title = title, DefaultOn = on, Maps = maps.ToList() };

            // QuickAccess, OneDrive and Public are off by default; all others start selected.
            // OutlookTemplates and OfficeTemplates both write into the same Microsoft\Templates
            // folder, and both AutoComplete sources land in one target folder, so a file in both
            // maps is reported as Identical or Conflict against whatever is already there.
            var cats = new List<RestoreCategory>
            {
                C("Desktop", "שולחן עבודה", true,
                    (Path.Combine(userRoot, "Desktop"), myDesk)),
                C("Documents", "מסמכים", true,
                    (Path.Combine(userRoot, "Documents"), myDocs)),
                C("Downloads", "הורדות", true,
                    (Path.Combine(userRoot, "Downloads"), K(Native.FOLDERID_Downloads, "Downloads"))),
                C("Pictures", "תמונות", true,
                    (Path.Combine(userRoot, "Pictures"), Environment.GetFolderPath(Environment.SpecialFolder.MyPictures))),
                C("Videos", "סרטונים", true,
                    (Path.Combine(userRoot, "Videos"), Environment.GetFolderPath(Environment.SpecialFolder.MyVideos))),
                C("Music", "מוזיקה", true,
                    (Path.Combine(userRoot, "Music"), Environment.GetFolderPath(Environment.SpecialFolder.MyMusic))),
                C("Favorites", "מועדפים", true,
                    (Path.Combine(userRoot, "Favorites"), Environment.GetFolderPath(Environment.SpecialFolder.Favorites))),
                C("Contacts", "אנשי קשר", true,
                    (Path.Combine(userRoot, "Contacts"), K(Native.FOLDERID_Contacts, "Contacts"))),
                C("SavedGames", "משחקים שמורים", true,
                    (Path.Combine(userRoot, "SavedGames"), K(Native.FOLDERID_SavedGames, "Saved Games"))),
                C("ProfileFolders", "תיקיות נוספות מהפרופיל", true,
                    (Path.Combine(userRoot, "ProfileFolders"), userProfile) ),
                C("OutlookPst", "קובצי PST של Outlook", true,
                    (Path.Combine(userRoot, "Outlook", "PST"),
                        Path.Combine(myDocs, "Outlook Files")),
                    (Path.Combine("Other", "PST"),
                        Path.Combine(myDocs, "Outlook Files", "Other"))),
                C("OutlookSignatures", "חתימות Outlook", true,
                    (Path.Combine(userRoot, "Outlook", "Signatures"),
                        Path.Combine(appData, @"Microsoft\Signatures"))),
                C("OutlookTemplates", "תבניות Outlook", true,
                    (Path.Combine(userRoot, "Outlook", "Templates"),
                        Path.Combine(appData, @"Microsoft\Templates"))),
                C("OutlookAutoComplete", "השלמה אוטומטית (לייבוא ידני)", true,
                    (Path.Combine(userRoot, "Outlook", "NK2"),
                        Path.Combine(myDocs, "Outlook Files", "AutoComplete")),
                    (Path.Combine(userRoot, "Outlook", "AutoComplete"),
                        Path.Combine(myDocs, "Outlook Files", "AutoComplete"))),
                C("OfficeTemplates", "תבניות Word ו-Excel", true,
                    (Path.Combine(userRoot, "ApplicationSettings", "Office", "Templates"),
                        Path.Combine(appData, @"Microsoft\Templates")),
                    (Path.Combine(userRoot, "ApplicationSettings", "Office", "XLSTART"),
                        Path.Combine(appData, @"Microsoft\Excel\XLSTART")),
                    (Path.Combine(userRoot, "ApplicationSettings", "Office", "WordStartup"),
                        Path.Combine(appData, @"Microsoft\Word\STARTUP"))),
                C("Dictionaries", "מילונים מותאמים אישית", true,
                    (Path.Combine(userRoot, "ApplicationSettings", "Office", "UProof"),
                        Path.Combine(appData, @"Microsoft\UProof")),
                    (Path.Combine(userRoot, "ApplicationSettings", "Office", "Spelling"),
                        Path.Combine(appData, @"Microsoft\Spelling"))),
                C("Fonts", "גופנים", true,
                    (Path.Combine(userRoot, "ApplicationSettings", "Fonts"),
                        Path.Combine(localAppData, @"Microsoft\Windows\Fonts"))),
                C("StickyNotes", "פתקים (Sticky Notes)", true,
                    (Path.Combine(userRoot, "ApplicationSettings", "StickyNotes"),
                        Path.Combine(localAppData, @"Packages\Microsoft.MicrosoftStickyNotes_8wekyb3d8bbwe\LocalState"))),
                C("NotepadPP", "Notepad++", true,
                    (Path.Combine(userRoot, "ApplicationSettings", "Notepad++"),
                        Path.Combine(appData, "Notepad++"))),
                C("Browsers", "מועדפי דפדפנים (קובץ לייבוא)", true,
                    (Path.Combine(userRoot, "Browsers"),
                        Path.Combine(myDesk, "מועדפים מהמחשב הישן"))),
                C("QuickAccess", "גישה מהירה (מחליף את הקיים)", false,
                    (Path.Combine(userRoot, "ApplicationSettings", "QuickAccess"),
                        Path.Combine(appData, @"Microsoft\Windows\Recent\AutomaticDestinations"))),
                C("OneDrive", "עותק של OneDrive", false,
                    (Path.Combine(userRoot, "OneDrive"),
                        Path.Combine(userProfile, "OneDrive מהמחשב הישן"))),
                C("Public", "תיקיות ציבוריות (דורש מנהל)", false,
                    (Path.Combine("Other", "Public"),
                        Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public"))
            };

            // Only these names are restored from the browser folder; the patterns are matched
            // against the file name alone, not its relative path.
            cats.First(c => c.Id == "Browsers").FileFilter = new List<string> { "bookmarks.html", "*.jsonlz4" };
            cats.First(c => c.Id == "OneDrive").Hint =
                "עדיף להתחבר ל-OneDrive במחשב החדש; זה עותק נפרד.";
            cats.First(c => c.Id == "StickyNotes").Hint = "Sticky Notes צריך להיות מותקן וסגור.";
            // A running Microsoft.Notes process blocks the category; the install check below runs
            // last, so when Sticky Notes is missing its message is the one that stays.
            if (System.Diagnostics.Process.GetProcessesByName("Microsoft.Notes").Length > 0)
                cats.First(c => c.Id == "StickyNotes").BlockedReason = "סגור את Sticky Notes ונסה שוב";
            if (!Directory.Exists(Path.Combine(localAppData, @"Packages\Microsoft.MicrosoftStickyNotes_8wekyb3d8bbwe")))
                cats.First(c => c.Id == "StickyNotes").BlockedReason = "Sticky Notes לא מותקן במחשב הזה";

            // Drops every category none of whose source folders exists in the backup, so the
            // caller never sees categories it cannot fill.
            return cats.Where(c => c.Maps.Any(m => Native.DirExists(Path.Combine(backupFolder, m.Item1)))).ToList();
        }

        /// <summary>Compares each selected file with what is already on the target.</summary>
        public static void Analyze(string backupFolder, IEnumerable<RestoreCategory> cats, CancellationToken ct)
        {
            // Each call rebuilds Files from scratch, so running it again after the disk has
            // changed replaces the earlier results.
            foreach (var cat in cats)
            {
                cat.Files.Clear();
                // A null filter means every file in the source is taken.
                var filter = cat.FileFilter?.Select(FileScanner.Wildcard).ToList();
                foreach (var (src, dst) in cat.Maps)
                {
                    var job = new CopyJob { Source = Path.Combine(backupFolder, src) };
                    FileScanner.Scan(job, ct);
                    // A map whose source folder is absent adds nothing but does not stop the other
                    // maps of the category.
                    if (job.SourceMissing) continue;
                    foreach (var e in job.Files)
                    {
                        string name = Path.GetFileName(e.Rel);
                        if (filter != null && !filter.Any(r => r.IsMatch(name))) continue;

                        // Browser exports go under a flat name so several copies of what
                        // is effectively the same bookmarks.html do not overwrite one another.
                        string relRenamed = cat.Id == "Browsers"
                            ? e.Rel.Replace(Path.DirectorySeparatorChar, ' ').Replace("  ", " ")
                            : e.Rel;
                        var f = new RestoreFile
                        {
                            Source = Path.Combine(job.Source, e.Rel),
                            Target = Path.Combine(dst, relRenamed),
                            Size = e.Size
                        };
                        // An existing target with the same size and a write time within two
                        // seconds of the backup copy is treated as the same file; any other
                        // existing target is a conflict, and a missing one is New.
                        if (Native.TryStat(f.Target, out long ts, out long tt, out _))
                            f.Action = ts == e.Size && Math.Abs(tt - e.WriteTicks) <= TimeSpan.FromSeconds(2).Ticks
                                ? RestoreAction.Identical : RestoreAction.Conflict;
                        else
                            f.Action = RestoreAction.New;
                        cat.Files.Add(f);
                    }
                }
            }
        }

        /// <summary>Lists the target drives without enough free space for the selected files.</summary>
        public static List<string> SpaceProblems(IEnumerable<RestoreCategory> cats, ConflictPolicy policy)
        {
            // Sums bytes to write per drive root, keyed case-insensitively so "c:\" and "C:\"
            // share one total.
            var needed = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in cats.SelectMany(c => c.Files))
            {
                if (f.Action == RestoreAction.Identical) continue;
                // Identical files, and conflicts under Skip, write nothing and are left out.
                if (f.Action == RestoreAction.Conflict && policy == ConflictPolicy.Skip) continue;
                string root = Path.GetPathRoot(f.Target);
                // Under Replace a conflict counts twice because Run first copies the existing
                // target into the saved-files folder and then writes the new copy. Example: 1 GB
                // of new files plus a 500 MB conflict on C:\ needs 2 GB.
                needed[root] = (needed.TryGetValue(root, out var n) ? n : 0) +
                               f.Size * (f.Action == RestoreAction.Conflict && policy == ConflictPolicy.Replace ? 2 : 1);
            }
            var problems = new List<string>();
            // A drive is reported when its free space is below the total plus a 200 MB margin, so
            // the 2 GB example fails with less than 2.2 GB free. Roots whose free space cannot be
            // read are never reported.
            foreach (var kv in needed)
                if (Destinations.TryFree(kv.Key, out long free, out _) && free < kv.Value + 200L * 1024 * 1024)
                    problems.Add($"אין מספיק מקום ב-{kv.Key}: נדרש {Fmt.Size(kv.Value)}, פנוי {Fmt.Size(free)}.");
            return problems;
        }
    }
}
