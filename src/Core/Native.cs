/*
 * Win32 helpers: long-path prefixes, quick existence and stat checks, a registry hive loaded from
 * a copied file, font registration, known-folder lookup, reparse tags and the elevation check.
 * Calls that need a Windows DLL answer null, 0 or false where the DLL is not there.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace VELNENEX.ProfileBackup.Core;

public static class Native
{
    public static readonly Guid FOLDERID_Downloads  = new Guid("374DE290-123F-4565-9164-39C4925E467B");
    public static readonly Guid FOLDERID_Contacts   = new Guid("56784854-C6CB-462B-8169-88E350ACB882");
    public static readonly Guid FOLDERID_SavedGames = new Guid("4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4");

    /// <summary>
    /// A drive or UNC path of 260 characters or more gets the \\?\ (or \\?\UNC\) prefix, so file
    /// calls accept it past MAX_PATH. Shorter paths, and paths of any other form, stay as they are.
    /// </summary>
    public static string Long(string path)
    {
        if (path.Length < 260 || path.StartsWith(@"\\?\")) return path;
        if (path.StartsWith(@"\\")) return @"\\?\UNC\" + path.Substring(2);
        return path.Length > 2 && path[1] == ':' && path[2] == '\\' ? @"\\?\" + path : path;
    }

    public static bool DirExists(string path) => Directory.Exists(Long(path));

    /// <summary>
    /// True when a file (not a folder) is there. writeTicks is the last write time in UTC ticks.
    /// </summary>
    public static bool TryStat(string path, out long length, out long writeTicks, out int attributes)
    {
        length = writeTicks = 0;
        attributes = 0;
        try
        {
            var f = new FileInfo(Long(path));
            if (!f.Exists) return false;
            length = f.Length;
            writeTicks = f.LastWriteTimeUtc.Ticks;
            attributes = (int)f.Attributes;
            return true;
        }
        catch { return false; }
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegLoadAppKey(string file, out IntPtr key, int desired, int options, int reserved);

    /// <summary>A copied NTUSER.DAT opened for reading, or null when it won't load.</summary>
    public static RegistryKey LoadHiveCopy(string path)
    {
        try
        {
            const int KEY_READ = 0x20019;
            return RegLoadAppKey(path, out var key, KEY_READ, 0, 0) == 0
                ? RegistryKey.FromHandle(new SafeRegistryHandle(key, true)) : null;
        }
        catch { return null; }
    }

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    public static extern int AddFontResourceW(string file);

    [DllImport("shell32.dll")]
    static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

    /// <summary>The folder's path on this machine, or null whenever the lookup fails.</summary>
    public static string KnownFolder(Guid id)
    {
        try
        {
            var hr = SHGetKnownFolderPath(id, 0, IntPtr.Zero, out var p);
            try { return hr == 0 ? Marshal.PtrToStringUni(p) : null; }
            finally { Marshal.FreeCoTaskMem(p); }
        }
        catch { return null; }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FindData
    {
        public int Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
        public uint SizeHigh, SizeLow, Reserved0, Reserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string AlternateName;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindFirstFileW(string name, out FindData data);

    [DllImport("kernel32.dll")]
    static extern bool FindClose(IntPtr handle);

    /// <summary>
    /// The reparse tag of a reparse point (junction 0xA0000003, symbolic link 0xA000000C, OneDrive's
    /// own kinds), or 0 when it can't be read.
    /// </summary>
    public static uint ReparseTag(string path)
    {
        try
        {
            var h = FindFirstFileW(Long(path), out var data);
            if (h == new IntPtr(-1)) return 0;
            FindClose(h);
            return data.Reserved0;
        }
        catch { return 0; }
    }

    public static bool IsAdministrator()
    {
        using (var me = WindowsIdentity.GetCurrent())
            return new WindowsPrincipal(me).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
