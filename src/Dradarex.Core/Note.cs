using System;
using System.Globalization;

namespace Dradarex.Core;

/// <summary>一条记事；Time 为 "yyyy-MM-dd HH:mm"，没有时间时为空。</summary>
public sealed class Note
{
    public const string TimeFormat = "yyyy-MM-dd HH:mm";

    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public string Time { get; set; } = "";
    public bool Remind { get; set; }

    /// <summary>Due in (after, now], so each timer tick shows a reminder once.</summary>
    public bool IsDue(DateTime after, DateTime now) => Remind && When is { } time && time > after && time <= now;

    /// <summary>Time as a moment; null when it is blank or not in TimeFormat.</summary>
    internal DateTime? When =>
        DateTime.TryParseExact(Time, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) ? time : null;
}
