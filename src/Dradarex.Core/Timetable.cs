/*
 * The whole saved timetable: courses and personal plans as CourseSession lists, the period grid
 * and the term settings. Week filtering and conflict checks read each session's Weeks text through
 * WeekPattern, where blank text means weeks 1–52. TimetableImporter.Parse calls ValidatePeriods on
 * imported periods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Dradarex.Core;

/// <summary>课程、个人日程、作息和学期设置。</summary>
public sealed class Timetable
{
    public string Name { get; set; } = "我的课表";
    public List<CourseSession> Events { get; set; } = [];
    public List<CourseSession> PersonalPlans { get; set; } = [];
    public List<ClassPeriod> ClassPeriods { get; set; } = [];
    public DateTime? SemesterStart { get; set; }
    public int TotalWeeks { get; set; } = 20;
    public int SelectedWeek { get; set; } = 1;
    public bool TermConfigured { get; set; }

    [JsonIgnore] public bool HasSavedTerm => TermConfigured;

    /// <summary>Counted from the Monday of week 1; days before it give week 0 or less.</summary>
    public int CurrentWeek(DateTime day) => SemesterStart is { } start
        ? (int)Math.Floor((day.Date - start.Date).TotalDays / 7) + 1
        : SelectedWeek;

    public IEnumerable<CourseSession> ForWeek(int week) => Events.Where(c => WeekPattern.Parse(c.Weeks).Contains(week));

    public IEnumerable<CourseSession> PlansForWeek(int week) => PersonalPlans.Where(p => WeekPattern.Parse(p.Weeks).Contains(week));

    /// <summary>Half-open minute ranges on the same day that share a week inside the term.</summary>
    public IEnumerable<CourseSession> ConflictsWith(CourseSession plan)
    {
        // Weeks past TotalWeeks are dropped, so a blank plan pattern (weeks 1–52) in a 20-week
        // term compares only weeks 1–20.
        var weeks = WeekPattern.Parse(plan.Weeks).Where(w => w <= TotalWeeks).ToHashSet();
        // The plan is excluded by Id, so an edited plan does not clash with its saved copy. Ranges
        // that only touch do not clash: for 08:00–09:35 against 09:35–10:20, 575 < 575 is false.
        return Events.Concat(PersonalPlans.Where(p => p.Id != plan.Id))
            .Where(c => c.Day == plan.Day && c.Start < plan.End && plan.Start < c.End
                        && WeekPattern.Parse(c.Weeks).Any(weeks.Contains));
    }

    /// <summary>An import replaces the courses only: plans, the viewed week and a saved term stay.</summary>
    public static Timetable MergeImport(Timetable current, Timetable imported)
    {
        // The imported term is taken only when none was saved and the import carries a start date;
        // otherwise the current term fields stay.
        var term = !current.HasSavedTerm && imported.SemesterStart is not null ? imported : current;
        return new Timetable
        {
            Name = imported.Name,
            Events = imported.Events,
            ClassPeriods = imported.ClassPeriods.Count > 0 ? imported.ClassPeriods : current.ClassPeriods,
            PersonalPlans = current.PersonalPlans,
            SelectedWeek = current.SelectedWeek,
            SemesterStart = term.SemesterStart,
            TotalWeeks = term.TotalWeeks,
            TermConfigured = term.TermConfigured
        };
    }

    public static void ValidatePeriods(IEnumerable<ClassPeriod> periods)
    {
        ClassPeriod? previous = null;
        // Sorting by Number puts duplicates side by side, where the previous check catches them,
        // and allows gaps. For example, period 1 at 08:00–08:45 followed by period 2 starting
        // 08:40 fails the overlap check.
        foreach (var period in periods.OrderBy(p => p.Number))
        {
            if (period.Number < 1) throw new InvalidDataException($"节次应从 1 开始：第{period.Number}节。");
            if (previous?.Number == period.Number) throw new InvalidDataException($"第{period.Number}节重复。");
            if (period.End <= period.Start) throw new InvalidDataException($"第{period.Number}节的下课时间应晚于上课时间。");
            if (previous != null && period.Start < previous.End)
                throw new InvalidDataException($"第{period.Number}节开始于第{previous.Number}节结束之前。");
            previous = period;
        }
    }
}
