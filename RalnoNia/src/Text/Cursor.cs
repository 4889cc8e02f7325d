/*
 * A cursor is a pair of carets, Start and End, and the selection is the span of gaps between their
 * resolved indices, in either order. Movement methods pass each step to both carets, so a
 * selection moves as a block. Collapse methods copy one caret over the other.
 * GetCursorSelectionRange clips the span to the glyph count for callers that turn it into edits.
 */
using System;
using RalnoNia.Memory;
using RalnoNia.Text;

namespace RalnoNia.Text;

public unsafe partial struct Cursor
{
    /// <summary>
    /// The layout is read from Start only.
    /// </summary>
    public readonly LayoutedText* LayoutData => Start.LayoutData;

    public bool HasSelection()
    {
        var startIndex = Start.ResolveIndex();
        var endIndex = End.ResolveIndex();
        // Resolved indices are compared, so glyph 4 Trailing and glyph 5 Leading count as no
        // selection.
        return startIndex != endIndex;
    }

    public void GetCursorSelectionRange(out long index, out long count)
    {
        var start = Start.ResolveIndex();
        var end = End.ResolveIndex();
        index = Math.Min(start, end);
        count = Math.Abs(end - start);
        // A negative start is cut off at 0. For example, a start of -2 and an end of 3 give index
        // -2 and count 5, which become index 0 and count 3.
        if (index < 0)
        {
            count = count + index;
            index = 0;
        }

        if (index >= LayoutData->AllLayoutedGlyphs.Count)
        {
            // A range that starts at or past the end becomes an empty range at Count.
            var diff = LayoutData->AllLayoutedGlyphs.Count - index;
            index = Math.Max(0, index + diff);
            count = 0;
        }

        if (index + count >= LayoutData->AllLayoutedGlyphs.Count)
        {
            // The end is clipped to Count. For example, with 10 glyphs, index 8 and count 5 become
            // count 2.
            count = LayoutData->AllLayoutedGlyphs.Count - index;
        }
    }

    public void StepBackward(StepSize stepSize)
    {
        Start.StepBackward(stepSize);
        End.StepBackward(stepSize);
    }

    public void StepForward(StepSize stepSize)
    {
        Start.StepForward(stepSize);
        End.StepForward(stepSize);
    }

    public void StepVisual(int visualDir, StepSize stepSize)
    {
        Start.StepVisual(visualDir, stepSize);
        End.StepVisual(visualDir, stepSize);
    }

    public void CollapseToStart()
    {
        // The caret with the lower gap is copied, side included. On a tie, End is kept.
        var f = Start.ResolveIndex() < End.ResolveIndex() ? Start : End;
        Start = f;
        End = f;
    }

    public void CollapseToEnd()
    {
        // On a tie, End is kept here too.
        var f = Start.ResolveIndex() > End.ResolveIndex() ? Start : End;
        Start = f;
        End = f;
    }

    public void StepToPreviousLine()
    {
        Start.StepToPreviousLine();
        End.StepToPreviousLine();
    }

    public void StepToNextLine()
    {
        Start.StepToNextLine();
        End.StepToNextLine();
    }

    public void SelectAll()
    {
        var count = (int)LayoutData->AllLayoutedGlyphs.Count;
        if (count > 0)
        {
            // Glyph 0 Leading through glyph count-1 Trailing spans gaps 0 to count.
            Start.CharIndex = 0;
            Start.CaretPosition = CaretPosition.Leading;
            End.CharIndex = count - 1;
            End.CaretPosition = CaretPosition.Trailing;
        }
        else
        {
            Start.CharIndex = 0;
            Start.CaretPosition = CaretPosition.Leading;
            End = Start;
        }
    }

    public void Collapse()
    {
        // Same choice as CollapseToStart.
        var cursor = Start.ResolveIndex() < End.ResolveIndex() ? Start : End;
        Start = cursor;
        End = cursor;
    }

    public bool CaretsAreSwapped()
    {
        // True when Start lies after End.
        return Start.ResolveIndex() > End.ResolveIndex();
    }

    public void SwapCarets()
    {
        var temp = Start;
        Start = End;
        End = temp;
    }
}
