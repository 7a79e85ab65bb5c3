namespace Dradarex.Core;

/// <summary>The term set in the timetable, as the bridge hands it to the browser extension.</summary>
public sealed record TimetableTerm(
    string SemesterStart,
    int TotalWeeks,
    bool Configured);
