/*
 * What a shaped run hands to the mesh for its glyphs: the layout side (the font) and the visual
 * side (colour, effect range), each with a user value, and the records of one change to them that
 * the delta readers (SpanTypes.cs) step through.
 */
using RalnoNia.Internal;

namespace RalnoNia;

public struct GlyphLayoutProperties
{
    public PgFont Font;
    public ulong UserData;

    public static bool operator ==(GlyphLayoutProperties a, GlyphLayoutProperties b)
        => a.Font == b.Font && a.UserData == b.UserData;

    public static bool operator !=(GlyphLayoutProperties a, GlyphLayoutProperties b) => !(a == b);

    public override bool Equals(object obj) => obj is GlyphLayoutProperties other && this == other;
    public override int GetHashCode() => HashCode.Combine(Font, UserData);
}

public struct GlyphVisualProperties
{
    public PgColor Color;
    public EffectRange EffectRange;
    public ulong UserData;

    public static bool operator ==(GlyphVisualProperties a, GlyphVisualProperties b)
        => a.Color == b.Color && a.EffectRange.Start == b.EffectRange.Start
           && a.EffectRange.Count == b.EffectRange.Count && a.UserData == b.UserData;

    public static bool operator !=(GlyphVisualProperties a, GlyphVisualProperties b) => !(a == b);

    public override bool Equals(object obj) => obj is GlyphVisualProperties other && this == other;
    public override int GetHashCode() => HashCode.Combine(Color, EffectRange.Start, EffectRange.Count, UserData);
}

public struct GlyphLayoutPropertyDelta
{
    public GlyphLayoutPropertyType Type;
    public PgFont Font;
    public ulong UserData;

    public enum GlyphLayoutPropertyType
    {
        None,
        Font,
        UserData,
    }
}

public struct GlyphVisualPropertyDelta
{
    public GlyphVisualPropertyType Type;
    public PgColor Color;
    public EffectRange EffectRange;
    public ulong UserData;

    public enum GlyphVisualPropertyType
    {
        None,
        Color,
        EffectRange,
        UserData,
    }
}
