/*
 * A course or personal plan, placed by weekday 1–7 and by start and end minutes since midnight.
 * Each new instance gets a random Guid Id, and the day and clock labels are derived for display
 * and left out of JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace Dradarex.Core;

/// <summary>一条授课安排或个人日程；时间为当天零点起的分钟数。</summary>
public sealed class CourseSession
{
    internal static readonly string[] DayNames = ["周一", "周二", "周三", "周四", "周五", "周六", "周日"];

    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string Teacher { get; set; } = "";
    public string Location { get; set; } = "";
    public string Period { get; set; } = "";
    public int Day { get; set; }
    public int Start { get; set; }
    public int End { get; set; }
    public string Weeks { get; set; } = "";

    [JsonIgnore] public string DayLabel => Day is >= 1 and <= 7 ? DayNames[Day - 1] : "";
    [JsonIgnore] public string Clock => $"{Format(Start)}–{Format(End)}";

    /// <summary>
    /// Splits minutes into hours and minutes, so 485 gives "08:05" and 1440 gives "24:00".
    /// </summary>
    internal static string Format(int minute) => $"{minute / 60:00}:{minute % 60:00}";
}
