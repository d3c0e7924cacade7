/*
 * Describes what a backup can contain and how each part becomes copy jobs. BackupOptions selects
 * catalog items by mode. Each CatalogItem's Jobs function turns a UserProfile into CopyJob
 * records: a source folder, filters, and a destination relative to the backup folder, all built
 * from profile paths and the profile's known-folder map. A CopyJob also holds scan results and run
 * state filled in later. Destination describes a place to write to and formats its title, icon and
 * details for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VELNENEX.ProfileBackup.Core;

/// <summary>What the user asked for.</summary>
public sealed class BackupOptions
{
    public BackupMode Mode = BackupMode.Full;
    public HashSet<string> CustomItems = new();
    public bool SearchPst = true;
    public bool IncludeOst = false;
    public bool DownloadCloudFiles = false;   // force-hydrate cloud placeholders
    public bool LowImpact = false;
    public bool Sha256 = false;               // hash each file (slow on big backups)
    public string ClientName = "";
    /// <summary>
    /// Custom mode ignores the Quick and Full flags. OutlookOst sets neither flag, so it is chosen
    /// only in Custom mode, when its Id is in CustomItems.
    /// </summary>
    public bool Includes(CatalogItem item) => Mode switch
    {
        BackupMode.Quick => item.Quick,
        BackupMode.Full => item.Full,
        _ => CustomItems.Contains(item.Id),
    };
}

/// <summary>One robocopy run: a source folder, the exact files to copy, and where to put them.</summary>
public sealed class CopyJob
{
    public string UserName;            // the profile this job copies
    public string ItemId;              // to which backup item this folder belongs
    public string Source;              // folder the copy starts from
    public string DestRel;             // destination, relative to the backup folder
    public bool IsRemainder;           // the rest of the profile or of OneDrive

    public bool Recurse = true;        // include subfolders (robocopy /E)
    public List<string> Include = new();   // extra include filters, e.g. "*.pst"
    public bool SourceMissing;         // set if the source folder is not there (e.g. merged OneDrive folder)
    public List<string> SkippedLinks;     // reparse points not copied: with /MIR they would be deleted from the backup
    public List<string> UnreadableDirs;   // folders that could not be read at all
    public List<string> ExcludeFiles = new();  // files to skip, e.g. "ntuser*"
    public List<string> ExcludeDirs = new();

    /// <summary>
    /// True only for a recursive job with no include filter, such as a Known folder job. Every
    /// OutlookPst job is false because each one has a *.pst filter.
    /// </summary>
    public bool CopiesEverything => Recurse && Include.Count == 0;
    public List<ManifestEntry> Files;   // files to copy, when the scan decided the list (null: let robocopy scan)
    public List<string> RelDirs;        // folders to recreate - folders matter, empty ones included
    /// <summary>
    /// Zero while Files is null, so a job robocopy will scan itself reports no size rather than an
    /// estimate.
    /// </summary>
    public long Bytes => Files?.Sum(f => f.Size) ?? 0;

    /// <summary>Two jobs that share a key read exactly the same thing - scan once.</summary>
    public string Key => string.Join("|", Source, Recurse,
        string.Join(";", Include), string.Join(";", ExcludeFiles), string.Join(";", ExcludeDirs));

    /// <summary>
    /// Stays -1 until a run stores its result.
    /// </summary>
    public int ExitCode = -1;
    public bool Done;
    public override string ToString() => $"{ItemId}: {Source} -> {DestRel}";
}

/// <summary>What can be copied - independent of who is logged on.</summary>
public sealed class CatalogItem
{
    public string Id;
    public string Title;
    public string Group;
    public bool Quick;
    public bool Full;
    public bool PerUser = true;     // false: not tied to a profile (Public folders, search results)
    /// <summary>
    /// Builds the jobs for one profile. Items with PerUser false ignore the profile they are given.
    /// </summary>
    public Func<UserProfile, List<CopyJob>> Jobs;
}

/// <summary>
/// The full list of what can be copied. Paths are taken from the profile, the
/// environment variables and the known-folder map, NEVER hardcoded usernames.
/// </summary>
public static class Catalog
{
    public const string GWindows = "תיקיות Windows";
    public const string GOutlook = "Outlook";
    public const string GBrowsers = "דפדפנים";
    public const string GApps = "תוכנות והגדרות";
    public const string GMore = "נוספים";

    /// <summary>
    /// Ids must be unique, because Get returns the first item with a matching Id.
    /// </summary>
    public static readonly List<CatalogItem> Items = new()
    {
        // ----- Windows folders -----
        Known("Desktop",   "שולחן עבודה", quick: true),
        Known("Documents", "מסמכים", quick: true),
        Known("Downloads", "הורדות", quick: true),
        Known("Pictures",  "תמונות", quick: true),
        Known("Favorites", "מועדפים", quick: true),
        Known("Videos",    "סרטונים", quick: false),
        Known("Music",     "מוזיקה", quick: false),
        Known("Contacts",  "אנשי קשר", quick: false),
        Known("SavedGames","משחקים שמורים", quick: false),

        new CatalogItem { Id = "ProfileFolders", Title = "תיקיות נוספות בפרופיל", Group = GWindows, Full = true,
            Jobs = ProfileRemainder },

        new CatalogItem { Id = "OneDrive", Title = "OneDrive (שאר התיקיות)", Group = GWindows, Full = true,
            Jobs = OneDriveRemainder },

        // ----- Outlook -----
        new CatalogItem { Id = "OutlookPst", Title = "קובצי PST וארכיון", Group = GOutlook, Full = true, Jobs = p =>
        {
            var list = new List<CopyJob>();
            // Each PST source gets its own destination subfolder, so files with the same name in
            // two sources never land in one folder. Local and Roaming are read flat; Outlook Files
            // is read with its subfolders.
            list.Add(Job(p, "OutlookPst", Path.Combine(p.LocalAppdata, @"Microsoft\Outlook"),
                     @"Outlook\PST\Local", recurse: false, "*.pst"));
            list.Add(Job(p, "OutlookPst", Path.Combine(p.Appdata, @"Microsoft\Outlook"),
                     @"Outlook\PST\Roaming", recurse: false, "*.pst"));
            list.Add(Job(p, "OutlookPst", Path.Combine(Folder(p, "Documents"), "Outlook Files"),
                     @"Outlook\PST\Outlook Files", recurse: true, "*.pst"));
            return list;
        }},

        new CatalogItem { Id = "OutlookSignatures", Title = "חתימות Outlook", Group = GOutlook, Full = true, Jobs = p =>
        {
            return new List<CopyJob> { Job(p, "OutlookSignatures", Path.Combine(p.Appdata, @"Microsoft\Signatures"),
                                     @"Outlook\Signatures", recurse: true) };
        }},

        new CatalogItem { Id = "OutlookTemplates", Title = "תבניות Outlook", Group = GOutlook, Full = true, Jobs = p =>
        {
            var list = new List<CopyJob>();
            list.Add(Job(p, "OutlookTemplates", Path.Combine(p.Appdata, @"Microsoft\Templates"),
                         @"Outlook\Templates", recurse: false, "*.oft"));
            return list;
        }},

        new CatalogItem { Id = "OutlookAutoComplete", Title = "השלמה אוטומטית (NK2)", Group = GOutlook, Full = true, Jobs = p =>
        {
            var list = new List<CopyJob>();
            list.Add(Job(p, "OutlookAutoComplete", Path.Combine(p.Appdata, @"Microsoft\Outlook"),
                         @"Outlook\NK2", recurse: false, "*.nk2"));
            list.Add(Job(p, "OutlookAutoComplete", Path.Combine(p.LocalAppdata, @"Microsoft\Outlook\RoamCache"),
                         @"Outlook\AutoComplete", recurse: false, "Stream_Autocomplete*.dat"));
            return list;
        }},

        new CatalogItem { Id = "OutlookOst", Title = "קובצי OST (מטמון)", Group = GOutlook, Jobs = p =>
        {
            var list = new List<CopyJob>();
            list.Add(Job(p, "OutlookOst", Path.Combine(p.LocalAppdata, @"Microsoft\Outlook"),
                         @"Outlook\OST", recurse: false, "*.ost"));
            return list;
        }},

        // ----- Browsers -----
        new CatalogItem { Id = "Chrome", Title = "Google Chrome", Group = GBrowsers, Full = true,
            Jobs = p => Chromium(p, "Chrome", @"Google\Chrome\User Data") },

        new CatalogItem { Id = "Edge", Title = "Microsoft Edge", Group = GBrowsers, Full = true,
            Jobs = p => Chromium(p, "Edge", @"Microsoft\Edge\User Data") },

        new CatalogItem { Id = "Firefox", Title = "Mozilla Firefox", Group = GBrowsers, Full = true,
            Jobs = Firefox },

        // ----- Applications and settings -----
        new CatalogItem { Id = "StickyNotes", Title = "פתקים (Sticky Notes)", Group = GApps, Full = true, Jobs = p =>
        {
            // The two Sticky Notes locations go to separate destinations, with the Roaming one in
            // a Legacy subfolder, so their files never mix.
            return new List<CopyJob> { Job(p, "StickyNotes", Path.Combine(p.LocalAppdata, @"Packages\Microsoft.MicrosoftStickyNotes_8wekyb3d8bbwe\LocalState"),
                                     @"ApplicationSettings\StickyNotes", recurse: true),
                             Job(p, "StickyNotes", Path.Combine(p.Appdata, @"Microsoft\Sticky Notes"),
                                     @"ApplicationSettings\StickyNotes\Legacy", recurse: true) };
        }},

        new CatalogItem { Id = "OfficeTemplates", Title = "תבניות Word ו-Excel", Group = GApps, Full = true, Jobs = p =>
        {
            return new List<CopyJob> { Job(p, "OfficeTemplates", Path.Combine(p.Appdata, @"Microsoft\Templates"),
                                     @"ApplicationSettings\Office\Templates", recurse: true),
                             Job(p, "OfficeTemplates", Path.Combine(p.Appdata, @"Microsoft\Excel\XLSTART"),
                                     @"ApplicationSettings\Office\XLSTART", recurse: true),
                             Job(p, "OfficeTemplates", Path.Combine(p.Appdata, @"Microsoft\Word\STARTUP"),
                                     @"ApplicationSettings\Office\WordStartup", recurse: true) };
        }},

        new CatalogItem { Id = "Dictionaries", Title = "מילונים מותאמים אישית", Group = GApps, Full = true, Jobs = p =>
        {
            return new List<CopyJob> { Job(p, "Dictionaries", Path.Combine(p.Appdata, @"Microsoft\UProof"),
                                     @"ApplicationSettings\Office\UProof", recurse: true),
                             Job(p, "Dictionaries", Path.Combine(p.Appdata, @"Microsoft\Spelling"),
                                     @"ApplicationSettings\Office\Spelling", recurse: true) };
        }},

        new CatalogItem { Id = "Fonts", Title = "גופנים שהמשתמש התקין", Group = GApps, Full = true, Jobs = p =>
        {
            // Not recursive, so only files sitting directly in the per-user font folder are
            // copied.
            return new List<CopyJob> { Job(p, "Fonts", Path.Combine(p.LocalAppdata, @"Microsoft\Windows\Fonts"),
                                     @"ApplicationSettings\Fonts", recurse: false) };
        }},

        new CatalogItem { Id = "QuickAccess", Title = "גישה מהירה (תיקיות מוצמדות)", Group = GApps, Full = true, Jobs = p =>
        {
            var list = new List<CopyJob>();
            list.Add(Job(p, "QuickAccess",
                         Path.Combine(p.Appdata, @"Microsoft\Windows\Recent\AutomaticDestinations"),
                         @"ApplicationSettings\QuickAccess", recurse: false,
                         "f01b4d95cf55d32a.automaticDestinations-ms"));
            return list;
        }},

        new CatalogItem { Id = "NotepadPP", Title = "Notepad++", Group = GApps, Full = true, Jobs = p =>
        {
            return new List<CopyJob> { Job(p, "NotepadPP", Path.Combine(p.Appdata, "Notepad++"),
                                     @"ApplicationSettings\Notepad++", recurse: true) };
        }},

        // ----- Extra -----
        new CatalogItem { Id = "Public", Title = "תיקיות ציבוריות (Public)", Group = GMore, Full = true, PerUser = false,
            Jobs = _ => PublicJobs() },

        new CatalogItem { Id = "PstSearch", Title = "קובצי PST במקומות אחרים בדיסק", Group = GMore, Full = true, PerUser = false,
            Jobs = _ => new List<CopyJob>() }, // filled in by the PST search
    };

    /// <summary>
    /// Throws InvalidOperationException for an unknown id.
    /// </summary>
    public static CatalogItem Get(string id) => Items.First(i => i.Id == id);

    // ------------------------------------------------------------------ builders

    public static string Folder(UserProfile p, string key) =>
        p.Folders.TryGetValue(key, out var v) ? v : Path.Combine(p.Path, key);

    /// <summary>
    /// The key serves as the Id, as the lookup key into the profile's folder map and as the
    /// destination folder name, so Desktop is copied to Desktop in the backup. A key missing from
    /// the map falls back to the profile path plus the key.
    /// </summary>
    static CatalogItem Known(string key, string title, bool quick) => new()
    {
        Id = key, Title = title, Group = GWindows, Quick = quick, Full = true,
        Jobs = p => new List<CopyJob> { Job(p, key, Folder(p, key), key) }
    };

    /// <summary>
    /// Trailing backslashes are removed from Source, so the same folder always yields the same Key.
    /// With no include patterns Include is empty, and CopiesEverything then depends only on
    /// recurse. A null profile, as PublicJobs passes, gives a null UserName.
    /// </summary>
    public static CopyJob Job(UserProfile p, string item, string source, string dest, bool recurse = true, params string[] include) => new()
    {
        UserName = p?.Name,
        ItemId = item,
        Source = source.TrimEnd('\\'),
        DestRel = dest,
        Recurse = recurse,
        Include = include.ToList(),
    };

    // The rest of the profile root. Only the folders we did NOT already handle
    // individually are picked up here.
    static List<CopyJob> ProfileRemainder(UserProfile p)
    {
        // One recursive job over the whole profile root, skipping files that match ntuser*.
        var job = Job(p, "ProfileFolders", p.Path, "ProfileFolders");
        job.IsRemainder = true;
        job.ExcludeFiles.Add("ntuser*");
        // Excluded folders are added by full path. A folder is excluded when its name matches
        // ProfilePlumbing ignoring case, starts with a dot, or starts with OneDrive (the OneDrive
        // item copies those). It is also excluded when it is both Hidden and System; Hidden alone
        // is not enough. A folder whose attributes cannot be read skips this check and is
        // therefore not excluded.
        foreach (var dir in FileScanner.SubDirs(p.Path))
        {
            var name = Path.GetFileName(dir);
            FileAttributes attrs;
            try { attrs = File.GetAttributes(dir); }
            catch { continue; }
            if (ProfilePlumbing.Contains(name, StringComparer.OrdinalIgnoreCase) ||
                name.StartsWith(".") || name.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase) ||
                ((attrs & FileAttributes.Hidden) != 0 && (attrs & FileAttributes.System) != 0))
                job.ExcludeDirs.Add(dir);
        }
        return new List<CopyJob> { job };
    }

    // OneDrive: every account it knows about, personal or business.
    static List<CopyJob> OneDriveRemainder(UserProfile p) =>
        p.OneDrive.Select(o =>
        {
            // One job per account on the profile, each copying the account's whole folder.
            // Personal goes to OneDrive\Personal. A business account named "A: B" goes to
            // OneDrive\Business - A_ B after Safe. With no accounts the list is empty.
            var job = Job(p, "OneDrive", o.Folder, @"OneDrive\" + Safe(o.Business ? $"Business - {o.Name}" : "Personal"));
            job.IsRemainder = true;
            return job;
        }).ToList();

    /// <summary>
    /// Used as include filters on a non-recursive job, so only these files at the top of each
    /// browser profile folder are copied.
    /// </summary>
    static readonly string[] ChromiumFiles =
        { "Bookmarks", "Bookmarks.bak", "History", "Favicons", "Top Sites", "Shortcuts" };

    /// <summary>
    /// Keeps only "Default" (exact case) and names starting with "Profile " (any case), so for
    /// example "Guest Profile" and "System Profile" are skipped. Chrome's "Profile 1" goes to
    /// Browsers\Chrome\Profile 1.
    /// </summary>
    static List<CopyJob> Chromium(UserProfile p, string name, string userData)
    {
        // Only the Default profile and the numbered "Profile N" ones.
        return FileScanner.SubDirs(Path.Combine(p.LocalAppdata, userData))
            .Where(d => { var n = Path.GetFileName(d); return n == "Default" || n.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase); })
            .Select(d => Job(p, name, d, $"Browsers\\{name}\\{Path.GetFileName(d)}", recurse: false, ChromiumFiles))
            .ToList();
    }

    static List<CopyJob> Firefox(UserProfile p)
    {
        var list = new List<CopyJob>();
        // Two jobs per profile folder: the two database files at its top level, and the whole
        // bookmarkbackups folder placed below the same destination.
        foreach (var d in FileScanner.SubDirs(Path.Combine(p.Appdata, @"Mozilla\Firefox\Profiles")))
        {
            var dest = @"Browsers\Firefox\" + Path.GetFileName(d);
            list.Add(Job(p, "Firefox", d, dest, recurse: false, "places.sqlite", "favicons.sqlite"));
            list.Add(Job(p, "Firefox", Path.Combine(d, "bookmarkbackups"), dest + @"\bookmarkbackups", recurse: true));
        }
        return list;
    }

    static List<CopyJob> PublicJobs()
    {
        // The root comes from the PUBLIC environment variable, with a fixed path when it is unset.
        // The six subfolders are copied with no profile attached.
        var pub = Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public";
        return new[] { "Desktop", "Documents", "Pictures", "Videos", "Music", "Downloads" }
            .Select(n => Job(null, "Public", Path.Combine(pub, n), @"Other\Public\" + n)).ToList();
    }

    /// <summary>
    /// Replaces every invalid file-name character with '_', then trims white space and then
    /// trailing dots. Example: "A: B. " becomes "A_ B. ", then "A_ B.", then "A_ B". A null name
    /// throws, and the result can be empty, which FolderName checks for.
    /// </summary>
    public static string Safe(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name.Trim().TrimEnd('.');
    }

    /// <summary>
    /// Profile-root folder names that ProfileRemainder never copies, compared ignoring case.
    /// </summary>
    static readonly string[] ProfilePlumbing =
    {
        "AppData", "Application Data", "Local Settings",
        "Cookies", "NetHood", "PrintHood", "Recent", "SendTo", "Start Menu",
        "Templates", "My Documents", "Searches", "Links", "3D Objects",
        "IntelGraphicsProfiles", "MicrosoftEdgeBackups", "ansel", "Tracing",
    };
}

// ---------------------------------------------------------------------------
// Destinations
// ---------------------------------------------------------------------------
public sealed class Destination
{
    public DestKind Kind;
    public string Path { get; set; }          // e.g. "D:\" or a backup folder
    public string Label;         // volume label
    public string FileSystem { get; set; }
    public long Total, Free;
    public string Provider;      // cloud sync provider, e.g. OneDrive

    /// <summary>
    /// Cloud shows the provider. Folder shows the last path segment, or the whole path when there
    /// is none, as with "D:\". Drive kinds show the path without its trailing backslash, two
    /// spaces, then the label, or KindName when the label is empty.
    /// </summary>
    public string Title => Kind switch
    {
        DestKind.Cloud => Provider,
        DestKind.Folder => System.IO.Path.GetFileName(Path.TrimEnd('\\')) is { Length: > 0 } n ? n : Path,
        _ => $"{Path.TrimEnd('\\')}  {(string.IsNullOrEmpty(Label) ? KindName : Label)}"
    };

    public string Icon => Kind switch
    {
        DestKind.External => "\uE88E", // drive
        DestKind.Internal => "\uEDA2", // hard drive
        DestKind.Network => "\uE8CE",  // globe
        DestKind.Cloud => "\uE753",    // cloud
        _ => "\uE8B7",                 // folder
    };

    public string KindName => Kind switch
    {
        DestKind.External => "דיסק חיצוני",
        DestKind.Internal => "דיסק פנימי",
        DestKind.Network => "כונן רשת",
        DestKind.Cloud => "תיקיית ענן",
        _ => "תיקייה",
    };

    public string Details
    {
        get
        {
            // Free space is shown only when Total is above zero, and the path only for the cloud
            // and folder kinds. Each separator is wrapped in right-to-left marks (U+200F) so it
            // keeps its place within Hebrew text.
            var parts = new List<string> { KindName };
            if (Total > 0) parts.Add($"פנוי {Fmt.Size(Free)} מתוך {Fmt.Size(Total)}");
            if (!string.IsNullOrEmpty(FileSystem)) parts.Add(FileSystem);
            if (Kind == DestKind.Cloud || Kind == DestKind.Folder) parts.Add(Path);
            return string.Join("\u200F · \u200F", parts);
        }
    }
}
