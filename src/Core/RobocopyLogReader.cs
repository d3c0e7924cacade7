/*
 * Tails a robocopy UTF-16 log while robocopy is still writing it, and turns its lines into events.
 * Poll reads every byte available so far, decodes it, and splits it into lines; a line with no end
 * yet waits in _pending. Line classifies each line as a percent, an error header, an error message
 * or a file start. An error header is held until its message line arrives, so Error fires one line
 * late. Finish must run after robocopy exits to emit the last partial line and any held error.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VELNENEX.ProfileBackup.Core;

/// <summary>קריאה חיה של לוג Robocopy בזמן שהוא נכתב.</summary>
public sealed class RobocopyLogReader : IDisposable
{
    // Robocopy error line. Format:
    // 2026/07/15 10:23:34 ERROR 5 (0x00000005) Getting File Attributes Destination <path> ...
    static readonly Regex ErrorLine = new(
        @"^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d ERROR (\d+) \(0x[0-9A-Fa-f]+\) .*?((?:[A-Za-z]:\\|\\\\).*)$",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches robocopy's per-file progress lines, such as "  45.5%".
    /// </summary>
    static readonly Regex PercentLine = new(@"^\s*(\d{1,3}(?:\.\d+)?)%\s*$", RegexOptions.Compiled);

    public event Action<string, long>? FileStarted;        // (מקור, גודל) — קובץ חדש התחיל
    public event Action<double>? Percent;                  // 0..100 של הקובץ הנוכחי
    public event Action<string, int, string>? Error;       // (נתיב, קוד, תאור מקורי)

    private readonly string _path;
    private FileStream? _fs;
    /// <summary>
    /// The decoder keeps state between calls, so a character split across two 64 KB reads is
    /// completed on the next read.
    /// </summary>
    private readonly Decoder _dec = new UnicodeEncoding(false, true).GetDecoder(); // UTF-16LE
    /// <summary>
    /// The BOM check runs once, on the first read of at least two bytes.
    /// </summary>
    private bool _bomSkipped;
    private readonly StringBuilder _pending = new();
    private readonly byte[] _buf = new byte[64 * 1024];
    private readonly char[] _chars = new char[64 * 1024];
    /// <summary>
    /// Set by an error header and cleared once Error has fired, so at most one error is held at a
    /// time.
    /// </summary>
    private string? _pendingErrorPath;
    private int _pendingErrorCode;

    public RobocopyLogReader(string path) => _path = path;

    /// <summary>שואב עד הסוף המוכר. קוראים מה-Tick של ה-UI.</summary>
    public void Poll()
    {
        // The file is opened lazily because robocopy may not have created it yet. Sharing
        // ReadWrite and Delete lets robocopy keep writing it.
        if (_fs == null)
        {
            if (!File.Exists(_path)) return;
            try { _fs = new(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
            catch (IOException) { return; }   // הקובץ נעול — ננסה שוב בקריאה הבאה
        }

        int n;
        // Reads up to the current end of file. The next Poll continues from the same stream
        // position.
        while ((n = _fs.Read(_buf, 0, _buf.Length)) > 0)
        {
            var start = 0;
            if (!_bomSkipped && n >= 2)
            {
                _bomSkipped = true;
                if (_buf[0] == 0xFF && _buf[1] == 0xFE) start = 2; // BOM UTF-16LE
            }
            var charCount = _dec.GetChars(_buf, start, n - start, _chars, 0);
            for (var i = 0; i < charCount; i++)
            {
                var ch = _chars[i];
                // CR and LF each end a line. A CRLF pair yields an empty line, which Line ignores.
                if (ch == '\r' || ch == '\n')
                {
                    Line(_pending.ToString());
                    _pending.Clear();
                }
                else _pending.Append(ch);
            }
        }
    }

    /// <summary>Close-time flush of the pending line and pending error.</summary>
    public void Finish()
    {
        Poll(); // drain
        if (_pending.Length > 0)
        {
            Line(_pending.ToString());
            _pending.Clear();
        }
        // If the log ends right after an error header, the error is still reported, with an empty
        // message.
        FlushError("");
    }

    private void Line(string line)
    {
        if (line.Length == 0) return;

        // Percent lines are the most frequent, so they are tested first.
        var p = PercentLine.Match(line);
        if (p.Success)
        {
            Percent?.Invoke(double.Parse(p.Groups[1].Value, CultureInfo.InvariantCulture));
            return;
        }

        var e = ErrorLine.Match(line);
        if (e.Success)
        {
            // A second header before any message flushes the first error with an empty message.
            FlushError("");
            _pendingErrorCode = int.Parse(e.Groups[1].Value);
            _pendingErrorPath = e.Groups[2].Value.Trim();
            return;
        }

        // The line after an error line holds the error message
        if (_pendingErrorPath is not null && !line.StartsWith("\t"))
        {
            FlushError(line.Trim());
            return;
        }

        // File line: tab-separated fields, size then path at the end
        var parts = line.Split('\t').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        if (parts.Length >= 3 && long.TryParse(parts[parts.Length - 2], out var size) && LooksLikePath(parts[parts.Length - 1]))
            FileStarted?.Invoke(parts[parts.Length - 1], size);
    }

    private void FlushError(string message)
    {
        if (_pendingErrorPath is null) return;
        Error?.Invoke(_pendingErrorPath, _pendingErrorCode, message);
        _pendingErrorPath = null;
    }

    /// <summary>
    /// Accepts UNC paths and drive paths such as "C:\x". A relative "C:x" does not pass.
    /// </summary>
    private static bool LooksLikePath(string s) => s.StartsWith(@"\\") || (s.Length > 2 && s[1] == ':' && s[2] == '\\');

    public void Dispose() => _fs?.Dispose();
}
