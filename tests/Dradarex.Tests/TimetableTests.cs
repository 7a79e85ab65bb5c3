using System.Text.Json;
using Dradarex.Core;

namespace Dradarex.Tests;

public sealed class TimetableTests
{
    private static CourseSession Course(string title, int day, int start, int end, string weeks = "每周") =>
        new() { Title = title, Day = day, Start = start, End = end, Weeks = weeks };

    [Fact]
    public void ExportedJsonImportsIntoMergedSavedTableWithBackup()
    {
        var store = new TimetableStore(Directory.CreateTempSubdirectory().FullName);
        var plan = Course("自习", 2, 720, 780);
        var current = new Timetable { SemesterStart = new DateTime(2026, 9, 7), TotalWeeks = 18, TermConfigured = true, SelectedWeek = 4, PersonalPlans = [plan] };
        store.Save(current, false);
        // The shape TimetableWindow.Export writes.
        var exported = JsonSerializer.Serialize(new
        {
            Version = 3,
            Events = new[] { Course("高等数学", 1, 480, 575, "1-16(单周)"), Course("体育", 3, 840, 935, "") },
            PersonalPlans = new[] { Course("不应导入", 1, 0, 60) },
            ClassPeriods = new[] { new ClassPeriod { Number = 1, Start = 480, End = 525 }, new ClassPeriod { Number = 2, Start = 530, End = 575 } },
            SemesterStart = "2027-02-22",
            TotalWeeks = 16,
            Name = "2026 秋"
        }, DataStore.JsonOptions);

        var pending = TimetableImporter.Parse(exported, "文件名");
        // Blank week patterns are filled in before merging, so 体育 ends up on every week.
        foreach (var course in pending.Events.Where(c => string.IsNullOrWhiteSpace(c.Weeks))) course.Weeks = "每周";
        var merged = Timetable.MergeImport(store.Load(), pending);
        store.Save(merged, true);

        var saved = store.Load();
        Assert.Equal("2026 秋", saved.Name);
        Assert.Equal(["高等数学", "体育"], saved.Events.Select(c => c.Title));
        // Day 1 is 周一; 480 minutes is 08:00 and 575 is 09:35.
        Assert.Equal("周一 08:00–09:35", saved.Events[0].DayLabel + " " + saved.Events[0].Clock);
        Assert.Equal("第1节 08:00–08:45", saved.ClassPeriods[0].Label);
        // PersonalPlans in the file are not imported; the saved plan survives with its Id.
        Assert.Equal(plan.Id, Assert.Single(saved.PersonalPlans).Id);
        // TermConfigured was set, so the file's 2027-02-22 start and 16 weeks are ignored. The
        // saved term and week 4 stay.
        Assert.Equal((new DateTime(2026, 9, 7), 18, 4, true), (saved.SemesterStart!.Value, saved.TotalWeeks, saved.SelectedWeek, saved.HasSavedTerm));
        Assert.True(store.HasBackup);
        // The backup holds the table as it was before the import, which had no events.
        Assert.Empty(store.ReadBackup().Events);
        // Week 3 is odd, so the odd-week 高等数学 and the weekly 体育 both show. Week 4 keeps only 体育.
        Assert.Equal([1, 3], saved.ForWeek(3).Select(c => c.Day).Order());
        Assert.Equal([3], saved.ForWeek(4).Select(c => c.Day));
    }

    [Fact]
    public void CsvAndTsvImportByHeaderNames()
    {
        // This covers quoted fields holding commas, doubled quotes, CRLF and LF endings, a blank
        // line that is skipped, and columns out of header order. 10:00–11:35 becomes 600–695.
        var csv = "地点,课程,星期,时间,周次,教师\r\n\"A101, 东楼\",\"线性代数 \"\"提高\"\"\",周二,10:00–11:35,\"1-8\",王老师\n\n教二,英语,星期五,08:00-08:45,,";
        var table = TimetableImporter.Parse(csv, "课表.csv");
        Assert.Equal("课表.csv", table.Name);
        var first = table.Events[0];
        Assert.Equal(("线性代数 \"提高\"", 2, 600, 695, "A101, 东楼", "王老师", "1-8"), (first.Title, first.Day, first.Start, first.End, first.Location, first.Teacher, first.Weeks));
        // An empty 周次 cell stays empty at parse time; it is not defaulted.
        Assert.Equal((5, ""), (table.Events[1].Day, table.Events[1].Weeks));

        // Inside a TSV field a comma is plain text. Full-width digits parse, so 13:00–14:30
        // becomes 780–870.
        var tsv = TimetableImporter.Parse("课程\t星期\t时间\t节次\n物理, 实验\t7\t１３:００-１４:３０\t第5-6节", "x");
        Assert.Equal(("物理, 实验", 7, 780, 870, "第5-6节"), (tsv.Events[0].Title, tsv.Events[0].Day, tsv.Events[0].Start, tsv.Events[0].End, tsv.Events[0].Period));
    }

    [Fact]
    public void MergeTakesTheImportedTermOnlyWhenNoneWasSaved()
    {
        var periods = new List<ClassPeriod> { new() { Number = 1, Start = 480, End = 525 } };
        var current = new Timetable { ClassPeriods = periods, SelectedWeek = 3 };
        var imported = new Timetable { Name = "新", Events = [Course("课", 1, 480, 525)], SemesterStart = new DateTime(2027, 2, 22), TotalWeeks = 16 };
        var merged = Timetable.MergeImport(current, imported);
        // There is no saved start, so the imported term is taken. The selected week and the period
        // list object are kept.
        Assert.Equal((new DateTime(2027, 2, 22), 16, 3), (merged.SemesterStart!.Value, merged.TotalWeeks, merged.SelectedWeek));
        Assert.Same(periods, merged.ClassPeriods);

        // Neither side has a start, so the current 18 weeks stay.
        var noStart = Timetable.MergeImport(new Timetable { TotalWeeks = 18 }, new Timetable { TotalWeeks = 16 });
        Assert.Equal((null, 18), (noStart.SemesterStart, noStart.TotalWeeks));
    }

    [Fact]
    public void WeekPatternsParse()
    {
        Assert.Equal([1, 3, 5, 7], WeekPattern.Parse("1-8(单周)"));
        // Full-width digits, dash and comma are accepted. 2–4 even gives 2 and 4.
        Assert.Equal([2, 4, 9, 10, 11], WeekPattern.Parse("２－４双周，9-11周"));
        Assert.Equal([3, 5, 7], WeekPattern.Parse("7、3,5"));
        Assert.Equal([4, 6], WeekPattern.Parse("4-6周双"));
        // 每周 and blank text both mean weeks 1 through 52.
        Assert.Equal(Enumerable.Range(1, 52), WeekPattern.Parse("每周"));
        Assert.Equal(Enumerable.Range(1, 52), WeekPattern.Parse(" "));
        // Week 0, reversed ranges, Chinese numerals, an unclosed bracket and trailing junk are all
        // refused.
        foreach (var bad in new[] { "0", "5-3", "第一周", "1-4(单周", "3x" })
            Assert.Throws<FormatException>(() => WeekPattern.Parse(bad));
    }

    [Fact]
    public void CurrentWeekCountsFromTheTermStart()
    {
        var table = new Timetable { SemesterStart = new DateTime(2026, 9, 7), SelectedWeek = 5 };
        // Days 0–6 from the start are week 1, up to the last hour. A date before the start gives
        // 0. Without a start, the selected week is used.
        Assert.Equal(1, table.CurrentWeek(new DateTime(2026, 9, 13, 23, 0, 0)));
        Assert.Equal(2, table.CurrentWeek(new DateTime(2026, 9, 14)));
        Assert.Equal(0, table.CurrentWeek(new DateTime(2026, 9, 6)));
        Assert.Equal(5, new Timetable { SelectedWeek = 5 }.CurrentWeek(DateTime.Today));
    }

    [Fact]
    public void PlanConflictsNeedTheSameDayAnOverlapAndAWeekInTheTerm()
    {
        var math = Course("数学", 1, 480, 575, "1-8");
        var late = Course("晚课", 1, 575, 660);
        var otherDay = Course("英语", 2, 480, 575);
        var beyondTerm = Course("补课", 1, 500, 540, "17-20");
        var plan = Course("社团", 1, 540, 600, "2,4");
        var otherPlan = Course("跑步", 1, 590, 620, "4");
        var table = new Timetable { TotalWeeks = 16, Events = [math, late, otherDay, beyondTerm], PersonalPlans = [plan, otherPlan] };

        // 晚课 starts at 575, which is inside 540–600, so it counts. 补课 is left out: its weeks 17–20
        // lie past TotalWeeks 16, and its 540 end only touches the plan's start.
        Assert.Equal(["数学", "晚课", "跑步"], table.ConflictsWith(plan).Select(c => c.Title));
        // Ending at 480, exactly where 数学 starts, is not an overlap.
        Assert.Empty(table.ConflictsWith(Course("早读", 1, 420, 480, "1-16")));
        Assert.Equal(["社团"], table.PlansForWeek(2).Select(p => p.Title));
    }

    [Fact]
    public void ValidPeriodsPass()
    {
        // Periods may come in any order, and touching ends are allowed.
        Timetable.ValidatePeriods([new ClassPeriod { Number = 2, Start = 535, End = 580 }, new ClassPeriod { Number = 1, Start = 480, End = 535 }]);
    }

    /// <summary>
    /// The cases are number 0, a duplicate number, zero length, and an overlap from 530 to 540.
    /// </summary>
    [Theory]
    [InlineData(0, 480, 525, 2, 530, 575)]
    [InlineData(1, 480, 525, 1, 530, 575)]
    [InlineData(1, 480, 480, 2, 530, 575)]
    [InlineData(1, 480, 540, 2, 530, 575)]
    public void InvalidPeriodsAreRefused(int n1, int s1, int e1, int n2, int s2, int e2)
    {
        Assert.Throws<InvalidDataException>(() => Timetable.ValidatePeriods(
            [new ClassPeriod { Number = n1, Start = s1, End = e1 }, new ClassPeriod { Number = n2, Start = s2, End = e2 }]));
    }

    /// <summary>
    /// Row numbers count the header as row 1.
    /// </summary>
    [Theory]
    [InlineData("课程,星期,时间\n,1,08:00-09:00", "第 2 行")]
    [InlineData("课程,星期,时间\n数学,8,08:00-09:00", "第 2 行")]
    [InlineData("课程,星期,时间\n数学,1,8点", "第 2 行")]
    [InlineData("课程,星期,时间\n数学,1,23:00-24:30", "第 2 行")]
    [InlineData("课程,星期,时间\n数学,1,10:00-09:00", "第 2 行")]
    [InlineData("课程,星期,时间,周次\n数学,1,08:00-09:00,单周", "第 2 行")]
    [InlineData("课程,星期,时间\n", "没有课程")]
    [InlineData("名称,日期\n数学,1", "表头")]
    [InlineData("课程,星期,时间\n\"数学,1,08:00-09:00", "引号")]
    [InlineData("{\"events\": [{\"title\": \"数学\", \"day\": 0, \"start\": 480, \"end\": 540}]}", "「数学」")]
    [InlineData("{\"events\": [{\"title\": \"数学\", \"day\": 1, \"start\": 480, \"end\": 540}], \"classPeriods\": [{\"number\": 1, \"start\": 480, \"end\": 470}]}", "第1节")]
    [InlineData("{\"events\": [{\"title\": \"数学\", \"day\": 1, \"start\": 480, \"end\": 540}], \"semesterStart\": \"9/7\"}", "yyyy-MM-dd")]
    [InlineData("{\"events\": ", "JSON")]
    public void BadImportsNameTheProblem(string text, string message)
    {
        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => TimetableImporter.Parse(text, "x")).Message);
    }

    [Fact]
    public void StoreWithoutFilesAndWithABrokenFile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var store = new TimetableStore(folder);
        // With no file, defaults are returned; a missing backup or a broken file throws instead.
        Assert.Equal(("我的课表", 20, 1), (store.Load().Name, store.Load().TotalWeeks, store.Load().SelectedWeek));
        Assert.Throws<InvalidDataException>(store.ReadBackup);
        File.WriteAllText(Path.Combine(folder, "timetable.json"), "{ broken");
        Assert.Throws<InvalidDataException>(store.Load);
    }

    [Fact]
    public void AxisWithoutBellsScalesOnlyTheBusyTimes()
    {
        var a = Course("甲", 1, 480, 575);
        var b = Course("乙", 1, 540, 600);
        var c = Course("丙", 1, 660, 720);
        var axis = TimetableAxis.Build([a, b, c], []);
        Assert.Equal([480, 540, 575, 600, 660], axis.Segments.Select(s => s.Start));
        // The idle gap from 600 to 660 gets no height.
        Assert.Equal(0, axis.Segments.Single(s => s.Start == 600).Height);
        Assert.True(axis.Position(575) - axis.Position(480) >= 136);
        Assert.Equal(axis.Height, axis.Position(800));

        var placed = TimetableAxis.Place([c, b, a]);
        // Overlapping 甲 and 乙 share two lanes; 丙 alone gets one.
        Assert.Equal([("甲", 0, 2), ("乙", 1, 2), ("丙", 0, 1)], placed.Select(p => (p.Course.Title, p.Lane, p.Lanes)));
    }

    [Fact]
    public void AxisWithBellsGivesEachPeriodOneRow()
    {
        var bells = new[] { new ClassPeriod { Number = 1, Start = 480, End = 525 }, new ClassPeriod { Number = 2, Start = 535, End = 580 } };
        var plan = Course("午休", 1, 720, 780);
        // As DrawBoard passes them: the week's courses and plans, then the plans again.
        var axis = TimetableAxis.Build([Course("甲", 1, 480, 580), plan], bells, [plan]);
        Assert.Equal(TimetableAxis.PeriodHeight, axis.Position(535));
        Assert.Equal(2 * TimetableAxis.PeriodHeight, axis.Position(580));
        Assert.Equal(0, axis.Segments.Single(s => s.Start == 525).Height);
        // The plan at 720–780 lies outside the bells, so it adds a third row.
        Assert.Equal(3 * TimetableAxis.PeriodHeight, axis.Height);
    }
}
