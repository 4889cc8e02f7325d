/*
 * Declares byte-sized scroll view option flags and the per-view stick-to-end state bits.
 */
using System.Numerics;

namespace RalnoNia;

[Flags]
public enum ScrollViewFlags : byte
{
    None                          = 0,
    Horizontal                    = 0b0000_0001,
    Vertical                      = 0b0000_0010,
    ShowScrollBars                = 0b0000_1000,
    AutoStickToEnd                = 0b0001_0000,
    PointerDrag                   = 0b0010_0000,
    PropagateScrollThroughParents = 0b0100_0000,
    /// <summary>
    /// Default is 0b0101_1000 and sets neither Horizontal nor Vertical; bit 0b0000_0100 has no
    /// member.
    /// </summary>
    Default = ShowScrollBars | AutoStickToEnd | PropagateScrollThroughParents,
}

[Flags]
public enum ScrollViewStateFlags : byte
{
    /// <summary>
    /// Bit 0b0000_0001 has no member here.
    /// </summary>
    None         = 0,
    StickToEndY  = 0b0000_0010,
    StickToEndX  = 0b0000_0100,
}
