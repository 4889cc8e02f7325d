/*
 * Holds one complete set of text layout settings, with the same properties that the GUI state
 * snapshots track. It can compare two sets field by field and can read vertical font metrics for
 * the chosen font at the chosen size.
 */
namespace RalnoNia;

/// <summary>
/// Equality is operator-only, since Equals and GetHashCode are not overridden here.
/// </summary>
public struct TextLayoutProperties
{
    public PgFont             Font;
    public float              FontSize;
    public FontHintingConfig  FontHintingConfig;
    public float              ParagraphAdvanceAlign;
    public float              ParagraphCrossAlign;
    public float              TextAdvanceOffset;
    public float              TextCrossOffset;
    public TextLength         GlyphAdvanceOffset;
    public TextLength         WhitespaceAdvanceOffset;
    public TextLength         BaselineCrossOffset;
    public TextLength         ParagraphFirstLineAdvanceOffset;
    public TextLength         ParagraphBodyLineAdvanceOffset;
    public TextLength         TabAdvanceSize;
    public TextLength         ParagraphCrossGap;
    public ParagraphJustifyMode ParagraphJustifyMode;
    public LineCrossSize      LineCrossSize;
    public LineLeadingTrimMode LineLeadingTrimMode;
    public LineTruncation     LineTruncation;
    public LineOverflowMode   LineOverflowMode;
    public LineBreakMode      LineBreakMode;
    public LineFeedMode       LineFeedMode;
    public TextCaseMode       TextCaseMode;
    public TextFrame          TextFrame;

    /// <summary>
    /// A font that is not alive yields default metrics rather than a call into the font.
    /// </summary>
    public Text.PgFontVerticalMetrics GetVerticalMetrics()
    {
        if (!Font.IsAlive) return new Text.PgFontVerticalMetrics();
        return Font.GetVerticalMetrics(FontSize);
    }


    /// <summary>
    /// FontHintingConfig is compared through its SnapBaselineT and SnapXHeightT fields, and every
    /// other field with its own ==, so sets that differ in any one field are unequal.
    /// </summary>
    public static bool operator == (TextLayoutProperties left, TextLayoutProperties right)
    {
        return left.Font == right.Font &&
        left.FontSize == right.FontSize &&
        left.FontHintingConfig.SnapBaselineT == right.FontHintingConfig.SnapBaselineT &&
        left.FontHintingConfig.SnapXHeightT == right.FontHintingConfig.SnapXHeightT &&
        left.ParagraphAdvanceAlign == right.ParagraphAdvanceAlign &&
        left.ParagraphCrossAlign == right.ParagraphCrossAlign &&
        left.TextAdvanceOffset == right.TextAdvanceOffset &&
        left.TextCrossOffset == right.TextCrossOffset &&
        left.GlyphAdvanceOffset == right.GlyphAdvanceOffset &&
        left.WhitespaceAdvanceOffset == right.WhitespaceAdvanceOffset &&
        left.BaselineCrossOffset == right.BaselineCrossOffset &&
        left.ParagraphFirstLineAdvanceOffset == right.ParagraphFirstLineAdvanceOffset &&
        left.ParagraphBodyLineAdvanceOffset == right.ParagraphBodyLineAdvanceOffset &&
        left.TabAdvanceSize == right.TabAdvanceSize &&
        left.ParagraphCrossGap == right.ParagraphCrossGap &&
        left.ParagraphJustifyMode == right.ParagraphJustifyMode &&
        left.LineCrossSize == right.LineCrossSize &&
        left.LineLeadingTrimMode == right.LineLeadingTrimMode &&
        left.LineTruncation == right.LineTruncation &&
        left.LineOverflowMode == right.LineOverflowMode &&
        left.LineBreakMode == right.LineBreakMode &&
        left.LineFeedMode == right.LineFeedMode &&
        left.TextCaseMode == right.TextCaseMode &&
        left.TextFrame == right.TextFrame;
    }

    /// <summary>
    /// Defined as the exact negation of ==, so the two operators always agree.
    /// </summary>
    public static bool operator != (TextLayoutProperties left, TextLayoutProperties right) => !(left == right);

}
