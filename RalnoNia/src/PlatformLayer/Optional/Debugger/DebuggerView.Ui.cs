/*
 * Immediate-mode drawing helpers for the debugger panels, mostly built on one pattern: open a
 * layout node with gui.Node(...).Enter(), draw a background or text inside it using the debugger
 * colour palette, and leave the node when the using block ends. Text size, colour and wrap are set
 * before each DrawText they should style. Most widgets take an args struct by `in`, and
 * loose-parameter overloads only pack their values into that struct and forward. The last three
 * methods are pure helpers that format byte counts, fit one rectangle inside another and count set
 * bits.
 */
using System.Numerics;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public static class DebuggerViewUi
{
    /// <summary>
    /// Draws a full-width 32px bar with an elevated fill and a 1px bottom border, then the title
    /// and up to four chips, left to right and vertically centred.
    /// </summary>
    public static void DrawInspectorHeader(Gui gui, in InspectorHeaderArgs args)
    {
        using (gui.Node(width: Size.Expand(), height: Size.Pixels(32)).FlowX().PaddingX(10).Gap(8).ContentAlignY(0.5f).Enter())
        {
            gui.DrawRect(gui.CurrentNode.Rect, gui.GetDebuggerColors().surfaceElevated);
            gui.DrawRect(gui.CurrentNode.Rect.AlignBottom(1), gui.GetDebuggerColors().borderStrong);
            gui.SetTextSize(12).SetTextColor(gui.GetDebuggerColors().textPrimary).SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.DrawText(args.Title ?? "");
            // Both bounds apply: a ChipCount of zero or less draws no chips, and a count above 4
            // still draws only Chip0 to Chip3.
            for (int i = 0; i < args.ChipCount && i < 4; i++)
                DrawChip(gui, GetHeaderChip(in args, i));
        }
    }

    /// <summary>
    /// Any index other than 0, 1 or 2 maps to Chip3, so the loop's limit of 4 is what keeps each
    /// chip drawn once.
    /// </summary>
    static InspectorHeaderChipArgs GetHeaderChip(in InspectorHeaderArgs args, int index)
        => index switch
        {
            0 => args.Chip0,
            1 => args.Chip1,
            2 => args.Chip2,
            _ => args.Chip3
        };

    /// <summary>
    /// This header variant is more compact than the public ChipArgs chip (20px tall against 22px,
    /// padding 7 against 8, gap 5 against 6) and fills with iconButtonBg. It also draws "" in place
    /// of a null label or value.
    /// </summary>
    static void DrawChip(Gui gui, in InspectorHeaderChipArgs args)
    {
        using (gui.Node(width: Size.Fit, height: Size.Pixels(20)).FlowX().PaddingX(7).Gap(5).ContentAlignY(0.5f).Enter())
        {
            gui.DrawSdRect(gui.CurrentNode.Rect, 3).SolidColor(gui.GetDebuggerColors().iconButtonBg).Stroke(gui.GetDebuggerColors().borderStrong, 1);
            gui.SetTextSize(10).SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.SetTextColor(gui.GetDebuggerColors().textMuted);
            gui.DrawText(args.Label ?? "");
            gui.SetTextColor(args.ValueColor);
            gui.DrawText(args.Value ?? "");
        }
    }

    /// <summary>
    /// Every field is required, so an object initializer must set all three. The public DrawChip
    /// still passes Label and Value to DrawText unchanged.
    /// </summary>
    public struct ChipArgs
    {
        public required string Label;
        public required string Value;
        public required PgColor ValueColor;
    }

    public struct DetailRowArgs
    {
        public required string Label;
        public required string Value;
        public required PgColor ValueColor;
        public bool Wrap;
    }

    /// <summary>
    /// Chips are held in four fixed slots instead of a collection. ChipCount says how many are
    /// drawn, starting from Chip0.
    /// </summary>
    public struct InspectorHeaderArgs
    {
        public required string Title;
        public int ChipCount;
        public InspectorHeaderChipArgs Chip0;
        public InspectorHeaderChipArgs Chip1;
        public InspectorHeaderChipArgs Chip2;
        public InspectorHeaderChipArgs Chip3;
    }

    public struct InspectorHeaderChipArgs
    {
        public string Label;
        public string Value;
        public PgColor ValueColor;
    }

    public static void DrawChip(Gui gui, in ChipArgs args)
    {
        using (gui.Node(width: Size.Fit, height: Size.Pixels(22)).FlowX().PaddingX(8).Gap(6).ContentAlignY(0.5f).Enter())
        {
            gui.DrawSdRect(gui.CurrentNode.Rect, 3).SolidColor(gui.GetDebuggerColors().surfaceElevated).Stroke(gui.GetDebuggerColors().borderStrong, 1);
            gui.SetTextSize(10).SetTextColor(gui.GetDebuggerColors().textMuted);
            gui.DrawText(args.Label);
            gui.SetTextColor(args.ValueColor);
            gui.DrawText(args.Value);
        }
    }

    public static void DrawChip(Gui gui, string label, string value, PgColor valueColor)
        => DrawChip(gui, new ChipArgs { Label = label, Value = value, ValueColor = valueColor });

    /// <summary>
    /// Lays out a label column fixed at 118px and a value column that takes the rest of the width.
    /// The row is at least 24px tall and grows with the value when it wraps.
    /// </summary>
    public static void DrawDetailRow(Gui gui, in DetailRowArgs args)
    {
        using (gui.Node(width: Size.Expand(), height: Size.Fit).MinHeight(24).FlowX().Gap(8).PaddingX(2).Enter())
        {
            using (gui.Node(width: Size.Pixels(118), height: Size.Fit).Enter())
            {
                gui.SetTextSize(10).SetTextColor(gui.GetDebuggerColors().textMuted).SetWordWrap(WordWrap.NoWrapAndNoBreak);
                gui.DrawText(args.Label);
            }
            using (gui.Node(width: Size.Expand(), height: Size.Fit).Enter())
            {
                // When Wrap is set, WordWrap.Letter allows a break inside a word, which suits long
                // unbroken values.
                gui.SetTextSize(10).SetTextColor(args.ValueColor).SetWordWrap(args.Wrap ? WordWrap.Letter : WordWrap.NoWrapAndNoBreak);
                gui.DrawText(args.Value ?? "");
            }
        }
    }

    public static void DrawDetailRow(Gui gui, string label, string value, PgColor valueColor, bool wrap = false)
        => DrawDetailRow(gui, new DetailRowArgs
           {
               Label = label,
               Value = value,
               ValueColor = valueColor,
               Wrap = wrap
           });

    /// <summary>
    /// Fills both axes of the parent and centres word-wrapped text in it, so it is meant to stand
    /// in for a whole panel's content.
    /// </summary>
    public static void DrawEmptyState(Gui gui, string text)
    {
        using (gui.Node(width: Size.Expand(), height: Size.Expand()).ContentAlign(0.5f, 0.5f).Enter())
        {
            gui.SetTextSize(11).SetTextColor(gui.GetDebuggerColors().textMuted)
               .SetWordWrap(WordWrap.Word);
            gui.DrawText(text);
        }
    }

    public static void DrawInlineEmptyState(Gui gui, string text, float height = 44)
    {
        using (gui.Node(width: Size.Expand(), height: Size.Pixels(height)).ContentAlign(0.5f).Enter())
        {
            gui.SetTextSize(10).SetTextColor(gui.GetDebuggerColors().textMuted)
               .SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.DrawText(text ?? "");
        }
    }

    /// <summary>
    /// Uses the same fixed-width, full-height, vertically centred cell as DrawCell, so header and
    /// data rows built with equal widths line up column by column.
    /// </summary>
    public static void DrawHeaderCell(Gui gui, string label, float width)
    {
        using (gui.Node(width: Size.Pixels(width), height: Size.Expand()).ContentAlignY(0.5f).Enter())
        {
            gui.SetTextSize(10).SetTextColor(gui.GetDebuggerColors().textMuted).SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.DrawText(label);
        }
    }

    public struct CellArgs
    {
        public required string Text;
        public required float Width;
        public required PgColor Color;
        public required Interactable RowInteractable;
    }

    public static void DrawCell(Gui gui, in CellArgs args)
    {
        using (gui.Node(width: Size.Pixels(args.Width), height: Size.Expand()).ContentAlignY(0.5f).Enter())
        {
            gui.SetTextSize(10).SetTextColor(args.Color).SetWordWrap(WordWrap.NoWrapAndNoBreak);
            DebuggerText.DrawSelectableCellText(gui, args.Text ?? "", args.RowInteractable);
        }
    }

    public static void DrawCell(Gui gui, string text, float width, PgColor color, Interactable rowInteractable)
        => DrawCell(gui, new CellArgs
           {
               Text = text,
               Width = width,
               Color = color,
               RowInteractable = rowInteractable
           });

    /// <summary>
    /// Enters a node that the caller has already created and laid out, instead of making its own.
    /// The caller therefore owns the node's size and the interactable's click handling.
    /// </summary>
    public static void DrawInlineActionButton(Gui gui, LayoutNode node, Interactable interactable, string label, bool enabled = true)
    {
        using (gui.Enter(node))
        {
            // When disabled, hover and press are forced to 0, so the fill stays at surface. Focus
            // is still read, so a disabled button can show its focus ring and accent stroke.
            float hover = enabled ? DebuggerWidgets.HoverT(gui, interactable) : 0;
            float press = enabled ? DebuggerWidgets.PressT(gui, interactable) : 0;
            float focus = DebuggerWidgets.FocusT(gui, interactable);
            PgColor fill = PgColor.Lerp(in gui.GetDebuggerColors().surface, in gui.GetDebuggerColors().surfaceHover, hover);
            // Pressing blends on top of the hover blend. For example, hover 1 and press 0.5 give a
            // fill halfway between surfaceHover and accentSubtle.
            fill = PgColor.Lerp(in fill, in gui.GetDebuggerColors().accentSubtle, press);
            PgColor stroke = PgColor.Lerp(in gui.GetDebuggerColors().borderStrong, gui.GetDebuggerColors().accent.WithAlpha(0.6f), PgMath.Max(press, focus));
            // The focus ring is drawn before the button body, so the body is painted after it.
            DebuggerWidgets.DrawFocusRing(gui, node.Rect, 3, focus);
            gui.DrawSdRect(node.Rect, 3).SolidColor(fill).Stroke(stroke, 1);
            gui.SetTextSize(9).SetWordWrap(WordWrap.NoWrapAndNoBreak)
               .SetTextColor(enabled ? gui.GetDebuggerColors().textPrimary : gui.GetDebuggerColors().textDisabled);
            gui.DrawText(label ?? "");
        }
    }

    public static void DrawSectionHeader(Gui gui, string label)
    {
        using (gui.Node(width: Size.Expand(), height: Size.Pixels(24)).ContentAlignY(0.5f).Enter())
        {
            gui.SetTextSize(11).SetTextColor(gui.GetDebuggerColors().textPrimary);
            gui.DrawText(label);
        }
    }

    /// <summary>
    /// Uses the same fill and bottom border as the inspector header bar, at 28px and without chips.
    /// </summary>
    public static void DrawDetailSectionHeader(Gui gui, string label)
    {
        using (gui.Node(width: Size.Expand(), height: Size.Pixels(28)).PaddingX(10).ContentAlignY(0.5f).Enter())
        {
            gui.DrawRect(gui.CurrentNode.Rect, gui.GetDebuggerColors().surfaceElevated);
            gui.DrawRect(gui.CurrentNode.Rect.AlignBottom(1), gui.GetDebuggerColors().borderStrong);
            gui.SetTextSize(12).SetTextColor(gui.GetDebuggerColors().textPrimary).SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.DrawText(label);
        }
    }

    /// <summary>
    /// Uses textPrimary as the value colour and the default 132px key column.
    /// </summary>
    public static void DrawKeyValueRow(Gui gui, string key, string value, bool wrap = false)
        => DrawKeyValueRow(gui, key, value, gui.GetDebuggerColors().textPrimary, wrap);

    public static void DrawKeyValueRow(Gui gui, string key, string value, PgColor valueColor, bool wrap = false, float keyWidth = 132)
    {
        using (gui.Node(width: Size.Expand(), height: Size.Fit).MinHeight(22).FlowX().PaddingX(10).Gap(8).ContentAlignY(0.5f).Enter())
        {
            // The rowEven fill covers the whole row, padding and both columns included.
            gui.DrawRect(gui.CurrentNode.Rect, gui.GetDebuggerColors().rowEven);
            using (gui.Node(width: Size.Pixels(keyWidth), height: Size.Fit).Enter())
            {
                // Keys are clipped to their fixed column so a long key cannot draw over the value
                // column.
                gui.SetClipRect(gui.CurrentNode.Rect);
                gui.SetTextSize(10).SetTextColor(gui.GetDebuggerColors().textMuted).SetWordWrap(WordWrap.NoWrapAndNoBreak);
                gui.DrawText(key ?? "");
            }
            using (gui.Node(width: Size.Expand(), height: Size.Fit).Enter())
            {
                gui.SetTextSize(10).SetTextColor(valueColor)
                   .SetWordWrap(wrap ? WordWrap.Letter : WordWrap.NoWrapAndNoBreak);
                // Value text is drawn through DebuggerText.DrawSelectableText instead of plain
                // DrawText.
                DebuggerText.DrawSelectableText(gui, value ?? "");
            }
        }
    }

    public static void DrawMutedLine(Gui gui, string text)
    {
        using (gui.Node(width: Size.Expand(), height: Size.Pixels(26)).PaddingX(10).ContentAlignY(0.5f).Enter())
        {
            gui.SetTextSize(10).SetTextColor(gui.GetDebuggerColors().textMuted).SetWordWrap(WordWrap.Word);
            gui.DrawText(text ?? "");
        }
    }

    public static void DrawLabel(Gui gui, string label, string value)
    {
        using (gui.Node(width: Size.Expand(), height: Size.Pixels(14)).FlowX().ContentAlignY(0.5f).Enter())
        {
            gui.SetTextSize(10).SetTextColor(gui.GetDebuggerColors().textMuted);
            gui.DrawText(label);
            // This empty node expands to take the free width, pushing the value text to the right
            // edge while the label stays on the left.
            gui.Node(width: Size.Expand(), height: Size.Expand());
            gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
            gui.DrawText(value);
        }
    }

    /// <summary>
    /// Picks the largest unit below which the value falls, using powers of 1024. The "0.##" format
    /// keeps at most two decimals and drops trailing zeros, and double.ToString uses the current
    /// culture's decimal separator. For example, 1536 gives "1.5 KB" and 1048576 gives "1 MB".
    /// Negative inputs fall into the first branch, and values past the GB range stay in GB, such as
    /// "2048 GB".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.##") + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("0.##") + " MB";
        return (bytes / (1024.0 * 1024 * 1024)).ToString("0.##") + " GB";
    }

    public static PgRect FitRect(PgRect source, PgRect destination)
    {
        // Takes the smaller of the two axis ratios so the whole source fits, keeping its aspect
        // ratio and scaling up as well as down. Clamping the source size to at least 1 avoids
        // dividing by zero for an empty source. For example, 200x100 into 100x100 gives min(0.5,
        // 1) = 0.5.
        float scale = PgMath.Min(destination.Width / PgMath.Max(1f, source.Width), destination.Height / PgMath.Max(1f, source.Height));
        var size = new Vector2(source.Width * scale, source.Height * scale);
        // Centres the scaled size in the destination. In the example above, a 100x50 rect is
        // placed with 25px free above and below.
        return new PgRect(destination.Center - size * 0.5f, size);
    }

    /// <summary>
    /// Counts set bits by clearing the lowest one on each pass, so the loop runs once per set bit.
    /// For example, 0b1011 becomes 0b1010, then 0b1000, then 0, giving 3.
    /// </summary>
    public static int CountBits(ulong value)
    {
        int count = 0;
        while (value != 0)
        {
            value &= value - 1;
            count++;
        }
        return count;
    }
}
