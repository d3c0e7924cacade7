/*
 * Formats numbers, sizes, durations and speeds for the window and the reports, and turns a
 * manifest entry's UTC ticks back into a local time.
 */
using System;
using System.Globalization;

namespace VELNENEX.ProfileBackup.Core;

public static class Fmt
{
    static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

    /// <summary>Example: 1536 gives "1.5 KB", 3221225472 gives "3 GB".</summary>
    public static string Size(long bytes)
    {
        double v = bytes;
        int u = 0;
        while (v >= 1024 && u < Units.Length - 1) { v /= 1024; u++; }
        return v.ToString(u == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + Units[u];
    }

    public static string Num(long n) => n.ToString("#,0", CultureInfo.InvariantCulture);

    public static string Duration(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00} שעות"
        : t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} דקות"
        : $"{t.Seconds} שניות";

    public static string Speed(double bytesPerSecond) => Size((long)bytesPerSecond) + " לשנייה";

    public static DateTime FromTicks(long ticks) => new DateTime(ticks, DateTimeKind.Utc).ToLocalTime();
}
