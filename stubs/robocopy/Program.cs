/*
 * Stand-in for Windows' robocopy.exe, for machines that don't have it. It takes the command line
 * that Robocopy.BuildArgs writes and does that work for real: copies the source's files (and with
 * /E its folders, empty ones too), keeps last write times, never deletes at the destination, skips
 * a file whose copy already has the same size and time, writes the /UNILOG log in the shape
 * RobocopyLogReader reads, and exits with robocopy's bits (0 nothing copied, 1 copied, 8 some
 * failed, 16 nothing could be done). Switches that only tune Windows' copy change nothing here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

static class Program
{
    static readonly string[] Switches =
        { "E", "COPY", "DCOPY", "R", "W", "FFT", "DST", "XX", "FP", "BYTES", "NDL", "NJH", "NJS", "TBD", "IPG", "XA", "UNILOG", "XF", "XD" };

    static readonly List<Regex> Include = new(), ExcludeFiles = new(), ExcludeDirs = new();
    static bool Recurse, SkipOffline;
    static StreamWriter Log;
    static int Exit;

    static bool IsSwitch(string arg, out string name, out string value)
    {
        var colon = arg.IndexOf(':');
        name = arg.Length > 1 && arg[0] == '/' ? (colon > 0 ? arg.Substring(1, colon - 1) : arg.Substring(1)).ToUpperInvariant() : "";
        value = colon > 0 ? arg.Substring(colon + 1) : "";
        return Switches.Contains(name);
    }

    /// <summary>A * and ? pattern, or a full path, matched whole and ignoring case.</summary>
    static Regex Pattern(string s) =>
        new Regex("^" + Regex.Escape(s).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);

    static int Main(string[] args)
    {
        if (args.Length < 2) return 16;
        string source = args[0], dest = args[1], logFile = null;
        List<Regex> list = Include;
        foreach (var arg in args.Skip(2))
        {
            if (!IsSwitch(arg, out var name, out var value)) { list?.Add(Pattern(arg)); continue; }
            list = name == "XF" ? ExcludeFiles : name == "XD" ? ExcludeDirs : null;
            if (name == "E") Recurse = true;
            if (name == "XA") SkipOffline = value.ToUpperInvariant().Contains("O");
            if (name == "UNILOG") logFile = value;
        }

        using (Log = logFile == null ? StreamWriter.Null : new StreamWriter(logFile, false, new UnicodeEncoding(false, true)) { AutoFlush = true, NewLine = "\r\n" })
        {
            if (!Directory.Exists(source))
            {
                Error(2, "Accessing Source Directory", source, "The system cannot find the file specified.");
                return 16;
            }
            try { Directory.CreateDirectory(dest); }
            catch (Exception ex)
            {
                Error(Code(ex), "Creating Destination Directory", dest, ex.Message);
                return 16;
            }
            Copy(source, dest);
        }
        return Exit;
    }

    static bool Matches(List<Regex> list, string path) =>
        list.Any(r => r.IsMatch(Path.GetFileName(path)) || r.IsMatch(path));

    static void Copy(string source, string dest)
    {
        string[] files, dirs;
        try { files = Directory.GetFiles(source); dirs = Directory.GetDirectories(source); }
        catch (Exception ex)
        {
            Error(Code(ex), "Scanning Source Directory", source, ex.Message);
            Exit |= 8;
            return;
        }
        foreach (var file in files)
        {
            var name = Path.GetFileName(file);
            if (Include.Count > 0 && !Include.Any(r => r.IsMatch(name))) continue;
            if (Matches(ExcludeFiles, file)) continue;
            if (SkipOffline && (File.GetAttributes(file) & FileAttributes.Offline) != 0) continue;

            var target = Path.Combine(dest, name);
            var src = new FileInfo(file);
            var old = new FileInfo(target);
            // The same size and last write time (within the two seconds of /FFT) means the file is
            // there already.
            if (old.Exists && old.Length == src.Length && Math.Abs((old.LastWriteTimeUtc - src.LastWriteTimeUtc).TotalSeconds) <= 2)
                continue;
            try
            {
                Log.WriteLine("\t    New File  \t\t{0}\t{1}", src.Length, file);
                Log.WriteLine("  0%");
                File.Copy(file, target, true);
                File.SetLastWriteTimeUtc(target, src.LastWriteTimeUtc);
                Log.WriteLine("100%");
                Exit |= 1;
            }
            catch (Exception ex)
            {
                Error(Code(ex), "Copying File", file, ex.Message);
                Exit |= 8;
            }
        }
        if (!Recurse) return;
        foreach (var dir in dirs)
        {
            if (Matches(ExcludeDirs, dir)) continue;
            var target = Path.Combine(dest, Path.GetFileName(dir));
            Directory.CreateDirectory(target);
            Copy(dir, target);
        }
    }

    static int Code(Exception ex) =>
        ex is UnauthorizedAccessException ? 5 : ex is FileNotFoundException ? 2 : ex is DirectoryNotFoundException ? 3 : ex.HResult & 0xFFFF;

    static void Error(int code, string action, string path, string message)
    {
        Log.WriteLine("{0:yyyy/MM/dd HH:mm:ss} ERROR {1} (0x{1:X8}) {2} {3}", DateTime.Now, code, action, path);
        Log.WriteLine(message);
    }
}
