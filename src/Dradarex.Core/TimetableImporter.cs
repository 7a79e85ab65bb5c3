/*
 * Turns pasted or downloaded text into a Timetable. Text whose first non-blank character is { is
 * read as the exported JSON document, and anything else as a CSV or TSV table with a named header
 * row. Both paths normalize each course and pass it through Check, and Parse then rejects a result
 * with no courses or bad periods. Every problem surfaces as an InvalidDataException whose message
 * names the row or course.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dradarex.Core;

/// <summary>读取课表扩展或导出文件的 JSON，以及带表头的 CSV / TSV。</summary>
public static class TimetableImporter
{
    private static readonly string[] Columns = ["课程", "星期", "时间", "节次", "教师", "地点", "周次"];
    /// <summary>
    /// Accepts H:mm or HH:mm on both sides, joined by a hyphen, en or em dash, or tilde, for
    /// example "8:00 – 9:35"; callers fold fullwidth forms with NFKC first.
    /// </summary>
    private static readonly Regex TimeRange = new(@"^(\d{1,2}):(\d{2})\s*[-–—~]\s*(\d{1,2}):(\d{2})$");

    /// <summary>The shape TimetableWindow.Export writes; personal plans in it are not read.</summary>
    private sealed record Document(string? Name, List<CourseSession>? Events, List<ClassPeriod>? ClassPeriods,
        string? SemesterStart, int? TotalWeeks);

    public static Timetable Parse(string text, string name)
    {
        // Strips a byte-order mark and leading whitespace, so a file saved with a BOM still starts
        // with { for the JSON test.
        text = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        var table = text.StartsWith('{') ? ParseJson(text, name) : ParseCsv(text, name);
        if (table.Events.Count == 0) throw new InvalidDataException("课表中没有课程。");
        Timetable.ValidatePeriods(table.ClassPeriods);
        return table;
    }

    private static Timetable ParseJson(string text, string name)
    {
        Document document;
        try { document = JsonSerializer.Deserialize<Document>(text, DataStore.JsonOptions)!; }
        catch (JsonException e) { throw new InvalidDataException("课表 JSON 格式不正确：" + e.Message); }
        var events = document.Events ?? [];
        for (var i = 0; i < events.Count; i++)
        {
            var c = events[i];
            // JSON can give explicit nulls for these strings despite their non-null defaults, so
            // each is reset to empty, and an empty Id gets a fresh one.
            c.Title = c.Title?.Trim() ?? "";
            c.Teacher ??= "";
            c.Location ??= "";
            c.Period ??= "";
            c.Weeks ??= "";
            if (string.IsNullOrEmpty(c.Id)) c.Id = Guid.NewGuid().ToString("N");
            Check(c, $"第 {i + 1} 门课程{(c.Title.Length > 0 ? $"「{c.Title}」" : "")}");
        }
        DateTime? start = null;
        // A blank start date leaves the term unset, and a missing TotalWeeks falls back to the
        // Timetable default of 20.
        if (!string.IsNullOrWhiteSpace(document.SemesterStart))
            start = DateTime.TryParseExact(document.SemesterStart, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                ? day : throw new InvalidDataException($"学期开始日期「{document.SemesterStart}」应写成 yyyy-MM-dd。");
        return new Timetable
        {
            Name = string.IsNullOrWhiteSpace(document.Name) ? name : document.Name.Trim(),
            Events = events,
            ClassPeriods = document.ClassPeriods ?? [],
            SemesterStart = start,
            TotalWeeks = document.TotalWeeks ?? new Timetable().TotalWeeks
        };
    }

    private static Timetable ParseCsv(string text, string name)
    {
        // The separator is chosen from the first line only: any tab there means TSV, otherwise
        // comma.
        var header = text[..(text.IndexOfAny(['\r', '\n']) is var end and >= 0 ? end : text.Length)];
        var rows = ReadRows(text, header.Contains('\t') ? '\t' : ',');
        // Headers match exactly after trimming; a missing optional column maps to -1, which Cell
        // reads as an empty cell, as it does for short rows.
        var index = Columns.ToDictionary(c => c, c => rows.Count > 0 ? rows[0].FindIndex(h => h.Trim() == c) : -1);
        if (index["课程"] < 0 || index["星期"] < 0 || index["时间"] < 0)
            throw new InvalidDataException("表头需包含 课程、星期、时间 列，可选 节次、教师、地点、周次。");
        var events = new List<CourseSession>();
        for (var r = 1; r < rows.Count; r++)
        {
            string Cell(string column) => index[column] is var i && i >= 0 && i < rows[r].Count ? rows[r][i].Trim() : "";
            // Row 0 is the header, so r + 1 counts non-blank rows from 1; the first data row
            // reports 第 2 行.
            var where = $"第 {r + 1} 行";
            var match = TimeRange.Match(Cell("时间").Normalize(NormalizationForm.FormKC));
            if (!match.Success) throw new InvalidDataException($"{where}：时间应写成 08:00-09:35。");
            var course = new CourseSession
            {
                Title = Cell("课程"),
                Day = ReadDay(Cell("星期")),
                Start = Minutes(match.Groups[1].Value, match.Groups[2].Value, where),
                End = Minutes(match.Groups[3].Value, match.Groups[4].Value, where),
                Period = Cell("节次"),
                Teacher = Cell("教师"),
                Location = Cell("地点"),
                Weeks = Cell("周次")
            };
            Check(course, where);
            events.Add(course);
        }
        return new Timetable { Name = name, Events = events };
    }

    private static void Check(CourseSession course, string where)
    {
        if (course.Title.Length == 0) throw new InvalidDataException($"{where}：缺少课程名称。");
        if (course.Day is < 1 or > 7) throw new InvalidDataException($"{where}：星期应为 1–7 或 周一…周日。");
        // End may be exactly 1440 (24:00), but Start must be below End, so zero-length sessions
        // are rejected.
        if (course.Start < 0 || course.End > 1440 || course.End <= course.Start)
            throw new InvalidDataException($"{where}：时间应在 00:00–24:00 之间，且结束晚于开始。");
        // Blank Weeks is kept as is, meaning every week. Otherwise the parse runs only to turn its
        // FormatException into an error that names the row or course.
        if (string.IsNullOrWhiteSpace(course.Weeks)) return;
        try { WeekPattern.Parse(course.Weeks); }
        catch (FormatException e) { throw new InvalidDataException($"{where}：{e.Message}"); }
    }

    private static int ReadDay(string text)
    {
        var value = text.Normalize(NormalizationForm.FormKC);
        if (int.TryParse(value, out var day)) return day;
        // 星期一 reads as 周一, the label CourseSession.DayLabel writes; anything else gives 0.
        return Array.IndexOf(CourseSession.DayNames, value.StartsWith("星期") ? "周" + value[2..] : value) + 1;
    }

    private static int Minutes(string hour, string minute, string where)
    {
        int h = int.Parse(hour), m = int.Parse(minute);
        // The regex only limits digit counts, so values such as 25:00 or 08:60 are caught here,
        // while 24:00 stays allowed as the end of the day.
        if (h > 24 || m > 59 || h == 24 && m != 0) throw new InvalidDataException($"{where}：时间 {hour}:{minute} 无效。");
        return h * 60 + m;
    }

    /// <summary>Quoted fields may hold separators, line breaks and "" for a quote.</summary>
    private static List<List<string>> ReadRows(string text, char separator)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        // A quote switches quoted mode anywhere in a field, not just at its start, so a"b"c reads
        // as abc.
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch != '"') field.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (ch == '"') quoted = true;
            else if (ch == separator) { row.Add(field.ToString()); field.Clear(); }
            else if (ch is '\r' or '\n')
            {
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString()); field.Clear();
                rows.Add(row); row = [];
            }
            else field.Append(ch);
        }
        if (quoted) throw new InvalidDataException("CSV 中有未闭合的引号。");
        // The last field is added even without a trailing newline. Rows with only blank fields,
        // including the one a trailing newline leaves, are then dropped.
        row.Add(field.ToString());
        rows.Add(row);
        return rows.Where(r => r.Any(f => f.Trim().Length > 0)).ToList();
    }
}
