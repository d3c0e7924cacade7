/*
 * Maps Windows error numbers, as reported in robocopy log lines, to Hebrew descriptions. It also
 * marks the subset of codes after which copying to the destination cannot go on.
 */
namespace VELNENEX.ProfileBackup.Core;

/// <summary>תרגום קודי שגיאה של Windows לתיאור בעברית.</summary>
public static class ErrorKinds
{
    /// <summary>
    /// Several numbers share one description. Any unlisted code, such as 87, falls back to a
    /// generic text that includes the number.
    /// </summary>
    public static string Describe(int code) => code switch
    {
        0 => "",
        5 => "אין הרשאה (Access Denied)",
        32 or 33 => "הקובץ פתוח בתוכנה אחרת (File In Use)",
        111 or 206 => "נתיב ארוך מדי (Path Too Long)",
        112 or 39 => "הדיסק מלא (Disk Full)",
        21 or 31 or 483 or 1117 or 1167 => "הדיסק נותק או לא מוכן (USB Disconnected)",
        51 or 53 or 59 or 64 or 67 or 121 or 1231 or 1232 => "נתיב הרשת לא זמין (Network Path Unavailable)",
        362 or 364 or 369 or 381 or 389 or 390 or 391 or 395 or 396 => "קובץ ענן לא זמין (Cloud File Unavailable)",
        223 => "קובץ גדול מ-4GB לא נתמך בדיסק FAT32",
        2 or 3 => "הקובץ לא נמצא (נמחק במהלך הגיבוי?)",
        1920 or 1921 => "הקובץ לא נגיש (קישור או קובץ מערכת)",
        _ => $"שגיאת Windows {code}"
    };

    /// <summary>שגיאה שמפסיקה את כל המשימה.</summary>
    public static bool IsFatalForDestination(int code) =>
        code is 112 or 39 or 21 or 1167 or 31 or 483;
}
