/*
 * Finds the user profiles listed in the machine's profile registry, skipping system, temporary,
 * backup and vanished entries. For each user it resolves the personal folders and OneDrive
 * accounts. Scan calls ReadUserRegistry for each profile. That method reads the user's hive in
 * place when it is loaded, and otherwise loads a temporary copy of NTUSER.DAT, then hands the key
 * to ReadFrom. If no hive can be read, Defaults assumes the standard folder names under the
 * profile and finds OneDrive folders by their names. The result lists the current user first and
 * the rest by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VELNENEX.ProfileBackup.Core
{
    /// <summary>
    /// A OneDrive sync root. A business account takes its name from the registry DisplayName or
    /// from the folder name after "OneDrive - ", and the personal account is always named Personal.
    /// </summary>
    public sealed class OneDriveAccount { public string Folder; public bool Business; public string Name; }

    /// <summary>
    /// RegistryRead is true only when ReadFrom finished on a hive; otherwise Folders and OneDrive
    /// come from Defaults.
    /// </summary>
    public sealed class UserProfile
    {
        public string Sid, Name, Account, Path;
        public bool IsCurrent, RegistryRead;

        /// <summary>Display name -> real local folder (OneDrive redirection resolved).</summary>
        public readonly Dictionary<string, string> Folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<OneDriveAccount> OneDrive = new List<OneDriveAccount>();

        public string Appdata => System.IO.Path.Combine(Path, @"AppData\Roaming");
        public string LocalAppdata => System.IO.Path.Combine(Path, @"AppData\Local");
        public override string ToString() => Name;
    }

    public static class ProfileScanner
    {
        /// <summary>
        /// Each entry holds the key used in Folders, the value name under the Explorer shell-folder
        /// keys, and the subfolder used when that value is missing.
        /// </summary>
        public static readonly (string Name, string Value, string Folder)[] KnownFolders =
        {
            ("Desktop",     "Desktop",                                "Desktop"),
            ("Documents",   "Personal",                               "Documents"),
            ("Downloads",   "{374DE290-123F-4565-9164-39C4925E467B}", "Downloads"),
            ("Pictures",    "My Pictures",                            "Pictures"),
            ("Videos",      "My Video",                               "Videos"),
            ("Music",       "My Music",                               "Music"),
            ("Favorites",   "Favorites",                              "Favorites"),
            ("Contacts",    "{56784854-C6CB-462B-8169-88E350ACB882}", "Contacts"),
            ("SavedGames",  "{4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4}", "Saved Games"),
        };

        private static readonly string[] SystemFolderNames = { "Default", "Default User", "Public", "All Users", "defaultuser0", "WDAGUtilityAccount" };

        public static List<UserProfile> Scan()
        {
            var list = new List<UserProfile>();
            // The running user's SID sets IsCurrent and lets that user's own TEMP profile through
            // the filter below.
            string me = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;

            using (var plist = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
            {
                if (plist == null) return list;
                foreach (var sid in plist.GetSubKeyNames())
                {
                    if (!sid.StartsWith("S-1-5-21-") && !sid.StartsWith("S-1-12-1-")) continue;   // local + AzureAD only
                    if (sid.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)) continue;
                    using (var k = plist.OpenSubKey(sid))
                    {
                        string raw = Environment.ExpandEnvironmentVariables(k?.GetValue("ProfileImagePath") as string ?? "");
                        // Entries with no path, or whose profile folder no longer exists, are
                        // skipped.
                        if (raw.Length == 0 || !Directory.Exists(raw)) continue;
                        string folder = Path.GetFileName(raw.TrimEnd('\\'));
                        if (SystemFolderNames.Contains(folder, StringComparer.OrdinalIgnoreCase)) continue;
                        if (folder.StartsWith("TEMP", StringComparison.OrdinalIgnoreCase) && sid != me) continue;

                        var p = new UserProfile { Sid = sid, Name = folder, Path = raw.TrimEnd('\\'), IsCurrent = sid == me };
                        // If the SID cannot be translated, Account stays null and the profile is
                        // still listed.
                        try { p.Account = new System.Security.Principal.SecurityIdentifier(sid).Translate(typeof(System.Security.Principal.NTAccount)).Value; }
                        catch { /* deleted domain / offline */ }

                        ReadUserRegistry(p);
                        list.Add(p);
                    }
                }
                // Sorting descending on IsCurrent puts the current user first; the rest follow by
                // folder name, ignoring case.
                return list.OrderByDescending(p => p.IsCurrent).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        #region User hive / OneDrive

        private static void ReadUserRegistry(UserProfile p)
        {
            // Any exception while opening, copying or reading the hive falls back to Defaults, in
            // place of the OneDrive accounts read so far.
            try
            {
                using (var live = Microsoft.Win32.Registry.Users.OpenSubKey(p.Sid))
                {
                    if (live != null) { ReadFrom(live, p); return; }

                    string hive = Path.Combine(p.Path, "NTUSER.DAT");
                    if (!File.Exists(hive)) { Defaults(p); return; }

                    // The hive is copied into a temp folder with a unique name and the copy is
                    // loaded. The folder is always deleted afterwards, and errors while deleting
                    // are ignored.
                    string tmp = Path.Combine(Path.GetTempPath(), "VELNENEX-hive-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(tmp);
                    try
                    {
                        string copy = Path.Combine(tmp, "NTUSER.DAT");
                        File.Copy(hive, copy);
                        using (var loaded = Native.LoadHiveCopy(copy))
                        { if (loaded != null) ReadFrom(loaded, p); else Defaults(p); }
                    }
                    finally { try { Directory.Delete(tmp, true); } catch { } }
                }
            }
            catch { p.OneDrive.Clear(); Defaults(p); }
        }

        private static void ReadFrom(Microsoft.Win32.RegistryKey root, UserProfile p)
        {
            using (var usf = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
            using (var sf = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
            {
                foreach (var (name, value, folder) in KnownFolders)
                {
                    // User Shell Folders is read without expansion, so %USERPROFILE% can be
                    // replaced with this profile's path instead of the running user's. Shell
                    // Folders is the fallback, and a missing or empty value gives the default
                    // subfolder under the profile.
                    var raw = usf?.GetValue(value, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) as string
                           ?? sf?.GetValue(value) as string;
                    p.Folders[name] = Resolve(raw, p.Path) ?? Path.Combine(p.Path, folder);
                }
            }
            using (var acc = root.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts"))
            {
                foreach (var sub in acc?.GetSubKeyNames() ?? new string[0])
                {
                    string folder;
                    using (var k = acc.OpenSubKey(sub))
                    {
                        folder = k?.GetValue("UserFolder") as string;
                        // Accounts with no folder, or with a folder already listed (compared after
                        // FileScanner.Norm, ignoring case), are skipped.
                        if (string.IsNullOrEmpty(folder) || p.OneDrive.Any(o => FileScanner.Norm(o.Folder).Equals(FileScanner.Norm(folder), StringComparison.OrdinalIgnoreCase)))
                            continue;
                        // Subkeys whose name starts with Business are business accounts; every
                        // other subkey is recorded as a personal account.
                        bool business = sub.StartsWith("Business", StringComparison.OrdinalIgnoreCase);
                        var name = k.GetValue("DisplayName") as string;
                        p.OneDrive.Add(new OneDriveAccount { Folder = folder.TrimEnd('\\'), Business = business, Name = business ? (string.IsNullOrEmpty(name) ? OneDriveNameFromFolder(folder) : name) : "Personal" });
                    }
                }
            }
            // This flag is set only after both reads complete; an exception earlier leaves it
            // false.
            p.RegistryRead = true;
        }

        private static void Defaults(UserProfile p)
        {
            foreach (var (name, _, folder) in KnownFolders)
                p.Folders[name] = Path.Combine(p.Path, folder);
            // Subfolders named exactly OneDrive, or starting with "OneDrive - ", are taken as sync
            // roots. For example, "OneDrive - Sales" gives a business account named Sales.
            foreach (var d in FileScanner.SubDirs(p.Path))
            {
                string n = Path.GetFileName(d);
                if (n.Equals("OneDrive", StringComparison.OrdinalIgnoreCase))
                    p.OneDrive.Add(new OneDriveAccount { Folder = d, Name = "Personal" });
                else if (n.StartsWith("OneDrive - ", StringComparison.OrdinalIgnoreCase))
                    p.OneDrive.Add(new OneDriveAccount { Folder = d, Business = true, Name = n.Substring(11) });
            }
        }

        private static string OneDriveNameFromFolder(string folder)
        {
            string n = Path.GetFileName(folder.TrimEnd('\\'));
            // Substring(11) removes the 11-character "OneDrive - " prefix; a folder without that
            // prefix keeps its full name.
            return n.StartsWith("OneDrive - ", StringComparison.OrdinalIgnoreCase) ? n.Substring(11) : n;
        }
        public static string Resolve(string raw, string profilePath)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string s = System.Text.RegularExpressions.Regex.Replace(raw, "%USERPROFILE%", profilePath.Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Any other variables expand from this process's environment. The trailing backslash
            // is removed, and an empty result becomes null so the caller uses the default path.
            s = Environment.ExpandEnvironmentVariables(s).TrimEnd('\\');
            return s.Length == 0 ? null : s;
        }
        #endregion
    }
}
