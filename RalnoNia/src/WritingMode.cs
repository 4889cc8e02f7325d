/*
 * Declares byte-backed writing modes numbered 0 to 3 and four Spacing options.
 */
namespace RalnoNia;

public enum WritingMode : byte
{
    HorizontalTb,
    VerticalRl,
    VerticalLr,
    HorizontalBt,
}

public enum Spacing : int
{
    None         = 0,
    SpaceAround  = 1,
    SpaceBetween = 2,
    SpaceEvenly  = 3,
}
