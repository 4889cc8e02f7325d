/*
 * Builds layouts inside TestGui frames and checks the solved rects once Frame returns. Nodes are
 * created in the frame callback and captured into locals, which are read only after the frame. The
 * cases cover a row sharing spare width among expanding children by weight, a fit-content parent
 * sizing an expanding child to its content, a spacer that must not squeeze wrapping text, and the
 * height of empty text.
 */
using RalnoNia;
using RalnoNia.Memory;
using Xunit;

namespace IXDATOR.Tests;

public unsafe class LayoutTests
{
    // A frame runs passes until the layout stops moving; the rects read after it are the solved ones.
    static (PgRect fixedA, PgRect expand1, PgRect expand3) LayOutRow(float width)
    {
        using var test = new TestGui();
        // Assigned inside the callback and read only after Frame returns, so the default values
        // are never asserted on.
        LayoutNode a = default, e1 = default, e3 = default;
        test.Frame(g =>
        {
            // A 20 px high row that expands to the frame's width, laying its children out along X
            // with 10 px between neighbours.
            var row = g.Node(Size.Expand(), Size.Pixels(20)).FlowX().Gap(10);
            a = row.AppendNode(Size.Pixels(100), Size.Expand());
            e1 = row.AppendNode(Size.Expand(1), Size.Expand());
            e3 = row.AppendNode(Size.Expand(3), Size.Expand());
        }, width, 100);
        return (a.Rect, e1.Rect, e3.Rect);
    }

    [Fact]
    public void RowOfFixedAndExpandingChildrenSharesTheWidthByWeight()
    {
        var (fixedA, expand1, expand3) = LayOutRow(520);

        // 520 - 100 fixed - 2 gaps of 10 = 400 left, shared 1:3.
        Assert.Equal(100, fixedA.Width);
        // The third argument is the precision for the float comparison, as expanding widths come
        // from division.
        Assert.Equal(100, expand1.Width, 3);
        Assert.Equal(300, expand3.Width, 3);
        // expand1 starts after the fixed 100 px child and one 10 px gap (110); expand3 starts at
        // 110 + 100 + 10 = 220.
        Assert.Equal(110, expand1.X, 3);
        Assert.Equal(220, expand3.X, 3);
        // Expand on the cross axis fills the row's fixed 20 px height.
        Assert.Equal(20, expand3.Height, 3);
    }

    [Fact]
    public void AFitContentParentGivesItsExpandingChildTheRoomOfItsContent()
    {
        using var test = new TestGui();
        LayoutNode parent = default, expand = default, input = default;
        TextLayoutDataLayouted label = default;
        test.Frame(g =>
        {
            // A node with no sizes given fits its content; Padding(10) adds 10 on each side, so
            // 200 + 10 + 10 = 220.
            parent = g.Node().Padding(10);
            expand = parent.AppendNode(Size.Expand(), Size.Fit).Gap(5);
            using (expand.Enter())
            {
                label = g.DrawText("Name");
                input = g.Node(Size.Pixels(200), Size.Pixels(20));
            }
        });

        // As wide as the widest content (the 200 px node) with padding; the text on one line of its own width.
        Assert.Equal(220, parent.Rect.Width, 3);
        Assert.Equal(200, expand.Rect.Width, 3);
        Assert.Equal(expand.Rect.X, input.Rect.X, 3);
        // Only a loose range, as the text's width depends on the font; it must be narrower than
        // the 200 px node it shares the column with.
        Assert.InRange(label.LayoutNode.Rect.Width, 20, 200);
        // TextLayout is a raw pointer, which is why the class is unsafe.
        Assert.Equal(1, (int)label.TextData.TextLayout->AllLines.Count);
        // 10 top padding + label + 5 gap + 20 px input + 10 bottom padding, written as label + 5 +
        // 20 + 20.
        Assert.Equal(parent.Rect.Height, label.LayoutNode.Rect.Height + 5 + 20 + 20, 3);
    }

    [Fact]
    public void WrappingTextBesideASpacerInAFitContentRowStaysOnOneLine()
    {
        using var test = new TestGui();
        LayoutNode row = default, spacer = default;
        TextLayoutDataLayouted text = default;
        test.Frame(g =>
        {
            // A context menu's entry: its title, a spacer and the shortcut, in a row as wide as its content.
            row = g.Node().FlowX().Gap(10);
            using (row.Enter())
            {
                text = g.DrawText("New Folder...");
                // In a row that is only as wide as its content the spacer has no spare width to
                // expand into, so it ends at 0 px (checked below).
                spacer = g.Node(Size.Expand(), Size.Fit);
                g.Node(Size.Pixels(20), Size.Pixels(10));
            }
        });

        Assert.Equal(1, (int)text.TextData.TextLayout->AllLines.Count);
        // A spacer taking width would leave the text less than its own width and make it wrap onto
        // two lines.
        Assert.Equal(0, spacer.Rect.Width, 3);
        // Text + 10 gap + 0 spacer + 10 gap + 20 px node, so the row is the text's width plus 40.
        Assert.Equal(row.Rect.Width, text.LayoutNode.Rect.Width + 20 + 20, 3);
    }

    [Fact]
    public void AnEmptyTextIsOneLineHigh()
    {
        using var test = new TestGui();
        TextLayoutDataLayouted empty = default, text = default;
        test.Frame(g =>
        {
            empty = g.DrawText("");
            text = g.DrawText("Ada");
        });

        // The range allows for any font's line height; the point is that empty text still takes
        // one line rather than zero.
        Assert.InRange(empty.LayoutNode.Rect.Height, 10, 30);
        Assert.Equal(text.LayoutNode.Rect.Height, empty.LayoutNode.Rect.Height, 3);
    }
}
