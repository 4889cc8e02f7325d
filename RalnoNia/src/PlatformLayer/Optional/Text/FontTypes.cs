/*
 * Font-parsing types: glyph flag sets, a font format tag, a keyed cache interface for glyph
 * bitmaps with width and height, a texture write target and winding values.
 */
namespace RalnoNia.PlatformLayer.Optional.Text;

/// <summary>
/// The values match the bits of the TrueType composite glyph flags word, so they must keep these
/// exact numbers.
/// </summary>
[Flags]
public enum CompositeGlyphFlags : ushort
{
    ARG_1_AND_2_ARE_WORDS = 0x0001,
    ARGS_ARE_XY_VALUES = 0x0002,
    ROUND_XY_TO_GRID = 0x0004,
    WE_HAVE_A_SCALE = 0x0008,
    MORE_COMPONENTS = 0x0020,
    WE_HAVE_AN_X_AND_Y_SCALE = 0x0040,
    WE_HAVE_A_TWO_BY_TWO = 0x0080,
    WE_HAVE_INSTRUCTIONS = 0x0100,
    USE_MY_METRICS = 0x0200,
    OVERLAP_COMPOUND = 0x0400,
    SCALED_COMPONENT_OFFSET = 0x0800,
    UNSCALED_COMPONENT_OFFSET = 0x1000,
}

public interface IGlyphSdfCache
{
    bool TryGet(string key, out int width, out int height, out ReadOnlySpan<byte> bytes);
    void Store(string key, int width, int height, ReadOnlySpan<byte> bytes);
}

public enum SFNTVersion : uint
{
    undefined = 0,
    TrueType = 0x00010000,
    CFF = 0x4F54544F,
    TTC = 0x74746366,
}

[Flags]
internal enum SimpleGlyphFlags : byte
{
    ON_CURVE_POINT = 0x01,
    X_SHORT_VECTOR = 0x02,
    Y_SHORT_VECTOR = 0x04,
    REPEAT_FLAG = 0x08,
    X_IS_SAME_OR_POSITIVE_X_SHORT_VECTOR = 0x10,
    Y_IS_SAME_OR_POSITIVE_Y_SHORT_VECTOR = 0x20,
    OVERLAP_SIMPLE = 0x40,
}

public struct TextureTarget
{
    public View<byte> texture;
    public int xOffset;
    public int yOffset;
    public int width;
    public int height;
    public bool flipVertically;
}

/// <summary>
/// Clockwise and Outside share -1, and CounterClockwise and Inside share 1, so each pair compares
/// equal and stores the same value.
/// </summary>
public enum Winding : sbyte
{
    Undefined = 0,
    Clockwise = -1,
    CounterClockwise = 1,
    Outside = -1,
    Inside = 1,
}
