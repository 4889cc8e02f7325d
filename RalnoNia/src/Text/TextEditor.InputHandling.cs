/*
 * The data half of text editing: a caret (a glyph index and which side of it), a cursor (two
 * carets, the selection between them), the cursor context of an editable text (its cursors and
 * blink time in the node's storage, the layout it edits, where the text stands) and the editor over
 * it. HandleTextEditing turns this frame's input into cursor moves and text modifications (typed
 * text, Enter when multiline, Backspace, Delete) and draws the selection and the blinking carets;
 * the caller applies the modifications to its string.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;

namespace RalnoNia.Text;

public unsafe partial struct Caret
{
    public long CharIndex;
    public CaretPosition CaretPosition;
    public LayoutedText* LayoutData;
}

public unsafe partial struct Cursor
{
    public Caret Start;
    public Caret End;
}

/// <summary>What an editable text keeps between frames, in its node's storage.</summary>
public struct CursorContextData
{
    public ArenaList<Cursor> Cursors;
    public ArenaList<TextModification> Modifications;
    /// <summary>The text pasted this frame, kept until the caller applies the modifications.</summary>
    public ArenaList<byte> PasteBuffer;
    public float BlinkingCursorTime;
}

public unsafe partial struct CursorContext
{
    public CursorContextData* Context;
    public Gui Gui;
    public Interactable Interactable;
    public LayoutedText* LayoutData;
    /// <summary>The top-left of the text; caret and glyph positions are relative to it.</summary>
    public Vector2 Offset;
    public StepSize StepGranularity;

    private void DrawSelection(Gui gui, Band* band, float startX, float endX, PgColor* color)
    {
        var rect = new PgRect(Offset.X + PgMath.Min(startX, endX), Offset.Y + band->CrossAxisPosition,
            PgMath.Abs(endX - startX), band->CrossAxisExtent);
        Drawing.DrawRect(gui, rect, *color);
    }
}

public unsafe ref partial struct TextEditor
{
    public CursorContext Cursors;
    public Gui Gui;
    public bool Multiline;
    public PgColor cursorColor;
    public PgColor selectionColor;

    private static readonly byte* LineFeed = (byte*)NativeMemory.AllocZeroed(1);

    /// <summary>Puts the text of the first selection on the platform's clipboard.</summary>
    public void CopySelectedTextToClipboard()
    {
        if (Platform.Spec.Clipboard_WriteText == null)
            return;
        foreach (ref var cursor in Cursors.Cursors)
        {
            cursor.GetCursorSelectionRange(out var index, out var count);
            if (count <= 0)
                continue;
            ref var source = ref Cursors.LayoutData->SourceText;
            long start = Cursors.LayoutData->ByteOffsetForCharIndex(index);
            long end = Cursors.LayoutData->ByteOffsetForCharIndex(index + count);
            Platform.Spec.Clipboard_WriteText(new StringView(source.Bytes.Slice(start, end - start), source.Encoding));
            return;
        }
    }

    public TextEditResult HandleTextEditing()
    {
        var data = Cursors.Context;
        // The platform hands typed text only to an element that asks for it.
        Cursors.Interactable.RequestTextInput();
        data->Modifications.Reset();
        data->BlinkingCursorTime += Gui.Time.DeltaTime;
        ref var input = ref Gui.Input;
        bool ctrl = input.OnKeyHold(Key.LeftControl) || input.OnKeyHold(Key.RightControl);
        bool shift = input.OnKeyHold(Key.LeftShift) || input.OnKeyHold(Key.RightShift);
        bool alt = input.OnKeyHold(Key.LeftAlt) || input.OnKeyHold(Key.RightAlt);
        var layout = Cursors.LayoutData;

        if (data->Cursors.Count == 0)
        {
            var end = new Caret { CharIndex = layout->AllLayoutedGlyphs.Count, CaretPosition = CaretPosition.Leading, LayoutData = layout };
            *data->Cursors.Add() = new Cursor { Start = end, End = end };
        }

        // A press on the text puts one caret there; with shift it moves the selection's end.
        if (input.OnMouseDown(MouseButtons.Left) && Cursors.Interactable.OnHold())
        {
            var caret = Cursors.FindClosestPosition(input.MousePosition - Cursors.Offset);
            var keep = data->Cursors[0].Start;
            data->Cursors.SetCount(1);
            data->Cursors[0] = new Cursor { Start = shift ? keep : caret, End = caret };
            data->BlinkingCursorTime = 0;
        }

        if (ctrl && input.OnKeyDown(Key.A))
            Cursors.SelectAllText();
        if (ctrl && input.OnKeyDown(Key.C))
            CopySelectedTextToClipboard();

        var step = ctrl ? StepSize.Word : Cursors.ResolveInlineGranularity(alt);
        bool left = input.OnKeyDownWithRepeat(Key.ArrowLeft), right = input.OnKeyDownWithRepeat(Key.ArrowRight);
        bool home = input.OnKeyDownWithRepeat(Key.Home), lineEnd = input.OnKeyDownWithRepeat(Key.End);
        if (left || right || home || lineEnd)
        {
            if (home || lineEnd)
                step = StepSize.LineBoundary;
            foreach (ref var cursor in Cursors.Cursors)
            {
                if (shift)
                {
                    if (left || home) cursor.End.StepBackward(step);
                    else cursor.End.StepForward(step);
                }
                else if (cursor.HasSelection() && (left || right))
                {
                    if (left) cursor.CollapseToStart();
                    else cursor.CollapseToEnd();
                }
                else if (left || home) cursor.StepBackward(step);
                else cursor.StepForward(step);
            }
            data->BlinkingCursorTime = 0;
        }

        // Each cursor adds at most a delete of its selection and one insert.
        long capacity = data->Cursors.Count * 2;
        var buffer = new View<TextModification>(data->Modifications.AddRangePtr(capacity), capacity);
        long count = 0;
        if (ctrl && input.OnKeyDown(Key.X))
            CutSelectedText(buffer, ref count);
        else if (input.OnKeyDownWithRepeat(Key.Backspace))
            TriggerBackspace(buffer, ref count);
        else if (input.OnKeyDownWithRepeat(Key.Delete))
            TriggerDelete(buffer, ref count);
        else
        {
            var typed = input.Devices.TextInput.InputString;
            if (ctrl && input.OnKeyDown(Key.V) && Platform.Spec.Clipboard_ReadText != null)
            {
                using var scratch = ScratchArena.Get();
                var pasted = Platform.Spec.Clipboard_ReadText(scratch);
                data->PasteBuffer.Reset();
                if (!pasted.IsEmpty)
                    data->PasteBuffer.AddRange(pasted.Bytes.Ptr, pasted.Bytes.Count);
                typed = new StringView(data->PasteBuffer.AsView(), pasted.Encoding);
            }
            if (typed.IsEmpty && Multiline && (input.OnKeyDownWithRepeat(Key.Enter) || input.OnKeyDownWithRepeat(Key.KeypadEnter)))
            {
                *LineFeed = (byte)'\n';
                typed = new StringView(new View<byte>(LineFeed, 1), TextEncoding.Utf8);
            }
            if (!typed.IsEmpty)
            {
                long codepoints = StringView.CountCodepoints(typed.Bytes, typed.Encoding);
                foreach (ref var cursor in Cursors.Cursors)
                {
                    cursor.GetCursorSelectionRange(out var selIndex, out var selCount);
                    if (selCount > 0)
                        buffer[count++] = new TextModification { Type = TextModificationType.Delete, CodepointIndex = selIndex, CodepointCount = selCount };
                    cursor.CollapseToStart();
                    buffer[count++] = new TextModification { Type = TextModificationType.Insert, Text = typed, CodepointIndex = cursor.Start.ResolveIndex(), CodepointCount = codepoints };
                }
            }
        }
        data->Modifications.SetCount(count);
        if (count > 0)
            data->BlinkingCursorTime = 0;

        Cursors.CombineOverlappingCursors();
        Cursors.DrawCursorSelection(selectionColor);
        Cursors.DrawBlinkingEndCursors(cursorColor, 1f);
        return new TextEditResult { Modifications = data->Modifications.AsView(), Changed = count > 0 };
    }
}

public static partial class TextEditUtils
{
    /// <summary>
    /// The cursor context of the text that interactable edits: its data lives in the current
    /// storage scope, and every caret is pointed at this frame's layout.
    /// </summary>
    public static unsafe CursorContext GetTextCursorContext(this Gui gui, Interactable interactable, Vector2 topLeft, LayoutedText* layout)
    {
        var data = gui.Storage.GetTPtr<CursorContextData>();
        if (data->Cursors.DataPtr == null)
        {
            data->Cursors = ArenaList<Cursor>.Create(gui.InternalData.AllocationContext, 1);
            data->Modifications = ArenaList<TextModification>.Create(gui.InternalData.AllocationContext, 4);
            data->PasteBuffer = ArenaList<byte>.Create(gui.InternalData.AllocationContext, 0);
        }
        foreach (ref var cursor in data->Cursors.AsView())
        {
            cursor.Start.LayoutData = layout;
            cursor.End.LayoutData = layout;
        }
        var context = new CursorContext { Context = data, Gui = gui, Interactable = interactable, LayoutData = layout, Offset = topLeft };
        context.ClampCursors();
        return context;
    }

    public static unsafe TextEditor GetTextEditor(this Gui gui, Interactable interactable, ref TextLayoutDataLayouted layouted)
    {
        return new TextEditor
        {
            Gui = gui,
            Cursors = gui.GetTextCursorContext(interactable, layouted.TextData.TextBounds.TopLeft, layouted.TextData.TextLayout),
            cursorColor = gui.State.TextColor,
            selectionColor = new PgColor(gui.State.TextColor, 0.3f),
        };
    }
}
