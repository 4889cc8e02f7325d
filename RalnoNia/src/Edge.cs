namespace RalnoNia;

/// <summary>Sides of a rectangle, combinable.</summary>
[Flags]
public enum Edge
{
    None = 0,
    Top = 1 << 0,
    Bottom = 1 << 1,
    Left = 1 << 2,
    Right = 1 << 3,
}
