/*
 * Keeps the timetable in one JSON file beside a single backup. Save refreshes the backup only when
 * courses are replaced, and ReadBackup returns that older copy for a restore.
 */
using System.IO;

namespace Dradarex.Core;

/// <summary>课表文件与上次替换课程前的备份。</summary>
public sealed class TimetableStore(string directory)
{
    private readonly string path = Path.Combine(directory, "timetable.json");
    private readonly string backup = Path.Combine(directory, "timetable.backup.json");

    public bool HasBackup => File.Exists(backup);

    public Timetable Load() => File.Exists(path) ? DataStore.Read<Timetable>(path, "课表") : new Timetable();

    public Timetable ReadBackup() => HasBackup
        ? DataStore.Read<Timetable>(backup, "课表备份")
        : throw new InvalidDataException("没有可恢复的课表备份。");

    /// <summary>Replacing the courses first keeps the earlier file as the backup.</summary>
    public void Save(Timetable table, bool replacesCourses)
    {
        // Only one generation is kept: each replacing save overwrites the backup with the file it
        // replaces.
        if (replacesCourses && File.Exists(path)) File.Copy(path, backup, true);
        DataStore.Write(path, table);
    }
}
