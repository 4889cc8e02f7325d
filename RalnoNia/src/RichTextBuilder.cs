/*
 * Records text properties and run boundaries into the builder's cross-pass layout, then lays out
 * the string against a node and draws it as plain, selectable or editable text. Setters append
 * visual or layout property deltas, and AddRun closes a run at the current point, so calls must
 * follow the order of the string. Every Draw method goes through PrepareLayouted, which hands the
 * cross-pass layout to the returned data and clears the builder's reference to it.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using RalnoNia.Debugging;
using RalnoNia.Memory;
using RalnoNia.Text;

namespace RalnoNia;

public ref partial struct RichTextBuilder
{
    public string String;
    public InternalData Internal;

    // --- Typed property controls ---

    public unsafe void SetColor(PgColor color)
    {
        // Color goes in as a visual delta, kept apart from the layout deltas that font size and
        // font use.
        TextVisualPropertyDelta d = new();
        d.Type = TextVisualPropertyDelta.TextVisualPropertyType.Color;
        d.Color = color;
        Internal.CrossPassLayout->AddVisualPropertyDelta(d);
    }

    public void SetColor(uint rgba)
    {
        SetColor((PgColor)rgba);
    }
        

    public unsafe void SetTextFontSize(float sizePx)
    {
        TextLayoutPropertyDelta d = new();
        d.Type = TextLayoutPropertyDelta.TextLayoutPropertyType.FontSize;
        d.FontSize = sizePx;
        Internal.CrossPassLayout->AddPropertyDelta(d);
    }

    public unsafe void SetTextFont(PgFont font)
    {
        TextLayoutPropertyDelta d = new();
        d.Type = TextLayoutPropertyDelta.TextLayoutPropertyType.Font;
        d.Font = font;
        Internal.CrossPassLayout->AddPropertyDelta(d);
    }

    /// <summary>
    /// Close the current run (the text between the last property marker and this point) with
    /// the full API arguments: a character section in the string.
    /// </summary>
    /// <param name="charIndex">UTF-16 code-unit index of the first character of this run.</param>
    /// <param name="charCount">UTF-16 code-unit count for this run.</param>
    public unsafe void AddRun(int charIndex, int charCount)
    {
        // A null String counts as zero length for the bounds checks.
        int total = String?.Length ?? 0;
        PgDebug.RuntimeAssert(charCount >= 0, "TextBuilder.AddRun: charCount must be non-negative");
        PgDebug.RuntimeAssert(charIndex >= 0, "TextBuilder.AddRun: charIndex must be non-negative");
        PgDebug.RuntimeAssert(charIndex + charCount <= total, "TextBuilder.AddRun: section exceeds string length");

        // An empty run adds nothing, so no marker is recorded for it.
        if (charCount == 0)
            return;

        // Indices are UTF-16 code units and are doubled into byte offsets: a run at index 3 of 4
        // characters becomes byte offset 6 with byte length 8.
        Internal.CrossPassLayout->AddRun(charIndex * 2, charCount * 2);
    }
    public TextLayoutDataLayouted DrawLayouted() => DrawLayouted(Internal.Gui.Node());
    public TextLayoutDataLayouted DrawLayouted(LayoutNode node)
    {
        var text = InternalData.PrepareLayouted(ref this, node);
        Internal.Gui.DrawText(ref text);
        return text;
    }
    public TextLayoutDataLayouted DrawSelectable() => DrawSelectable(Internal.Gui.Node());
    public TextLayoutDataLayouted DrawSelectable(LayoutNode node)
    {
        var text = InternalData.PrepareLayouted(ref this, node);
        Internal.Gui.DrawSelectableText(ref text);
        return text;
    }
    public TextLayoutDataLayouted DrawSelectable(LayoutNode node, Interactable interactable, Interactions takeFocusInteractions = Interactions.PointerDown)
    {
        var text = InternalData.PrepareLayouted(ref this, node);
        Internal.Gui.DrawSelectableText(ref text, interactable, takeFocusInteractions);
        return text;
    }

    public unsafe string DrawEditable(LayoutNode node, Interactable interactable, Interactions takeFocusInteractions = Interactions.PointerDown)
    {
        var gui = Internal.Gui;
        // The returned string starts as the builder's string, or as empty when that is null, and
        // changes only if an edit is applied.
        var text = String ?? "";
        var textData = InternalData.PrepareLayouted(ref this, node);

        // Focusability is registered before the focus check, so the given interactions can grant
        // focus.
        interactable.MakeFocusable(takeFocusInteractions, FocusReason.Interact);
        if (interactable.HasFocus())
        {
            var editor = TextEditUtils.GetTextEditor(gui, interactable, ref textData);
            // Editing allows line breaks whenever wrapping or non-inline line feeds are enabled.
            editor.Multiline = gui.State.TextProperties.LineBreakMode != LineBreakMode.Never
                               || gui.State.TextProperties.LineFeedMode != LineFeedMode.Inline;
            var result = editor.HandleTextEditing();
            // The changed range is read from the edit result before the string is rewritten.
            var minChangedCodepointIndex = result.MinChangedCodepointIndex();
            var maxChangeCodepointEnd = result.MaxChangedCodepointEnd();
            text = editor.ApplyTextEditToString(result, text, out var changed);
            if (changed)
            {
                // Passing true asks for a pass that also invalidates layout, unlike the paint-only
                // request made for visual changes.
                Drawing.RequestPass(gui, "Editable rich text changed", true);
                // Only bump the string cache version on an actual edit.
                textData.TextData.CrossPassLayout->NativeStringVersionId++;

                // Hint the changed byte range for localized repair.
                if (minChangedCodepointIndex >= 0 && textData.TextData.TextLayout != null)
                {
                    var layout = textData.TextData.TextLayout;
                    // Codepoint indices become byte offsets in the current layout; a negative end
                    // leaves the range open up to int.MaxValue.
                    var dirtyStartByte = (int)layout->ByteOffsetForCharIndex(minChangedCodepointIndex);
                    var dirtyEndByte = maxChangeCodepointEnd >= 0
                        ? (int)layout->ByteOffsetForCharIndex(maxChangeCodepointEnd)
                        : int.MaxValue;
                    textData.TextData.CrossPassLayout->HintDirtyRange(dirtyStartByte, dirtyEndByte);
                }
            }
        }
        // The text is drawn whether or not it has focus.
        gui.DrawText(ref textData);

        // Callers must keep this return value to see the edit, because the builder's own string is
        // not changed.
        return text;
    }

    // --- Backend ---
    public unsafe struct InternalData
    {
        public Gui Gui;
        public CrossPassTextLayout* CrossPassLayout;

        /// <summary>
        /// Lays out the builder's string against the node and returns it packaged for drawing; the
        /// cross-pass layout passes from the builder to the result.
        /// </summary>
        public static unsafe TextLayoutDataLayouted PrepareLayouted(ref RichTextBuilder builder, LayoutNode node)
        {
            var gui = builder.Internal.Gui;
            var textBuilder = builder.Internal.CrossPassLayout;

            LayoutedText* layout;
            // The string stays pinned while the layout reads it through a raw pointer and computes
            // the layout.
            fixed (char* ptr = builder.String)
            {
                textBuilder->SetStringFixed(ptr, builder.String?.Length ?? 0, builder.String);
                textBuilder->FinishBuilding();
                TextDrawingExtensions.SetNodeContentSizeDelegate(gui, node, textBuilder);
                // With wrapping on, the node is flagged so that its text layout max size defaults
                // along X.
                if (gui.State.TextProperties.LineBreakMode != LineBreakMode.Never)
                    node.DataPtr->Props.Flags |= NodePropertyFlags.SetTextLayoutMaxSizeDefaultX;

                // Content changes request a pass with layout invalidation; visual-only changes
                // request a repaint.
                if (textBuilder->IsDirty)
                    Drawing.RequestPass(gui, "TextBuilder content was dirty", true);
                else if (textBuilder->IsVisualDirty)
                    Drawing.RequestPass(gui,
                        "TextBuilder visual was dirty", false); // paint-only; no layout invalidation needed
                // Wrapping uses the node's current width as the line limit; without wrapping, the
                // limit is float.MaxValue, so lines never break on width.
                var constraint = gui.State.TextProperties.LineBreakMode != LineBreakMode.Never
                    ? node.Rect.Width
                    : float.MaxValue;
                layout = textBuilder->GetLayout(new LayoutConstraint
                    { MaxAdvance = constraint });
            }

            var ret = new TextLayoutDataLayouted
            {
                LayoutNode = node,
                TextData = new TextLayoutData
                {
                    TextLayout = layout,
                    CrossPassLayout = textBuilder,
                    TextBounds = node.Rect,
                    IsVisible = gui.IsVisible(node.Rect),
                },
            };
            // Clearing the reference leaves the returned data as the only holder of this builder's
            // layout.
            builder.Internal.CrossPassLayout = null;
            return ret;
        }
    }
}
