/*
 * Defines three browser choices: automatic, Chrome or Edge.
 */
namespace Dradarex.Desktop;

public enum SchoolBrowser
{
    /// <summary>
    /// Zero, so an unset value defaults to Automatic.
    /// </summary>
    Automatic,
    Chrome,
    Edge,
}
