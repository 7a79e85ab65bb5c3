namespace Dradarex.Core;
/// <summary>
/// The minutes from Start to End and where they sit on the board: Top and Height.
/// </summary>
public sealed record TimeSegment( int Start, int End, double Top, double Height );
