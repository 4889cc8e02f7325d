/*
 * Records one text colour change as a tag plus its value at byte 4.
 */
using System.Runtime.InteropServices;

namespace RalnoNia.Text;

[StructLayout(LayoutKind.Explicit)]
public struct TextVisualPropertyDelta
{
    [FieldOffset(0)]
    public TextVisualPropertyType Type;

    [FieldOffset(4)]
    public PgColor Color;
    
    /// <summary>
    /// Overlays Color so that equality compares the colour as one raw number.
    /// </summary>
    [FieldOffset(4)]
    public uint valueData;

    public enum TextVisualPropertyType
    {
        None,
        Color
    }
    
    public static bool operator ==(TextVisualPropertyDelta a, TextVisualPropertyDelta b)
        => a.Type == b.Type && a.valueData == b.valueData;

    public static bool operator !=(TextVisualPropertyDelta a, TextVisualPropertyDelta b)
        => !(a == b);
}
