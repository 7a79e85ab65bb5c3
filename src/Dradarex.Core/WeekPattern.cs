/*
 * Expands week text into a sorted list of distinct week numbers, used by Timetable for filtering
 * and conflicts and by the importer for validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dradarex.Core;

/// <summary>周次文本，例如 "1-16(单周)"、"3,5,7"、"每周"。</summary>
public static class WeekPattern
{
    /// <summary>The longest term SaveTerm accepts, so "每周" covers any term.</summary>
    public const int MaxWeeks = 52;

    /// <summary>
    /// A number or range, optionally followed by 周, then an optional 单 or 双 parity with or without
    /// parentheses, for example "1-16周(单周)" or "3双".
    /// </summary>
    private static readonly Regex Item = new(@"^(\d+)(?:-(\d+))?周?(?:\(([单双])周?\)|([单双])周?)?$");

    public static List<int> Parse(string? text)
    {
        var value = (text ?? "").Normalize(NormalizationForm.FormKC).Trim();
        if (value is "" or "每周") return Enumerable.Range(1, MaxWeeks).ToList();
        var weeks = new SortedSet<int>();
        foreach (var part in value.Split([',', '、'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var match = Item.Match(part.Replace(" ", ""));
            if (!match.Success || !int.TryParse(match.Groups[1].Value, out var first)
                || !int.TryParse(match.Groups[2].Success ? match.Groups[2].Value : match.Groups[1].Value, out var last)
                || first < 1 || last < first)
                throw new FormatException($"无法识别周次「{part}」，请写成 3,5 或 1-16(单周)。");
            // Only one of the two parity groups can match, so the result is "", "单" or "双";
            // "1-6(双)" adds 2, 4 and 6.
            var parity = match.Groups[3].Value + match.Groups[4].Value;
            for (var week = first; week <= last; week++)
                if (parity == "" || (week % 2 == 1) == (parity == "单")) weeks.Add(week);
        }
        return weeks.ToList();
    }
}
