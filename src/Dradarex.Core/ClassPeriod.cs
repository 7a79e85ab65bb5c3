/*
 * One numbered period of the daily schedule, in minutes since midnight; its label is computed and
 * never serialized.
 */
using System.Text.Json.Serialization;

namespace Dradarex.Core;

/// <summary>作息表中的一节课。</summary>
public sealed class ClassPeriod
{
    public int Number { get; set; }
    public int Start { get; set; }
    public int End { get; set; }

    [JsonIgnore] public string Label => $"第{Number}节 {CourseSession.Format(Start)}–{CourseSession.Format(End)}";
}
