using System;
using System.Numerics;
using RalnoNia.Memory;
using RalnoNia.Text;

namespace RalnoNia;

public static partial class TextDrawingExtensions
{
    // ===========================================================================
    //  Layouted path
    // ===========================================================================

    /// <summary>
    /// Draws a pre-prepared layouted text node and wires up selection hit-testing.
    /// The node is made focusable and selection starts on pointer down.
    /// </summary>
    public static void DrawSelectableText(this Gui gui, ref TextLayoutDataLayouted text)
    {
        var interactable = text.LayoutNode.GetInteractable()
            .MakeFocusable(gui.Config.DefaultRequestFocusInteraction, FocusReason.Interact);
        gui.DrawSelectableText(ref text, interactable, Interactions.PointerDown);
    }

    /// <summary>
    /// Draws the text; while the interactable has focus, carets and selections follow the mouse and
    /// keys and the selection can be copied, but the text itself is never changed.
    /// </summary>
    public static void DrawSelectableText(this Gui gui, ref TextLayoutDataLayouted text, Interactable interactable, Interactions takeFocusInteractions)
    {
        interactable.MakeFocusable(takeFocusInteractions, FocusReason.Interact);
        gui.DrawText(ref text.TextData);
        if (interactable.HasFocus())
            gui.GetTextEditor(interactable, ref text).HandleTextEditing();
    }

    /// <summary>
    /// Draws a pre-layouted text node at its current rect.
    /// </summary>
    public static void DrawText(this Gui gui, ref TextLayoutDataLayouted text)
    {
        DrawText(gui, ref text.TextData);
    }

    // ===========================================================================
    //  Rect-based path
    // ===========================================================================

    /// <summary>
    /// Draws prepared text at its bounds, skipping bands outside the clip area.
    /// </summary>
    public static unsafe void DrawText(this Gui gui, ref TextLayoutData text)
    {
        if (!text.IsVisible)
            return;

        var origin = text.TextBounds.Position;
        origin.X -= text.TextLayout->XMin;

        int runPropBase = (int)gui.CurrentUiMesh.RunLayoutProperties.Count;
        gui.CurrentUiMesh.RunLayoutProperties.AddRange(
            text.TextLayout->RunLayoutProperties.AsView());
        gui.CurrentUiMesh.RunVisualProperties.AddRange(
            text.TextLayout->RunVisualProperties.AsView());

        var inverseRect = gui.State.ClipArea.InverseClipRect;
        inverseRect.Position = inverseRect.Position - origin;   // → local text space
        float visibleYMin = inverseRect.Top;
        float visibleYMax = inverseRect.Bottom;

        var bands              = text.TextLayout->Bands;
        var allRuns            = text.TextLayout->AllRuns;
        var allLayoutedGlyphs  = text.TextLayout->AllLayoutedGlyphs;
        var allRunLayoutprops  = text.TextLayout->RunLayoutProperties;
        var allRunVisualprops  = text.TextLayout->RunVisualProperties;

        int bFirst = text.TextLayout->GetFirstVisibleBandIndex(visibleYMin);

        for (int b = bFirst; b < bands.Count; b++)
        {
            Band* band = bands.GetPtr(b);
            if (band->CrossAxisPosition > visibleYMax) break;
            if (band->GlyphCount == 0) continue;

            // ------------------------------------------------------------------
            // Line snap: shift the band origin by the sub-pixel delta so the
            // baseline lands on an exact pixel boundary.
            // ------------------------------------------------------------------
            var offset = origin;

            float snapBaseline = gui.State.TextFontHintingConfig.SnapBaselineT;
            if (snapBaseline > 0f)
            {
                float rawBaseline = band->CrossAxisPosition
                                  + band->GetHalfLeading()
                                  + band->MaxAscent
                                  + offset.Y;

                gui.CurrentTransform.AlignToPixelsY(rawBaseline, out float aligned);

                offset.Y += aligned * snapBaseline;
            }

            // ------------------------------------------------------------------
            // xHeight scale: anchored at the baseline, so glyphs are scaled
            // vertically about it.
            // ------------------------------------------------------------------

            float xHScale = 1f;
            float snapXH = gui.State.TextFontHintingConfig.SnapXHeightT;

            if (snapXH > 0f && band->MaxXHeight > 0f)
            {
                // 1. How many device pixels per logical unit?
                //    M21/M22 are the cos/-sin terms of the 2-D rotation
                //    in the 2x2 block of rotation * scale  (scale-only: identity).
                float a  = gui.CurrentTransform.Transform.M21;
                float c  = gui.CurrentTransform.Transform.M22;
                float scalePxPerUnit = PgMath.Sqrt(a * a + c * c);

                // 2. xHeight in device pixels.
                float xHeightPx = band->MaxXHeight * scalePxPerUnit;

                // 3. What integer pixel height should xHeight snap to?
                float snappedXHeightPx = PgMath.Round(xHeightPx);

                if (snappedXHeightPx > 0f)
                {
                    // 4. Logical-unit scale that would make xHeight exactly
                    //    snappedXHeightPx device pixels tall.
                    float idealScale = snappedXHeightPx / xHeightPx;

                    // 5. Blend: 0 = current size, 1 = fully snapped.
                    xHScale = 1f + (idealScale - 1f) * snapXH;
                }
            }

            // Baseline Y in text-local space.  Cached here so the
            // inner loop doesn't recompute it per glyph.
            float baselineTextSpace = band->CrossAxisPosition
                                    + band->GetHalfLeading()
                                    + band->MaxAscent;

            View<GlyphRect> ____debugText____;
            gui.CurrentUiMesh.AddDrawTextCommand((int)band->GlyphCount, out ____debugText____);   // exactly 1 DrawCommand
            GlyphRect* writePtr = ____debugText____.Ptr;

            // ------------------------------------------------------------------
            // Inner loop: one GlyphRect per glyph, offset applied in place.
            // ------------------------------------------------------------------
            for (int r = 0; r < band->RunCount; r++)
            {
                LayoutedRun* run    = allRuns.GetPtr(band->FirstRunIndex + r);
                ushort runPropIndex = (ushort)(runPropBase + run->InputRunIndex);
                LayoutedGlyph* src  = allLayoutedGlyphs.GetPtr(run->FirstGlyphIndex);
                LayoutedGlyph* srcEnd = src + run->GlyphCount;

                InlineAxis textFlow = run->Direction;

                if (textFlow is InlineAxis.PlusY or InlineAxis.MinusY)
                {
                    // ── Vertical run ──────────────────────────────────────────
                    // No xHeight scaling: it would fight the per-glyph
                    // advance along Y in a direction-dependent way.
                    for (LayoutedGlyph* srcPtr = src; srcPtr < srcEnd; srcPtr++)
                    {
                        writePtr->FontGlyphIndex = (ushort)srcPtr->FontGlyphIndex;
                        writePtr->RunPropIndex   = runPropIndex;
                        writePtr->Transform      = Matrix4x4.Identity with
                        {
                            M11 = 0f,
                            M12 = srcPtr->Rect.Height,
                            M21 = srcPtr->Rect.Width,
                            M22 = 0f,
                            M41 = srcPtr->Rect.X + offset.X,   // real position
                            M42 = srcPtr->Rect.Y + offset.Y,   // real position
                        };
                        writePtr++;
                    }
                }
                else
                {
                    // ── Horizontal run ────────────────────────────────────────
                    // Y (cross-axis) position and height are scaled about
                    // the baseline by the xHeight scale.
                    for (LayoutedGlyph* srcPtr = src; srcPtr < srcEnd; srcPtr++)
                    {
                        writePtr->FontGlyphIndex = (ushort)srcPtr->FontGlyphIndex;
                        writePtr->RunPropIndex   = runPropIndex;

                        // X in raw text-local space (no per-glyph snap — that
                        // would make advance widths non-monotonic and could
                        // overlap neighbours).
                        float newX = srcPtr->Rect.X + offset.X;

                        float scaledY = baselineTextSpace
                                      + (srcPtr->Rect.Y - baselineTextSpace)
                                      * xHScale
                                      + offset.Y;

                        writePtr->Transform = GlyphRect.AxisAlignedRect(
                            newX,
                            scaledY,
                            srcPtr->Rect.Width,
                            srcPtr->Rect.Height * xHScale);

                        writePtr++;
                    }
                }
            }
        }
    }

    // ===========================================================================
    //  Draw in the current node
    // ===========================================================================

    /// <summary>
    /// Prepares text in the current Node, draws it and returns the layouted data.
    /// </summary>
    public static TextLayoutDataLayouted DrawText(this Gui gui, string str)
    {
        var textData = gui.PrepareTextLayouted(str);
        gui.DrawText(ref textData);
        return textData;
    }

    /// <summary>
    /// Prepares text in the current Node, draws it and returns the layouted data.
    /// </summary>
    public static TextLayoutDataLayouted DrawText(this Gui gui, StringView strRef)
    {
        var textData = gui.PrepareTextLayouted(strRef);
        gui.DrawText(ref textData);
        return textData;
    }

    public static TextLayoutDataLayouted DrawText(this Gui gui, ReadOnlySpan<byte> utf8)
        => gui.DrawText(StringView.FromUtf8(utf8));

    public static TextLayoutDataLayouted DrawText(this Gui gui, ReadOnlySpan<byte> bytes, TextEncoding encoding)
        => gui.DrawText(StringView.From(bytes, encoding));

    public static TextLayoutDataLayouted DrawText(this Gui gui, View<char> str)
        => gui.DrawText((StringView) str);

    public static unsafe TextLayoutData PrepareText(
        this Gui gui,
        string str,
        in Vector2 center,
        float widthConstraint,
        in TextLayoutProperties properties)
    {
        str ??= "";

        var textData = new TextLayoutData();
        var layout   = gui.InternalData.CurrentScope->GetNextTextLayout();

        layout->StartBuilding();
        var visualProps  = new TextVisualProperties { TextColor = gui.State.TextColor };
        layout->SetBaseProperties(properties, visualProps);
        layout->AddRun(0, str.Length * 2);

        fixed (char* ptr = str)
        {
            layout->SetStringFixed(ptr, str.Length, str);
            layout->FinishBuilding();
            textData.TextLayout = layout->GetLayout(new LayoutConstraint { MaxAdvance = widthConstraint });
        }

        textData.CrossPassLayout = layout;
        textData.TextBounds = new PgRect(
            center.X - textData.TextLayout->MaxLineWidth * 0.5f,
            center.Y - textData.TextLayout->YMax * 0.5f,
            textData.TextLayout->MaxLineWidth,
            textData.TextLayout->YMax);
        textData.IsVisible = Experimental.IsVisible(gui, textData.TextBounds);
        return textData;
    }

    public static unsafe TextLayoutData PrepareText(
        this Gui gui,
        string str,
        in PgRect rect,
        in TextLayoutProperties properties)
    {
        str ??= "";

        var layout = gui.InternalData.CurrentScope->GetNextTextLayout();

        layout->StartBuilding();
        var visualProps  = new TextVisualProperties { TextColor = gui.State.TextColor };
        layout->SetBaseProperties(properties, visualProps);
        layout->AddRun(0, str.Length * 2);

        Text.LayoutedText* layouted;
        fixed (char* ptr = str)
        {
            layout->SetStringFixed(ptr, str.Length, str);
            layout->FinishBuilding();
            layouted = layout->GetLayout(new LayoutConstraint { MaxAdvance = rect.Width });
        }

        return new TextLayoutData
        {
            TextLayout     = layouted,
            CrossPassLayout = layout,
            TextBounds     = rect,
            IsVisible      = Experimental.IsVisible(gui, rect),
        };
    }

    public static unsafe TextLayoutData PrepareText(
        this Gui gui,
        StringView strRef,
        in Vector2 center,
        float widthConstraint,
        in TextLayoutProperties properties)
    {
        var textData = new TextLayoutData();
        var layout   = gui.InternalData.CurrentScope->GetNextTextLayout();

        layout->StartBuilding();
        var visualProps = new TextVisualProperties { TextColor = gui.State.TextColor };
        layout->SetBaseProperties(properties, visualProps);
        layout->AddRun(0, (int)strRef.Bytes.Count);
        layout->SetStringView(strRef);
        layout->FinishBuilding();

        textData.TextLayout      = layout->GetLayout(new LayoutConstraint { MaxAdvance = widthConstraint });
        textData.CrossPassLayout = layout;
        textData.TextBounds      = new PgRect(
            center.X - textData.TextLayout->MaxLineWidth * 0.5f,
            center.Y - textData.TextLayout->YMax * 0.5f,
            textData.TextLayout->MaxLineWidth,
            textData.TextLayout->YMax);
        textData.IsVisible       = Experimental.IsVisible(gui, textData.TextBounds);
        return textData;
    }

    public static unsafe TextLayoutData PrepareText(
        this Gui gui,
        StringView strRef,
        in PgRect rect,
        in TextLayoutProperties properties)
    {
        var layout = gui.InternalData.CurrentScope->GetNextTextLayout();

        layout->StartBuilding();
        var visualProps = new TextVisualProperties { TextColor = gui.State.TextColor };
        layout->SetBaseProperties(properties, visualProps);
        layout->AddRun(0, (int)strRef.Bytes.Count);
        layout->SetStringView(strRef);
        layout->FinishBuilding();

        var layouted = layout->GetLayout(new LayoutConstraint { MaxAdvance = rect.Width });

        return new TextLayoutData
        {
            TextLayout      = layouted,
            CrossPassLayout = layout,
            TextBounds      = rect,
            IsVisible       = Experimental.IsVisible(gui, rect),
        };
    }

    // =========================================================================
    // Span / multi-encoding overloads of PrepareText
    // =========================================================================
    
    public static TextLayoutData PrepareText(
        this Gui gui,
        ReadOnlySpan<byte> utf8,
        in Vector2 center,
        float widthConstraint,
        in TextLayoutProperties properties)
        => gui.PrepareText(StringView.FromUtf8(utf8), in center, widthConstraint, in properties);

    public static TextLayoutData PrepareText(
        this Gui gui,
        ReadOnlySpan<byte> utf8,
        in PgRect rect,
        in TextLayoutProperties properties)
        => gui.PrepareText(StringView.FromUtf8(utf8), in rect, in properties);

    public static TextLayoutData PrepareText(
        this Gui gui,
        ReadOnlySpan<byte> bytes,
        TextEncoding encoding,
        in Vector2 center,
        float widthConstraint,
        in TextLayoutProperties properties)
        => gui.PrepareText(StringView.From(bytes, encoding), in center, widthConstraint, in properties);

    public static TextLayoutData PrepareText(
        this Gui gui,
        ReadOnlySpan<byte> bytes,
        TextEncoding encoding,
        in PgRect rect,
        in TextLayoutProperties properties)
        => gui.PrepareText(StringView.From(bytes, encoding), in rect, in properties);


    public static TextLayoutData PrepareText(
        this Gui gui,
        View<char> str,
        in Vector2 center,
        float widthConstraint,
        in TextLayoutProperties properties)
        => gui.PrepareText(strRef: (StringView) str, in center, widthConstraint, in properties);

    public static TextLayoutData PrepareText(
        this Gui gui,
        View<char> str,
        in PgRect rect,
        in TextLayoutProperties properties)
        => gui.PrepareText(strRef: (StringView) str, in rect, in properties);

    // ===========================================================================
    //  PrepareTextLayouted
    // ===========================================================================

    /// <summary>
    /// Prepare text in the current Node for drawing and layout.
    /// Requires a <see cref="LayoutNode"/> to be "entered".
    /// If you are using <see cref="LayoutElementScope"/> nodes to
    /// make scopes, then this works fine.
    /// </summary>
    public static TextLayoutDataLayouted PrepareTextLayouted(this Gui gui, string str)
        => gui.PrepareTextLayouted(str, gui.Node());

    /// <summary>
    /// Prepare text at the given <see cref="LayoutNode"/> for drawing and layout.
    /// </summary>
    /// <remarks>
    /// Wires the node's ContentSizeDelegate so the engine callback re-measures
    /// text whenever the available width changes.
    /// </remarks>
    public static unsafe TextLayoutDataLayouted PrepareTextLayouted(this Gui gui, string str, LayoutNode node)
    {
        str ??= "";

        var crossPassLayout = gui.InternalData.CurrentScope->GetNextTextLayout();
        crossPassLayout->StartBuilding();
        var visualProperties = new TextVisualProperties
        {
            TextColor = gui.State.TextColor,
        };
        crossPassLayout->SetBaseProperties(gui.State.TextProperties, visualProperties);

        // UTF-16 byte length of the string.
        crossPassLayout->AddRun(0, str.Length * 2);

        Text.LayoutedText* layouted;

        fixed (char* ptr = str)
        {
            crossPassLayout->SetStringFixed(ptr, str.Length, str);
            crossPassLayout->FinishBuilding();

            SetNodeContentSizeDelegate(gui, node, crossPassLayout);

            if (gui.State.TextProperties.LineBreakMode != LineBreakMode.Never)
                node.DataPtr->Props.Flags |= NodePropertyFlags.SetTextLayoutMaxSizeDefaultX;

            // Pass-request policy for external request/layout/draw sync problems, i.e.
            //  needlessly insufficient size buffers/overestimated buffers
            //  from text updates to things like padding
            if (crossPassLayout->IsDirty && NodeSizeDependsOnContent(node))
                // Content can shift to whatever we add, so request layout again
                Drawing.RequestPass(gui, "LayoutNode's text content was dirty", true);
            else if (crossPassLayout->IsVisualDirty)
                // Only the visuals changed
                Drawing.RequestPass(gui, "LayoutNode's text visual was dirty", false);

            float layoutWidth = gui.State.TextProperties.LineBreakMode != LineBreakMode.Never
                ? node.Rect.Width
                : float.MaxValue;
            layouted = crossPassLayout->GetLayout(new LayoutConstraint { MaxAdvance = layoutWidth });
        }

        return new TextLayoutDataLayouted
        {
            LayoutNode = node,
            TextData   = new TextLayoutData
            {
                TextLayout      = layouted,
                CrossPassLayout = crossPassLayout,
                TextBounds      = node.Rect,
                IsVisible       = Experimental.IsVisible(gui, node.Rect),
            }
        };
    }




    /// <summary>
    /// Prepare text in the current Node for drawing and layout.
    /// Requires a <see cref="LayoutNode"/> to be "entered".
    /// If you are using <see cref="LayoutElementScope"/> nodes to
    /// make scopes, then this works fine.
    /// </summary>
    public static TextLayoutDataLayouted PrepareTextLayouted(this Gui gui, StorageString tmpString) 
        => gui.PrepareTextLayouted(tmpString.AsStringView(), gui.Node());

    /// <summary>
    /// Prepare text in the current Node for drawing and layout.
    /// </summary>
    public static TextLayoutDataLayouted PrepareTextLayouted(this Gui gui, StringView strRef)
        => gui.PrepareTextLayouted(strRef, gui.Node());

    /// <summary>
    /// Prepare text at the given <see cref="LayoutNode"/> for drawing and layout.
    /// </summary>
    public static unsafe TextLayoutDataLayouted PrepareTextLayouted(this Gui gui, StringView strRef, LayoutNode node)
    {
        var crossPassLayout = gui.InternalData.CurrentScope->GetNextTextLayout();
        crossPassLayout->StartBuilding();
        var visualProperties = new TextVisualProperties
        {
            TextColor = gui.State.TextColor,
        };
        crossPassLayout->SetBaseProperties(gui.State.TextProperties, visualProperties);

        crossPassLayout->AddRun(0, (int)strRef.Bytes.Count);
        crossPassLayout->SetStringView(strRef);
        crossPassLayout->FinishBuilding();

        SetNodeContentSizeDelegate(gui, node, crossPassLayout);

        if (gui.State.TextProperties.LineBreakMode != LineBreakMode.Never)
            node.DataPtr->Props.Flags |= NodePropertyFlags.SetTextLayoutMaxSizeDefaultX;

        if (crossPassLayout->IsDirty && NodeSizeDependsOnContent(node))
            Drawing.RequestPass(gui, "LayoutNode's text content was dirty", true);
        else if (crossPassLayout->IsVisualDirty)
            Drawing.RequestPass(gui, "LayoutNode's text visual was dirty", false);

        float initialMaxWidth = gui.State.TextProperties.LineBreakMode != LineBreakMode.Never
            ? node.Rect.Width
            : float.MaxValue;

        return new TextLayoutDataLayouted
        {
            LayoutNode = node,
            TextData   = new TextLayoutData
            {
                TextLayout      = crossPassLayout->GetLayout(new LayoutConstraint { MaxAdvance = initialMaxWidth }),
                CrossPassLayout = crossPassLayout,
                TextBounds      = node.Rect,
                IsVisible       = Experimental.IsVisible(gui, node.Rect),
            }
        };
    }
    
    // =========================================================================
    // Span / multi-encoding overloads of PrepareTextLayouted
    // =========================================================================
    
    public static TextLayoutDataLayouted PrepareTextLayouted(this Gui gui, ReadOnlySpan<byte> utf8)
        => gui.PrepareTextLayouted(StringView.FromUtf8(utf8), gui.Node());

    public static TextLayoutDataLayouted PrepareTextLayouted(this Gui gui, ReadOnlySpan<byte> utf8, LayoutNode node)
        => gui.PrepareTextLayouted(StringView.FromUtf8(utf8), node);

    public static TextLayoutDataLayouted PrepareTextLayouted(this Gui gui, ReadOnlySpan<byte> bytes, TextEncoding encoding)
        => gui.PrepareTextLayouted(StringView.From(bytes, encoding), gui.Node());

    public static TextLayoutDataLayouted PrepareTextLayouted(this Gui gui, ReadOnlySpan<byte> bytes, TextEncoding encoding, LayoutNode node)
        => gui.PrepareTextLayouted(StringView.From(bytes, encoding), node);

    public static TextLayoutDataLayouted PrepareTextLayouted(this Gui gui, View<char> str)
        => gui.PrepareTextLayouted(strRef: (StringView) str, gui.Node());

    public static TextLayoutDataLayouted PrepareTextLayouted(this Gui gui, View<char> str, LayoutNode node)
        => gui.PrepareTextLayouted(strRef: (StringView) str, node);
    
    public static unsafe TextLayoutDataLayouted PrepareTextLayouted(this Gui gui, char* fixedPtr, int charLength, string str)
        => gui.PrepareTextLayouted(fixedPtr, charLength, str, gui.Node());

    /// <summary>
    /// Prepares a layouted text node from a "fixed" string, so
    /// the caller needs to make sure its memory remains valid while
    /// the layout is in use.
    /// </summary>
    public static unsafe TextLayoutDataLayouted PrepareTextLayouted(this Gui gui, char* fixedPtr, int charLength, string str, LayoutNode node)
    {
        return BuildTextLayouted(
            gui, gui.InternalData.CurrentScope->GetNextTextLayout(),
            fixedPtr, charLength, str, node);
    }
    
    /// <summary>
    /// Rebuilds an existing TextLayoutDataLayouted in-place.
    /// </summary>
    public static unsafe void RebuildTextLayouted(
        this Gui gui, ref TextLayoutDataLayouted textLayout,
        char* fixedPtr, int charLength, string str)
    {
        textLayout = BuildTextLayouted(gui,
            textLayout.TextData.CrossPassLayout,
            fixedPtr, charLength, str, textLayout.LayoutNode);
    }
    
    /// <summary>
    /// Prepare text at the given <see cref="LayoutNode"/> for drawing and layout.
    /// </summary>
    private static unsafe TextLayoutDataLayouted BuildTextLayouted(Gui gui, CrossPassTextLayout* crossPassLayout, char* fixedPtr, int charLength, string str, LayoutNode node)
    {
        crossPassLayout->StartBuilding();
        var visualProperties = new TextVisualProperties
        {
            TextColor = gui.State.TextColor,
        };
        crossPassLayout->SetBaseProperties(gui.State.TextProperties, visualProperties);

        crossPassLayout->AddRun(0, charLength * 2);
        crossPassLayout->SetStringFixed(fixedPtr, charLength, str);
        crossPassLayout->FinishBuilding();

        SetNodeContentSizeDelegate(gui, node, crossPassLayout);

        if (gui.State.TextProperties.LineBreakMode != LineBreakMode.Never)
            node.DataPtr->Props.Flags |= NodePropertyFlags.SetTextLayoutMaxSizeDefaultX;

        if (crossPassLayout->IsDirty && NodeSizeDependsOnContent(node))
            Drawing.RequestPass(gui, "LayoutNode's text content was dirty", true);
        else if (crossPassLayout->IsVisualDirty)
            Drawing.RequestPass(gui, "LayoutNode's text visual was dirty", false);

        float initialMaxWidth = gui.State.TextProperties.LineBreakMode != LineBreakMode.Never
            ? node.Rect.Width
            : float.MaxValue;

        return new TextLayoutDataLayouted
        {
            LayoutNode = node,
            TextData   = new TextLayoutData
            {
                TextLayout      = crossPassLayout->GetLayout(new LayoutConstraint { MaxAdvance = initialMaxWidth }),
                CrossPassLayout = crossPassLayout,
                TextBounds      = node.Rect,
                IsVisible       = Experimental.IsVisible(gui, node.Rect),
            }
        };
    }

    // ===========================================================================
    //  At a rect
    // ===========================================================================

    /// <summary>Layout + draw at a rect with default text properties. Doesn't advance Cursor.</summary>
    public static TextLayoutData DrawTextAtRect(this Gui gui, in PgRect rect, string str)
        => gui.DrawTextAtRect(rect, str, gui.State.TextProperties);

    /// <summary>Layout + draw at a rect with explicit text properties. Doesn't advance Cursor.</summary>
    public static TextLayoutData DrawTextAtRect(
        this Gui gui, in PgRect rect, string str, in TextLayoutProperties props)
    {
        var textData = gui.PrepareText(str, rect, props);
        gui.DrawText(ref textData);
        return textData;
    }

    /// <summary>Layout + draw at a rect with explicit text properties. Doesn't advance Cursor.</summary>
    public static TextLayoutData DrawTextAtRect(
        this Gui gui,
        string str,
        PgRect container,
        in TextLayoutProperties properties)
    {
        var textData = gui.PrepareText(str, container, properties);
        gui.DrawText(ref textData);
        return textData;
    }

    /// <summary>Layout + draw a span at a rect with default properties. Doesn't advance Cursor.</summary>
    public static TextLayoutData DrawTextAtRect(this Gui gui, in PgRect rect, StringView strRef)
        => gui.DrawTextAtRect(rect, strRef, gui.State.TextProperties);

    /// <summary>Layout + draw a span at a rect with explicit properties. Doesn't advance Cursor.</summary>
    public static TextLayoutData DrawTextAtRect(
        this Gui gui, in PgRect rect, StringView strRef, in TextLayoutProperties props)
    {
        var textData = gui.PrepareText(strRef, rect, props);
        gui.DrawText(ref textData);
        return textData;
    }
    
    // =========================================================================
    // Span / multi-encoding overloads of DrawTextAtRect
    // =========================================================================
    
    public static TextLayoutData DrawTextAtRect(this Gui gui, in PgRect rect, ReadOnlySpan<byte> utf8)
        => gui.DrawTextAtRect(rect, StringView.FromUtf8(utf8), gui.State.TextProperties);

    public static TextLayoutData DrawTextAtRect(this Gui gui, in PgRect rect, ReadOnlySpan<byte> bytes, TextEncoding encoding)
        => gui.DrawTextAtRect(rect, StringView.From(bytes, encoding), gui.State.TextProperties);
    
    public static TextLayoutData DrawTextAtRect(this Gui gui, in PgRect rect, View<char> str)
        => gui.DrawTextAtRect(rect, strRef: (StringView) str, gui.State.TextProperties);

    // ===========================================================================
    //  At a point
    // ===========================================================================

    /// <summary>Layout + draw at a point with default size and properties. Doesn't advance Cursor.</summary>
    public static TextLayoutData DrawTextAtPosition(this Gui gui, string str, Vector2 center)
        => gui.DrawTextAtPosition(str, center, float.MaxValue, gui.State.TextProperties);

    /// <summary>Layout + draw at a point with a size constraint but default properties. Doesn't advance Cursor.</summary>
    public static TextLayoutData DrawTextAtPosition(
        this Gui gui, string str, Vector2 center, float widthConstraint)
        => gui.DrawTextAtPosition(str, center, widthConstraint, gui.State.TextProperties);

    /// <summary>Layout + draw at a point with a size constraint and explicit properties. Doesn't advance Cursor.</summary>
    public static TextLayoutData DrawTextAtPosition(
        this Gui gui, string str, Vector2 center, float widthConstraint, in TextLayoutProperties properties)
    {
        var textData = gui.PrepareText(str, center, widthConstraint, properties);
        gui.DrawText(ref textData);
        return textData;
    }

    /// <summary>Layout + draw a span at a point with default size and properties. Doesn't advance Cursor.</summary>
    public static TextLayoutData DrawTextAtPosition(this Gui gui, StringView strRef, Vector2 center)
        => gui.DrawTextAtPosition(strRef, center, float.MaxValue, gui.State.TextProperties);

    /// <summary>Layout + draw a span at a point with a size constraint but default properties. Doesn't advance Cursor.</summary>
    public static TextLayoutData DrawTextAtPosition(
        this Gui gui, StringView strRef, Vector2 center, float widthConstraint)
        => gui.DrawTextAtPosition(strRef, center, widthConstraint, gui.State.TextProperties);

    /// <summary>Layout + draw a span at a point with a size constraint and explicit properties. Doesn't advance Cursor.</summary>
    public static TextLayoutData DrawTextAtPosition(
        this Gui gui, StringView strRef, Vector2 center, float widthConstraint, in TextLayoutProperties properties)
    {
        var textData = gui.PrepareText(strRef, center, widthConstraint, properties);
        gui.DrawText(ref textData);
        return textData;
    }

    // =========================================================================
    // Span / multi-encoding overloads of DrawTextAtPosition
    // =========================================================================

    // UTF-8
    public static TextLayoutData DrawTextAtPosition(this Gui gui, ReadOnlySpan<byte> utf8, Vector2 center)
        => gui.DrawTextAtPosition(StringView.FromUtf8(utf8), center, float.MaxValue, gui.State.TextProperties);

    public static TextLayoutData DrawTextAtPosition(this Gui gui, ReadOnlySpan<byte> bytes, TextEncoding encoding, Vector2 center)
        => gui.DrawTextAtPosition(StringView.From(bytes, encoding), center, float.MaxValue, gui.State.TextProperties);

    public static TextLayoutData DrawTextAtPosition(this Gui gui, View<char> str, Vector2 center)
        => gui.DrawTextAtPosition(strRef: (StringView) str, center, float.MaxValue, gui.State.TextProperties);

    // ===========================================================================
    //  Styled variants — EnterStyledNode + DrawText as a single call
    // ===========================================================================

    public static LayoutNode DrawTextStyled(this Gui gui, TagId tagId, string text, Span<TagId> modifiers)
    {
        using var _ = gui.EnterStyledNode(tagId, modifiers);
        gui.DrawText(text);
        return gui.CurrentNode;
    }
    public static LayoutNode DrawTextStyled(this Gui gui, TagId tagId, string text)
    {
        using var _ = gui.EnterStyledNode(tagId);
        gui.DrawText(text);
        return gui.CurrentNode;
    }

    public static LayoutNode DrawTextStyled(this Gui gui, TagId tagId, StringView text, Span<TagId> modifiers)
    {
        using var _ = gui.EnterStyledNode(tagId, modifiers);
        gui.DrawText(text);
        return gui.CurrentNode;
    }
    public static LayoutNode DrawTextStyled(this Gui gui, TagId tagId, StringView text)
    {
        using var _ = gui.EnterStyledNode(tagId);
        gui.DrawText(text);
        return gui.CurrentNode;
    }

    public static LayoutNode DrawTextStyled(this Gui gui, TagId tagId, ReadOnlySpan<byte> utf8, Span<TagId> modifiers)
    {
        using var _ = gui.EnterStyledNode(tagId, modifiers);
        gui.DrawText(utf8);
        return gui.CurrentNode;
    }
    public static LayoutNode DrawTextStyled(this Gui gui, TagId tagId, ReadOnlySpan<byte> utf8)
    {
        using var _ = gui.EnterStyledNode(tagId);
        gui.DrawText(utf8);
        return gui.CurrentNode;
    }

    public static LayoutNode DrawTextStyled(this Gui gui, TagId tagId,
        ReadOnlySpan<byte> bytes, TextEncoding encoding, Span<TagId> modifiers)
    {
        using var _ = gui.EnterStyledNode(tagId, modifiers);
        gui.DrawText(bytes, encoding);
        return gui.CurrentNode;
    }
    public static LayoutNode DrawTextStyled(this Gui gui, TagId tagId,
        ReadOnlySpan<byte> bytes, TextEncoding encoding)
    {
        using var _ = gui.EnterStyledNode(tagId);
        gui.DrawText(bytes, encoding);
        return gui.CurrentNode;
    }

    public static LayoutNode DrawTextStyled(this Gui gui, TagId tagId, View<char> text, Span<TagId> modifiers)
    {
        using var _ = gui.EnterStyledNode(tagId, modifiers);
        gui.DrawText(text);
        return gui.CurrentNode;
    }
    public static LayoutNode DrawTextStyled(this Gui gui, TagId tagId, View<char> text)
    {
        using var _ = gui.EnterStyledNode(tagId);
        gui.DrawText(text);
        return gui.CurrentNode;
    }


    // =========================================================================
    //  Generic text-effect drawing API for external/user providers
    // =========================================================================

    /// <summary>
    /// Draws prepared text, emitting each glyph's transform through <paramref name="xform"/>.
    /// The default kind falls back to the regular drawing path.
    /// </summary>
    public static unsafe void DrawText(this Gui gui, ref TextLayoutData text, GlyphEmit xform)
    {
        if (xform.Kind == GlyphEmitKind.Identity)
        {
            gui.DrawText(ref text);
            return;
        }

        if (!text.IsVisible)
            return;

        var origin = text.TextBounds.Position;
        origin.X -= text.TextLayout->XMin;

        int runPropBase = (int)gui.CurrentUiMesh.RunLayoutProperties.Count;
        gui.CurrentUiMesh.RunLayoutProperties.AddRange(
            text.TextLayout->RunLayoutProperties.AsView());
        gui.CurrentUiMesh.RunVisualProperties.AddRange(
            text.TextLayout->RunVisualProperties.AsView());

        // Iterate all bands (no visibility culling here — caller chose
        // the xform, caller knows what they're drawing through it).

        var bands = text.TextLayout->Bands;
        var allRuns = text.TextLayout->AllRuns;
        var allLayoutedGlyphs = text.TextLayout->AllLayoutedGlyphs;
        var allRunLayoutprops = text.TextLayout->RunLayoutProperties;
        var allRunVisualprops = text.TextLayout->RunVisualProperties;

        for (int b = 0; b < bands.Count; b++)
        {
            Band* band = bands.GetPtr(b);
            if (band->GlyphCount == 0) continue;

            View<GlyphRect> ____debugText____;
            gui.CurrentUiMesh.AddDrawTextCommand((int)band->GlyphCount, out ____debugText____);   // exactly 1 DrawCommand
            GlyphRect* writePtr = ____debugText____.Ptr;

            for (int r = 0; r < band->RunCount; r++)
            {
                LayoutedRun* run = allRuns.GetPtr(band->FirstRunIndex + r);
                ushort runPropIndex = (ushort)(runPropBase + run->InputRunIndex);
                LayoutedGlyph* src = allLayoutedGlyphs.GetPtr(run->FirstGlyphIndex);
                LayoutedGlyph* srcEnd = src + run->GlyphCount;

                for (; src < srcEnd; src++)
                {
                    var pos = new Vector2(
                        (float)src->Rect.X + origin.X,
                        (float)src->Rect.Y + origin.Y);
                    var size = new Vector2(
                        (float)src->Rect.Width,
                        (float)src->Rect.Height);

                    writePtr->FontGlyphIndex = (ushort)src->FontGlyphIndex;
                    writePtr->RunPropIndex = runPropIndex;
                    writePtr->Transform = xform.ApplyMatrix(pos, size);
                    writePtr++;
                }
            }
        }

    }

    /// <summary>
    /// Draws prepared text, placing each glyph at the position returned by <paramref name="sample"/>.
    /// </summary>
    public static unsafe void DrawTextAlongPath(
        this Gui gui,
        ref TextLayoutData text,
        delegate*<Vector2, void*, Vector2> sample,
        void* state)
    {
        GlyphEmit xform = GlyphEmit.FromCustom(sample, state);
        gui.DrawText(ref text, xform);
    }

    /// <summary>
    /// Draws prepared text, transforming each glyph with the matrix returned by <paramref name="sample"/>.
    /// </summary>
    public static unsafe void DrawTextAlongPathOriented(
        this Gui gui,
        ref TextLayoutData text,
        delegate*<Vector2, Vector2, void*, Matrix4x4> sample,
        void* state)
    {
        GlyphEmit xform = GlyphEmit.FromCustomMatrix(sample, state);
        gui.DrawText(ref text, xform);
    }


    // ===========================================================================
    //  RichText builder entry point
    // ===========================================================================

    /// <summary>
    /// Begin building styled rich text.
    /// </summary>
    public static unsafe RichTextBuilder CreateRichText(this Gui gui, string str)
    {
        str ??= "";

        var crossPassLayout = gui.InternalData.CurrentScope->GetNextTextLayout();
        crossPassLayout->StartBuilding();

        var visualProperties = new TextVisualProperties { TextColor = gui.State.TextColor };
        crossPassLayout->SetBaseProperties(gui.State.TextProperties, visualProperties);

        return new RichTextBuilder
        {
            String   = str,
            Internal = new RichTextBuilder.InternalData
            {
                Gui             = gui,
                CrossPassLayout = crossPassLayout,
            },
        };
    }

    /// <summary>
    /// Content-size entry handed to <see cref="LayoutNode"/>s that hold text.
    /// </summary>
    public static readonly unsafe delegate*<ContentSizeParameters, Vector2> LayoutNodeContentSizeDelegatePtr = &LayoutNodeContentSizeDelegate;

    public static unsafe Vector2 LayoutNodeContentSizeDelegate(ContentSizeParameters args)
    {
        float contextSize = args.ContextSize;
        var crossPassLayout = (CrossPassTextLayout*) args.UserData;
        var layout = crossPassLayout->GetLayout(new LayoutConstraint { MaxAdvance = contextSize });
        return new Vector2(layout->MaxLineWidth, layout->YMax);
    }

    private const SizeMode SizeModeHighBits = ~(SizeMode)7;

    /// <summary>
    /// Is node's size affected by the state of content?
    /// </summary>
    private static unsafe bool NodeSizeDependsOnContent(LayoutNode node)
    {
        ref PropertyDimData x = ref node.DataPtr->X.Properties;
        ref PropertyDimData y = ref node.DataPtr->Y.Properties;

        if ((x.Size.Type & SizeModeHighBits) == 0 &&
            (y.Size.Type & SizeModeHighBits) == 0)
        {
            if ((x.Flags & DimensionPropertyFlags.MinIsDefined) == 0 ||
                (x.Min.Type & SizeModeHighBits) == 0)
            {
                if ((y.Flags & DimensionPropertyFlags.MinIsDefined) == 0 ||
                    (y.Min.Type & SizeModeHighBits) == 0)
                {
                    if ((x.Flags & DimensionPropertyFlags.MaxIsDefined) == 0 ||
                        (x.Max.Type & SizeModeHighBits) == 0)
                    {
                        return (y.Flags & DimensionPropertyFlags.MaxIsDefined) != 0 &&
                               (y.Max.Type & SizeModeHighBits) != 0;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Wire up LayoutNodeContentSizeDelegate for this LayoutNode, with the
    /// text layout as its user data.
    /// </summary>
    public static unsafe void SetNodeContentSizeDelegate(
        Gui gui,
        LayoutNode node,
        CrossPassTextLayout* textManager)
    {
        node.DataPtr->Props.ContentSizeDelegateUserData = (ulong) textManager;
        node.DataPtr->Props.ContentSizeDelegate =
            LayoutNodeContentSizeDelegatePtr;
    }

    // Draws text for one band; runPropBase is the mesh index of the text's
    // first run properties.
#pragma warning disable IDE0060
    internal static unsafe void DrawBand(
        Gui gui,
        Band* band,
        ArenaList<LayoutedRun> runs,
        ArenaList<LayoutedGlyph> glyphs,
        ArenaList<GlyphLayoutProperties> runLayoutProps,
        ArenaList<GlyphVisualProperties> runVisualProps,
        Vector2 offset,
        int runPropBase)
    {
        View<GlyphRect> _debugText_;
        gui.CurrentUiMesh.AddDrawTextCommand((int)band->GlyphCount, out _debugText_);   // exactly 1 DrawCommand

        // ------------------------------------------------------------------
        //  Baseline snap
        //
        //  When SnapBaseline (baseline-snap T) > 0, we shift the whole
        //  band so its baseline lands on an exact pixel boundary.  This
        //  prevents half-pixel glyph edges and stops the baseline from
        //  jiggling as a popup slides around.
        //
        //  The snap is folded into the origin offset, so every glyph
        //  sees the adjusted origin.
        // ------------------------------------------------------------------

        float snapFontHintingBaselineConfig = gui.State.TextFontHintingConfig.SnapBaselineT;
        if (snapFontHintingBaselineConfig > 0f)
        {
            float rawBaseline = band->CrossAxisPosition
                              + band->GetHalfLeading()
                              + band->MaxAscent
                              + offset.Y;

            gui.CurrentTransform.AlignToPixelsY(rawBaseline, out float snappedBaseline);

            offset.Y += snappedBaseline * snapFontHintingBaselineConfig;
        }

        // ------------------------------------------------------------------
        //  xHeight scale, anchored at the baseline.
        // ------------------------------------------------------------------

        // Default: no hinting = normal scale.
        float xHScale = 1f;
        float snapFontHintingXHeightConfig = gui.State.TextFontHintingConfig.SnapXHeightT;

        if (snapFontHintingXHeightConfig > 0f && band->MaxXHeight > 0f)
        {
            // 1. How many device pixels per logical unit?
            //    M21/M22 are the cos/-sin terms of the 2-D rotation
            //    in the 2x2 block of rotation * scale  (scale-only: identity).
            float a  = gui.CurrentTransform.Transform.M21;
            float c  = gui.CurrentTransform.Transform.M22;
            float scalePxPerUnit = PgMath.Sqrt(a * a + c * c);

            // 2. xHeight in device pixels.
            float xHeightPx = band->MaxXHeight * scalePxPerUnit;

            // 3. What integer pixel height should xHeight snap to?
            float snappedXHeightPx = PgMath.Round(xHeightPx);

            if (snappedXHeightPx > 0f)
            {
                // 4. Logical-unit scale that would make xHeight exactly
                //    snappedXHeightPx device pixels tall.
                float idealScale = snappedXHeightPx / xHeightPx;

                // 5. Blend: 0 = current size, 1 = fully snapped.
                xHScale = 1f + (idealScale - 1f) * snapFontHintingXHeightConfig;
            }
        }

        // Baseline Y in text-local space.  Cached here so the
        // inner loop doesn't recompute it per glyph.
        float baselineTextSpace = band->CrossAxisPosition
                                + band->GetHalfLeading()
                                + band->MaxAscent;

        GlyphRect* writePtr = _debugText_.Ptr;

        // ------------------------------------------------------------------
        //  Inner loop: one GlyphRect per glyph, offset applied in place.
        // ------------------------------------------------------------------
        for (var r = 0; r < band->RunCount; r++)
        {
            LayoutedRun* run        = runs.GetPtr(band->FirstRunIndex + r);
            ushort       runPropIdx = (ushort) (runPropBase + run->InputRunIndex);
            LayoutedGlyph* src      = glyphs.GetPtr(run->FirstGlyphIndex);
            LayoutedGlyph* srcEnd   = src + run->GlyphCount;

            var textFlow = run->Direction;

            if (textFlow is InlineAxis.PlusY or InlineAxis.MinusY)
            {
                // ── Vertical run ──────────────────────────────────────────
                // No xHeight scaling: it would fight the per-glyph
                // advance along Y in a direction-dependent way.
                for (LayoutedGlyph* srcPtr = src; srcPtr < srcEnd; srcPtr++)
                {
                    writePtr->FontGlyphIndex = (ushort) srcPtr->FontGlyphIndex;
                    writePtr->RunPropIndex  = runPropIdx;
                    writePtr->Transform = Matrix4x4.Identity with
                    {
                        M11 = 0f,
                        M12 = srcPtr->Rect.Height,
                        M21 = srcPtr->Rect.Width,
                        M22 = 0f,
                        M41 = srcPtr->Rect.X + offset.X,   // real position
                        M42 = srcPtr->Rect.Y + offset.Y,   // real position
                    };
                    writePtr++;
                }
            }
            else
            {
                // ── Horizontal run ────────────────────────────────────────
                // Y (cross-axis) position and height are scaled about
                // the baseline by the xHeight scale.
                for (LayoutedGlyph* srcPtr = src; srcPtr < srcEnd; srcPtr++)
                {
                    writePtr->FontGlyphIndex = (ushort) srcPtr->FontGlyphIndex;
                    writePtr->RunPropIndex  = runPropIdx;

                    // X in raw text-local space (no per-glyph snap — that
                    // would make advance widths non-monotonic and could
                    // overlap neighbours).
                    float newX = srcPtr->Rect.X + offset.X;

                    float scaledY = (baselineTextSpace
                                     + (srcPtr->Rect.Y - baselineTextSpace)
                                     * xHScale)
                                     + offset.Y;

                    writePtr->Transform = GlyphRect.AxisAlignedRect(
                        newX,
                        scaledY,
                        srcPtr->Rect.Width,
                        srcPtr->Rect.Height * xHScale);

                    writePtr++;
                }
            }
        } // end runs
    }
#pragma warning restore IDE0060
}
