/*
 * One paper as PaperService reads it from an Atom feed entry, used to build the email digest.
 */
using System;

namespace Dradarex.Core;

public sealed class Paper
{
    public string Title { get; set; } = "";
    public string Authors { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Link { get; set; } = "";
    public DateTimeOffset Published { get; set; }
}
