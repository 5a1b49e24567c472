/*
 * Four axis range update modes: full, scrolling, scrolling with full Y, and static.
 */
namespace Ixbelio.Daq
{
    public enum AxisRangeUpdate
    {
        Full,
        Scrolling,
        ScrollingFullY,
        Static,
    }
}
