/*
 * One file of a job's scan: where it sits below the job's source, its size, last write time and
 * attributes as the scan saw them, and what the run and the verification made of it.
 */
namespace VELNENEX.ProfileBackup.Core;

public sealed class ManifestEntry
{
    public string Rel;              // path relative to the job's Source
    public long Size;
    public long WriteTicks;         // last write time in UTC ticks, as Native.TryStat gives it
    public int Attributes;
    public int ErrorCode;           // the Windows error robocopy logged, 0 for none
    public FileState State;
    public string Note;

    /// <summary>
    /// A cloud placeholder: Offline (0x1000), RecallOnOpen (0x40000) or RecallOnDataAccess
    /// (0x400000) says the data is not on this disk.
    /// </summary>
    public bool IsCloudOnly => (Attributes & (0x1000 | 0x40000 | 0x400000)) != 0;
}
