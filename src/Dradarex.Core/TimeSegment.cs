namespace Dradarex.Core;
/// <summary>
/// Being a record gives it value equality, with-copies, deconstruction and ToString.
/// </summary>
public sealed record TimeSegment( int Start, int End, double Top, double Height );
