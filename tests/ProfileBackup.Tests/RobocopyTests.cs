/*
 * Checks the robocopy wrapper in three parts. BuildArgs turns a CopyJob and BackupOptions into one
 * argument string, Describe maps an exit code to a message, and RobocopyLogReader raises events
 * while a UTF-16 log grows. The log test writes and reads the same file at once, polling between
 * writes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VELNENEX.ProfileBackup.Core;
using Xunit;

namespace VELNENEX.ProfileBackup.Tests;

public class RobocopyTests
{
    /// <summary>
    /// Builds a recursive *.docx job with one file exclusion pattern, one excluded folder and one
    /// skipped link, carrying the given manifest entries.
    /// </summary>
    static CopyJob Job(params ManifestEntry[] files)
    {
        var job = Catalog.Job(null, "Test", @"C:\Users\dana\Documents\", @"D:\b", recurse: true, "*.docx");
        job.ExcludeFiles.Add("~$*");
        job.ExcludeDirs.Add(@"C:\Users\dana\Documents\skip");
        job.SkippedLinks = new List<string> { @"C:\Users\dana\Documents\link" };
        job.Files = files.ToList();
        return job;
    }

    [Fact]
    public void BuildArgs_writes_the_options_and_exclusions_and_drops_the_cloud_list_past_the_limit()
    {
        var cloud = new ManifestEntry { Rel = "cloud.docx", Attributes = 0x400000 };
        var offline = new ManifestEntry { Rel = "offline.docx", Attributes = 0x1000 };

        var args = Robocopy.BuildArgs(Job(cloud, offline), @"D:\b", @"C:\t\log.txt", new BackupOptions { LowImpact = true }, out var dropped);
        Assert.False(dropped);
        // The source's trailing separator is gone in the quoted argument, and recursion shows as
        // /E.
        Assert.StartsWith("\"C:\\Users\\dana\\Documents\" \"D:\\b\" \"*.docx\" /E ", args);
        // LowImpact adds /IPG:4 and /XA:O, and the log path goes to /UNILOG.
        Assert.Contains(" /IPG:4 /XA:O /UNILOG:\"C:\\t\\log.txt\"", args);
        // The cloud entry is excluded by its full source path, and the skipped link appears under
        // both /XF and /XD. The offline entry is not listed by name.
        Assert.EndsWith(" /XF \"~$*\" \"" + Path.Combine(@"C:\Users\dana\Documents", "cloud.docx") + "\" \"C:\\Users\\dana\\Documents\\link\""
                      + " /XD \"C:\\Users\\dana\\Documents\\skip\" \"C:\\Users\\dana\\Documents\\link\"", args);

        // With DownloadCloudFiles on and LowImpact off, no cloud path is excluded and neither
        // switch appears.
        var download = Robocopy.BuildArgs(Job(cloud), @"D:\b", "log", new BackupOptions { DownloadCloudFiles = true }, out _);
        Assert.DoesNotContain("/IPG", download);
        Assert.DoesNotContain("/XA:O", download);
        Assert.DoesNotContain("cloud.docx", download);

        // 2,000 long names push the exclusion list past MaxCommandLine.
        var many = Enumerable.Range(0, 2000).Select(i => new ManifestEntry { Rel = $"cloud file number {i}.docx", Attributes = 0x400000 }).ToArray();
        var cut = Robocopy.BuildArgs(Job(many), @"D:\b", "log", new BackupOptions(), out dropped);
        Assert.True(dropped);
        Assert.True(cut.Length < Robocopy.MaxCommandLine);
        // A list that does not fit is dropped as a whole, not cut short, and dropped is set; the
        // other exclusions stay.
        Assert.DoesNotContain("cloud file", cut);
        Assert.EndsWith(" /XF \"~$*\" /XD \"C:\\Users\\dana\\Documents\\skip\" \"C:\\Users\\dana\\Documents\\link\"", cut);
    }

    [Fact]
    public void Describe_reads_the_exit_code_bits_worst_first()
    {
        // -1 stands for a run that never started.
        Assert.Equal("Robocopy לא רץ", Robocopy.Describe(-1));
        // With 25 = 16|8|1 the message for bit 16 wins. With 9 = 8|1 the message for 8 wins, and
        // with 5 = 4|1 the message for 4.
        Assert.Equal("שגיאה חמורה — ההעתקה לא בוצעה (יעד או מקור לא זמינים)", Robocopy.Describe(16 | 8 | 1));
        Assert.Equal("חלק מהקבצים לא הועתקו", Robocopy.Describe(9));
        Assert.Equal("נמצאו אי-התאמות", Robocopy.Describe(5));
        // With 3, the message for bit 1 is chosen over bit 2; bit 2 alone gives the no-changes
        // message.
        Assert.Equal("הועתקו קבצים", Robocopy.Describe(3));
        Assert.Equal("אין שינויים — הכל כבר קיים ביעד", Robocopy.Describe(2));
    }

    [Fact]
    public void The_log_reader_follows_a_log_while_it_is_written()
    {
        using var t = new Tree();
        var path = t.At("robocopy.log");
        var events = new List<string>();
        // Shared for read, write and delete, so the reader can open the log while this stream
        // still holds it.
        using var log = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        void Write(string text)
        {
            // Encodes as UTF-16 little-endian and flushes at once, so the next Poll sees every
            // byte written so far.
            var bytes = Encoding.Unicode.GetBytes(text);
            log.Write(bytes, 0, bytes.Length);
            log.Flush();
        }

        using var reader = new RobocopyLogReader(path);
        reader.FileStarted += (file, size) => events.Add($"file {file} {size}");
        reader.Percent += p => events.Add($"{p}%");
        reader.Error += (file, code, message) => events.Add($"error {code} {file} {message}");

        // The UTF-16 little-endian byte order mark comes first.
        log.Write(new byte[] { 0xFF, 0xFE }, 0, 2);
        Write("\t    New File  \t\t    1234\tC:\\Users\\dana\\Desktop\\a b.txt\r\n  0%\r\n 50");
        reader.Poll();
        // The trailing " 50" has no line end yet, so it is held back rather than reported as 50%.
        Assert.Equal(new[] { @"file C:\Users\dana\Desktop\a b.txt 1234", "0%" }, events);

        // ".5%" completes the held line as 50.5%. An ERROR line is reported only once the next
        // line, its message, is read, and the UNC path keeps its double separator.
        Write(".5%\r\n100%\r\n2026/07/15 10:23:34 ERROR 5 (0x00000005) Copying File C:\\Users\\dana\\Desktop\\b.txt\r\nAccess is denied.\r\n"
            + "\t    New File  \t\t99\t\\\\server\\share\\c.txt\r\n2026/07/15 10:23:35 ERROR 32 (0x00000020) Copying File C:\\x\\d.txt\r\n");
        reader.Poll();
        // Finish reports the last error, which has no message line, with an empty message.
        reader.Finish();
        Assert.Equal(new[]
        {
            @"file C:\Users\dana\Desktop\a b.txt 1234", "0%", "50.5%", "100%",
            @"error 5 C:\Users\dana\Desktop\b.txt Access is denied.",
            @"file \\server\share\c.txt 99",
            @"error 32 C:\x\d.txt ",
        }, events);
    }
}
