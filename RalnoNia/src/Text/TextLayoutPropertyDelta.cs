/*
 * Describes one text layout change as a tag plus a value. Type says which setting changes, and
 * exactly one of the overlapping value fields, all starting at byte 4, holds the new value. The
 * valueData view spans that shared storage, so equality can compare any two records by tag and raw
 * value without switching on the tag.
 */
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.InteropServices;

namespace RalnoNia.Text;

/// <summary>
/// Explicit offsets put every value field in one shared slot after the tag, so the struct needs
/// only the tag plus its largest value.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct TextLayoutPropertyDelta
{
    [FieldOffset(0)]
    public TextLayoutPropertyType Type;

    [FieldOffset(4)]
    public PgFont Font;
    [FieldOffset(4)]
    public float FontSize;
    
    [FieldOffset(4)]
    public float ParagraphAdvanceAlign;
    [FieldOffset(4)]
    public float ParagraphCrossAlign;
    [FieldOffset(4)]
    public float TextAdvanceOffset;
    [FieldOffset(4)]
    public float TextCrossOffset;
    
    [FieldOffset(4)]
    public TextLength GlyphAdvanceOffset;
    [FieldOffset(4)]
    public TextLength WhitespaceAdvanceOffset;
    [FieldOffset(4)]
    public TextLength BaselineCrossOffset;
    
    [FieldOffset(4)]
    public TextLength ParagraphFirstLineAdvanceOffset;
    [FieldOffset(4)]
    public TextLength ParagraphBodyLineAdvanceOffset;
    
    [FieldOffset(4)]
    public TextLength TabAdvanceSize;
    [FieldOffset(4)]
    public TextLength ParagraphCrossGap;
    
    [FieldOffset(4)]
    public ParagraphJustifyMode ParagraphJustifyModeValue;
    
    [FieldOffset(4)]
    public LineCrossSize LineCrossSizeValue;
    [FieldOffset(4)]
    public LineLeadingTrimMode LineLeadingTrimModeValue;
    [FieldOffset(4)]
    public LineTruncation LineTruncationValue;
    [FieldOffset(4)]
    public LineOverflowMode LineOverflowModeValue;
    [FieldOffset(4)]
    public LineBreakMode LineBreakModeValue;
    [FieldOffset(4)]
    public LineFeedMode LineFeedModeValue;
    
    [FieldOffset(4)]
    public TextCaseMode TextCaseModeValue;
    
    [FieldOffset(4)]
    public TextFrame TextFrameValue;

    /// <summary>
    /// This four-float view covers whichever value field was written. Bytes that the written field
    /// does not reach still count in equality.
    /// </summary>
    [FieldOffset(4)]
    public Vector4 valueData;

    public enum TextLayoutPropertyType
    {
        /// <summary>
        /// None is zero, so a default record carries no change.
        /// </summary>
        None,
        
        Font,
        FontSize,
        
        ParagraphAdvanceAlign,
        ParagraphCrossAlign,
        TextAdvanceOffset,
        TextCrossOffset,
        
        GlyphAdvanceOffset,
        WhitespaceAdvanceOffset,
        BaselineCrossOffset,
        
        ParagraphFirstLineAdvanceOffset,
        ParagraphBodyLineAdvanceOffset,
        
        TabAdvanceSize,
        ParagraphCrossGap,
        
        ParagraphJustifyMode,

        LineCrossSize,
        LineLeadingTrimMode,
        LineTruncation,
        LineOverflowMode,
        LineBreakMode,
        LineFeedMode,
        
        TextCaseMode,
        
        TextFrame
    }
    
    /// <summary>
    /// Compares the tag and the raw storage rather than the typed field, as four uints: Vector4
    /// equality compares each float, so a NaN component (a font pointer's bits may read as one)
    /// would compare unequal even when its bits match.
    /// </summary>
    public static bool operator ==(TextLayoutPropertyDelta a, TextLayoutPropertyDelta b)
        => a.Type == b.Type && a.valueData.AsVector128().AsUInt32() == b.valueData.AsVector128().AsUInt32();

    public static bool operator !=(TextLayoutPropertyDelta a, TextLayoutPropertyDelta b)
        => !(a == b);
}
