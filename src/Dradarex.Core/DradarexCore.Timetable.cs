namespace Dradarex.Core;

/// <summary>Save the effective term time facts from top-level timetable setup.</summary>
public sealed record TimetableTerm(
    string SemesterStart,
    int TotalWeeks,
    bool Configured);
