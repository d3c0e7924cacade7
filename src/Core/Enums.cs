/*
 * Declares the enums shared by the backup code: backup modes, result statuses, conflict handling,
 * destination kinds, restore actions and per-file states. It holds no logic.
 */
namespace VELNENEX.ProfileBackup.Core;

// ---------- מצבי הגיבוי ----------

public enum BackupMode
{
    /// <summary>מסמכים, תמונות, דיסקטופ בלבד</summary>
    Quick,
    /// <summary>כל הפרופיל</summary>
    Full,
    /// <summary>בחירה חופשית</summary>
    Custom,
    Files
}

/// <summary>
/// Success has value 0, so a default-initialized BackupStatus reads as Success.
/// </summary>
public enum BackupStatus { Success, Partial, Failed, Stopped }

public enum ConflictPolicy { Skip, Rename, Replace }

public enum DestKind { External, Internal, Network, Cloud, Folder }

public enum RestoreAction { New, Identical, Conflict }

// ---------- מצבי קבצים ----------

/// <summary>מצב גיבוי של קובץ — לא boolean</summary>
public enum FileState
{
    /// <summary>
    /// Pending is value 0, so a new or default FileState starts as Pending.
    /// </summary>
    Pending,        // טרם עובד
    Copied,         // robocopy דיווח על הצלחה
    Verified,       // נמצא ביעד עם הגודל המקורי
    CloudOnly,      // קובץ ענן — לא הורד בכוונה, זה לא כישלון
    Missing,        // robocopy דיווח הצלחה אבל הקובץ לא ביעד
    SizeMismatch,   // נמצא ביעד בגודל אחר
    Failed,         // ניסיון כושל
    SourceGone      // נמחק מהמקור בין הסריקה להעתקה
}
