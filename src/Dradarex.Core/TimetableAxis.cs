/*
 * Lays out a vertical timeline for a day's courses and places overlapping courses side by side.
 * Build turns course and bell times into ordered TimeSegments with running tops, so each segment
 * starts where the previous one ends. When bell periods exist, BuildPeriodRows sizes each row from
 * PeriodHeight. Otherwise minutes that have courses are stretched and empty minutes collapse to
 * zero height. Position maps a minute onto that axis, and Place assigns lanes within groups of
 * overlapping courses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradarex.Core;

/// <summary>将真实时间线且只将实际有课的节点放进行流，并维持课表表格的垂直对齐。</summary>
public sealed class TimetableAxis
{
    /// <summary>课表每节的行高。</summary>
    public const double PeriodHeight = 92;
    public List<TimeSegment> Segments { get; } = new();
    public double Height => Segments.Sum(s => s.Height);

    /// <summary>
    /// Interpolates linearly inside the segment that holds the minute. With a segment 480–570 at
    /// top 0 and height 136, minute 525 gives 45*136/90 = 68. Minutes before the first start clamp
    /// to 0, and minutes after the last end clamp to Height.
    /// </summary>
    public double Position(int minute)
    {
        if (Segments.Count == 0 || minute <= Segments[0].Start) return 0;
        if (minute >= Segments[^1].End) return Height;
        var s = Segments.First(s => minute >= s.Start && minute < s.End);
        return s.Top + (minute - s.Start) * s.Height / (s.End - s.Start);
    }

    /// <summary>有作息时按节次分行，否则按真实时间比例放大有课的时间段。</summary>
    public static TimetableAxis Build(IEnumerable<CourseSession> sessions, IEnumerable<ClassPeriod> periods,
        IEnumerable<CourseSession>? personalPlans = null)
    {
        var items = sessions.ToList();
        var bells = periods.ToList();
        var plans = personalPlans?.ToList() ?? [];
        // Any bell periods send the layout to BuildPeriodRows, so the proportional layout below
        // runs only when there are no bells.
        if (bells.Count > 0) return BuildPeriodRows(items, bells, plans);
        var outsideBells = items
            .Where(c => !bells.Any(p => c.Start < p.End && p.Start < c.End)).ToList();
        var points = items.SelectMany(c => new[] { c.Start, c.End })
            .Concat(bells.SelectMany(p => new[] { p.Start, p.End })).Distinct().Order().ToList();
        // With fewer than two distinct times, hourly marks from 480 to 1320 (8:00 to 22:00) stand
        // in, giving a non-empty segment list.
        if (points.Count < 2) points = Enumerable.Range(8, 15).Select(h => h * 60).ToList();
        // Each gap between adjacent points gets 1.15 units per minute, with a floor of 30, if a
        // course covers it. Otherwise it gets 0, so an empty 60-minute gap takes no space.
        var heights = points.Zip(points.Skip(1), (start, end) =>
            (bells.Count != 0 ? outsideBells.Concat(plans) : items).Any(c => c.Start < end && start < c.End)
            || bells.Any(p => p.Start < end && start < p.End)
                ? Math.Max(30, (end - start) * 1.15) : 0).ToArray();

        // Raises each course to at least 136 units, shortest courses first. A shortfall is shared
        // among its non-empty segments in proportion to minutes. For example, a single 90-minute
        // segment of 103.5 becomes 136. If no segment qualifies, the inner loop does not run, so
        // there is no division by a zero duration.
        foreach (var c in items.Select(c => (c.Start, c.End, Min: 136.0))
            .Concat(bells.Select(p => (p.Start, p.End, Min: 64.0)))
            .OrderBy(c => c.End - c.Start))
        {
            var indexes = Enumerable.Range(0, heights.Length)
                .Where(i => heights[i] > 0 && points[i] >= c.Start && points[i + 1] <= c.End).ToList();
            var current = indexes.Sum(i => heights[i]);
            var duration = indexes.Sum(i => points[i + 1] - points[i]);
            if (current < c.Min)
                foreach (var i in indexes) heights[i] += (c.Min - current) * (points[i + 1] - points[i]) / duration;
        }

        var axis = new TimetableAxis();
        var top = 0.0;
        for (var i = 0; i < heights.Length; i++)
        {
            axis.Segments.Add(new TimeSegment(points[i], points[i + 1], top, heights[i]));
            top += heights[i];
        }
        return axis;
    }

    /// <summary>每节课占据一个稳定行，按学校作息固定为 1-2-3-4 / 5-6-7-8。</summary>
    private static TimetableAxis BuildPeriodRows(List<CourseSession> items, List<ClassPeriod> bells,
        List<CourseSession> plans)
    {
        var outside = items
            .Where(c => !bells.Any(p => c.Start < p.End && p.Start < c.End))
            .Concat(plans)
            .ToList();
        var points = items.SelectMany(c => new[] { c.Start, c.End })
            .Concat(bells.SelectMany(p => new[] { p.Start, p.End }))
            .Distinct().Order().ToList();
        var axis = new TimetableAxis();
        var top = 0.0;
        foreach (var (start, end) in points.Zip(points.Skip(1)))
        {
            var bell = bells.FirstOrDefault(p => start >= p.Start && end <= p.End);
            var inside = outside.Where(c => c.Start < end && start < c.End).ToList();
            // A slice inside a bell gets its share of PeriodHeight: a full 45-minute period is 92,
            // and a 20-minute part is about 40.9. Other slices take the largest share among
            // overlapping off-bell courses and plans, or 0 when nothing overlaps.
            var height = bell != null ? PeriodHeight * (end - start) / (bell.End - bell.Start)
                : inside.Count > 0 ? inside.Max(c => PeriodHeight * (end - start) / (c.End - c.Start)) : 0.0;
            axis.Segments.Add(new TimeSegment(start, end, top, height));
            top += height;
        }
        return axis;
    }

    /// <summary>重叠班级各占稳定泳道，并按冲突团簇统一宽度，避免被无冲突的片段拉宽。</summary>
    public static IReadOnlyList<(CourseSession Course, int Lane, int Lanes)> Place(IEnumerable<CourseSession> sessions)
    {
        var result = new List<(CourseSession Course, int Lane, int Lanes)>();
        var cluster = new List<(CourseSession Course, int Lane)>();
        var laneEnds = new List<int>();

        void Finish()
        {
            foreach (var t in cluster) result.Add((t.Course, t.Lane, laneEnds.Count));
            cluster.Clear();
            laneEnds.Clear();
        }

        var clusterEnd = 0;
        // Courses are scanned by start time. A course starting at or after the latest end so far
        // closes the cluster. Each course reuses the first lane already free by its start, or
        // opens a new lane. With A 480–570, B 500–600 and C 580–620, the lanes are 0, 1 and 0, and
        // all three get Lanes = 2.
        foreach (var c in sessions.OrderBy(c => c.Start).ThenBy(c => c.End))
        {
            if (cluster.Count > 0 && c.Start >= clusterEnd) Finish();
            var lane = laneEnds.FindIndex(end => end <= c.Start);
            if (lane < 0) { lane = laneEnds.Count; laneEnds.Add(c.End); }
            else laneEnds[lane] = c.End;
            cluster.Add((c, lane));
            clusterEnd = Math.Max(clusterEnd, cluster.Max(r => r.Course.End));
        }
        Finish();
        return result;
    }
}
