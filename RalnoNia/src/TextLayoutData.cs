/*
 * Prepared text as the drawing calls take it: the layout computed for it, the cross-pass layout
 * that owns it, the rect it is drawn in and whether that rect is seen; and, for text laid out in a
 * node, the node.
 */
using RalnoNia.Text;

namespace RalnoNia;

public unsafe struct TextLayoutData
{
    public LayoutedText* TextLayout;
    public CrossPassTextLayout* CrossPassLayout;
    public PgRect TextBounds;
    public bool IsVisible;
}

public struct TextLayoutDataLayouted
{
    public LayoutNode LayoutNode;
    public TextLayoutData TextData;
}

/// <summary>A source a stylesheet reads, and whether the sheet made it (and so frees it).</summary>
public struct TextSourceEntry
{
    public TextSource TextSource;
    public bool DataOwnedByStyleSheet;
}
