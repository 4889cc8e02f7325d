/*
 * Draws a debugger pane for one GUI's profiler history: a strip of retained frames, a table of the
 * chosen frame's passes, and a details column for the chosen pass. Draw picks the frame to show
 * (the newest while following, the remembered sequence when paused), normalizes the stored
 * selection, and then lays out the history strip, the pass table, a splitter and the details. The
 * selection state is the target GUI id, frame sequence, pass index and split ratio. That state
 * lives in the struct and is changed both through ref parameters and through raw pointers given to
 * bar clicks and table callbacks, which is why those draws run inside fixed blocks. Per-pass
 * figures are recomputed on each use by linear scans over the frame's sample and request-pass
 * arrays.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using RalnoNia.Internal;

namespace RalnoNia.PlatformLayer.Optional.Debugger
{
    /// <summary>
    /// Debugger pane that explains how a frame became multiple passes.
    /// </summary>
    public unsafe partial struct PassDebugger : IDisposable
    {
        /// <summary>
        /// Builds the four tables and their columns, starts with pass index 0 and the default split
        /// ratio, and leaves every other field at its default. A SelectedFrameSequence of 0
        /// therefore means no frame is remembered yet. The pass table's column order here must
        /// match the column indexes handled in DrawPassCell (0 pass, 1 duration, 2 requests, 3
        /// dirty, 4 outcome).
        /// </summary>
        public static PassDebugger Create(ref DebuggerCreateContext context)
        {
            PassDebugger result = default!;
            result.SelectedPassIndex = 0;
            result.SplitRatio = DefaultSplitRatio;
            result.PassTable = context.CreateTable();
            result.PassTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = "pass" }, Title = "Pass", Width = 70, MinWidth = 54 });
            result.PassTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = "duration" }, Title = "Duration", Width = 88, MinWidth = 68 });
            result.PassTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = "requests" }, Title = "Requests", Width = 78, MinWidth = 62 });
            result.PassTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = "dirty" }, Title = "Layout Dirty", Width = 96, MinWidth = 78 });
            result.PassTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = "outcome" }, Title = "Outcome", Width = 150, MinWidth = 110 });

            // The request table and the cause-request table get identical columns from the shared
            // helper, so a column change there affects both.
            result.RequestTable = context.CreateTable();
            AddRequestColumns(ref result.RequestTable);
            result.CauseRequestTable = context.CreateTable();
            AddRequestColumns(ref result.CauseRequestTable);

            result.SampleTable = context.CreateTable();
            result.SampleTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = "sample" }, Title = "Sample", Width = 220, MinWidth = 120 });
            result.SampleTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = "duration" }, Title = "Duration", Width = 82, MinWidth = 62 });
            result.SampleTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = "percent" }, Title = "%", Width = 58, MinWidth = 44 });
            result.SampleTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = "calls" }, Title = "Calls", Width = 70, MinWidth = 54 });
            return result;
        }

        /// <summary>
        /// Disposes each table only when its column buffer pointer is set, which skips tables on a
        /// default or partly built struct. Tables are released in the reverse order of creation.
        /// </summary>
        public void Dispose()
        {
            if (SampleTable.Columns.Ptr != null)
            {
                SampleTable.Dispose();
            }
            if (CauseRequestTable.Columns.Ptr != null)
            {
                CauseRequestTable.Dispose();
            }
            if (RequestTable.Columns.Ptr != null)
            {
                RequestTable.Dispose();
            }
            if (PassTable.Columns.Ptr != null)
            {
                PassTable.Dispose();
            }
            // Resetting the whole struct clears every pointer, so a second Dispose finds nothing
            // to release.
            this = default;
        }

        private static void AddRequestColumns(ref Table table)
        {
            table.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = "reentry" }, Title = "Re-entry", Width = 76, MinWidth = 58 });
            table.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = "layout" }, Title = "Layout", Width = 82, MinWidth = 62 });
            table.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = "sample" }, Title = "Sample", Width = 180, MinWidth = 100 });
            table.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = "reason" }, Title = "Reason", Width = 280, MinWidth = 140 });
        }

        /// <summary>
        /// Runs once per drawn frame. When no history exists it still updates the target GUI, so
        /// switching GUIs clears the old frame and pass selection before the empty message is
        /// shown.
        /// </summary>
        public static void Draw(
            ref PassDebugger debugger,
            Gui gui,
            GuiId selectedGuiId,
            View<PgSampler> samplers,
            bool selectedGuiPaused,
            ref DebuggerControls guiControls)
        {
            if (!TryGetSelectedHistory(selectedGuiId, samplers, out var history))
            {
                NormalizeSelectedTarget(ref debugger, selectedGuiId);
                DrawEmptyState(gui, "No profiler history is available for the selected GUI yet.");
                return;
            }

            NormalizeSelectedTarget(ref debugger, selectedGuiId);
            // With updateSelection true, ResolveFrame already writes the resolved sequence back.
            // NormalizeSelection then usually sees matching sequences and only clamps the pass
            // index, so the selected pass survives while following new frames.
            var selected = ResolveFrame(ref debugger, history, selectedGuiPaused, updateSelection: true);
            NormalizeSelection(
                ref debugger,
                selected != null,
                selected != null ? selected->Sequence : 0,
                selected != null ? selected->PassCount : 0);
            if (selected == null)
            {
                DrawEmptyState(gui, "No profiled frames have been captured for the selected GUI yet.");
                return;
            }

            var frameView = PgSamplerViewData.GetFrameView(history, selected);
            using (LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand()).FlowY().Enter())
            {
                // A click or arrow-key change in the history asks the host to pause the selected
                // GUI. If it were not paused, the next ResolveFrame would replace the choice with
                // the newest frame.
                if (DrawFrameHistory(gui, ref debugger, history, selected, selectedGuiPaused))
                {
                    guiControls.PauseRequest = DebuggerPauseRequest.PauseSelected;
                }

                using (LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand()).FlowX().Enter())
                {
                    var rect = gui.CurrentNode.Rect;
                    // The requested width is the ratio times the pane width; with width 1000 and
                    // ratio 0.4 that is 400. It is clamped between the table minimum and the space
                    // left after the details minimum and an 8 pixel gap. The inner Max keeps the
                    // upper bound from falling below the lower bound on a narrow pane, so the
                    // clamp range stays valid.
                    float tableWidth = PgMath.Clamp(
                        rect.Width * debugger.SplitRatio,
                        PassTableMinWidth,
                        PgMath.Max(PassTableMinWidth, rect.Width - DetailsMinWidth - 8f));

                    using (LayoutNodeExtensions.Node(gui, Size.Pixels(tableWidth), Size.Expand()).Enter())
                    {
                        DrawPassTable(gui, ref debugger, frameView);
                    }

                    var splitterNode = DebuggerVerticalSplitter.Node(gui);
                    // Checking for a positive width first skips the splitter call entirely and
                    // keeps the division below from running with a zero width.
                    if (rect.Width > 0 && DebuggerVerticalSplitter.Draw(
                        gui,
                        splitterNode,
                        "PassDebuggerSplitter",
                        rect,
                        tableWidth,
                        PassTableMinWidth,
                        DetailsMinWidth,
                        out float nextTableWidth))
                    {
                        // Storing a ratio rather than pixels lets the split follow the pane when
                        // it is resized.
                        debugger.SplitRatio = nextTableWidth / rect.Width;
                    }

                    using (LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand()).MinWidth(DetailsMinWidth).Enter())
                    using (DebuggerScrollView.EnterVertical(gui, gui.GetDebuggerColors().surface))
                    {
                        DrawSelectedPassDetails(gui, ref debugger, frameView);
                    }
                }
            }
        }

        /// <summary>
        /// Succeeds only when the debugger state has a history for this GUI and that history's
        /// storage is allocated.
        /// </summary>
        private static bool TryGetSelectedHistory(GuiId selectedGuiId, View<PgSampler> samplers, out PgSamplerHistory history)
        {
            if (!PgDebuggerState.TryGetGuiSamplerHistory(samplers, selectedGuiId, out history))
            {
                return false;
            }

            return history.IsAllocated();
        }

        /// <summary>
        /// Picks the frame to show. While not paused it is the newest frame. While paused it is the
        /// frame whose sequence matches the remembered one, found by a scan from oldest to newest.
        /// If that frame has left the history, the newest frame is used instead and, when
        /// updateSelection is set, its sequence is stored. Example: paused on sequence 42 after 42
        /// was evicted, the newest frame is returned and becomes the selection. It returns null for
        /// an unallocated or empty history.
        /// </summary>
        private static PgSamplerFrameRecord* ResolveFrame(
            ref PassDebugger debugger,
            PgSamplerHistory history,
            bool selectedGuiPaused,
            bool updateSelection)
        {
            if (!history.IsAllocated() || history.GetFrameCount() <= 0)
            {
                return null;
            }

            var newest = history.GetNewestFrameOrNull();
            if (!selectedGuiPaused && newest != null)
            {
                if (updateSelection)
                {
                    debugger.SelectedFrameSequence = newest->Sequence;
                }
                return newest;
            }

            // Sequence 0 is treated as "nothing remembered", so the search is skipped.
            if (debugger.SelectedFrameSequence != 0)
            {
                int count = history.GetFrameCount();
                for (int i = 0; i < count; i++)
                {
                    var candidate = history.GetFrameFromOldest(i);
                    if (candidate->Sequence == debugger.SelectedFrameSequence)
                    {
                        return candidate;
                    }
                }
            }

            var fallback = newest;
            if (fallback != null && updateSelection)
            {
                debugger.SelectedFrameSequence = fallback->Sequence;
            }
            return fallback;
        }

        /// <summary>
        /// A frame stands out in the history strip when it ran more than one pass or recorded any
        /// request for another pass.
        /// </summary>
        private static bool IsInterestingFrame(PgSamplerFrameRecord* frame)
        {
            return frame != null && (frame->PassCount > 1 || frame->RequestPassCount > 0);
        }

        /// <summary>
        /// Draws the frame strip and returns true when the selection changed this frame, either
        /// through arrow keys or a bar click. Bars are highlighted from the frame resolved at the
        /// top of Draw, so a change made here shows up as the highlight on the next draw.
        /// </summary>
        private static bool DrawFrameHistory(
            Gui gui,
            ref PassDebugger debugger,
            PgSamplerHistory history,
            PgSamplerFrameRecord* selected,
            bool selectedGuiPaused)
        {
            bool clickedPausedSelection = false;
            var panel = gui.Node(Size.Expand(), FrameHistoryHeight).FlowY().Padding(10f, 6f).Gap(6f);
            Interactable panelInteractable = InteractableElementUtils.GetInteractable(gui, panel)
                .MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
            // Keyboard handling reports no result of its own, so a change is detected by comparing
            // the sequence before and after.
            ulong previousFrameSequence = debugger.SelectedFrameSequence;
            HandleFrameHistoryKeyboardNavigation(panelInteractable, ref debugger, history);
            if (debugger.SelectedFrameSequence != previousFrameSequence)
            {
                clickedPausedSelection = true;
            }

            using (panel.Enter())
            {
                Drawing.DrawRect(gui, gui.CurrentNode.Rect, gui.GetDebuggerColors().surface);
                using (LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Fit).FlowX().Gap(8).ContentAlignY(0.5f).Enter())
                {
                    gui.SetTextSize(10);
                    gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                    gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
                    gui.DrawText($"Frame history ({history.GetFrameCount()} retained)");
                    if (!selectedGuiPaused)
                    {
                        gui.SetTextColor(gui.GetDebuggerColors().accent);
                        gui.DrawText("following latest");
                    }
                }

                // Pins the struct so each bar can write the clicked selection through a pointer;
                // that pointer is only valid inside this block.
                fixed (PassDebugger* debuggerPtr = &debugger)
                {
                    using (LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Pixels(52)).Enter())
                    {
                        var scrollView = DebuggerScrollView.EnterHorizontal(gui, gui.GetDebuggerColors().surface);
                        using (scrollView)
                        {
                            LayoutNodeExtensions.ContentAlignY(LayoutNodeExtensions.Gap(LayoutNodeExtensions.FlowX(gui.CurrentNode), 2), 0.5f);

                            int frameCount = history.GetFrameCount();
                            for (int i = 0; i < frameCount; i++)
                            {
                                var frame = history.GetFrameFromOldest(i);
                                bool isSelected = selected != null && frame->Sequence == selected->Sequence;
                                if (DrawFrameHistoryBar(gui, debuggerPtr, panelInteractable, frame, isSelected, out var frameBarNode))
                                {
                                    clickedPausedSelection = true;
                                }

                                // While paused, the strip scrolls just enough to keep the selected
                                // bar in view with 4 pixels of margin. While following, it sticks
                                // to the end so new frames stay visible.
                                if (isSelected && selectedGuiPaused)
                                {
                                    scrollView.ScrollView.ScrollLeastAmountToMakeRectVisible(frameBarNode.Rect, 4f, 0f);
                                }
                            }

                            if (!selectedGuiPaused)
                            {
                                scrollView.ScrollView.ScrollToEndAndStick();
                            }
                        }
                    }
                }

                gui.DrawRect(panel.Rect.AlignBottom(1), gui.GetDebuggerColors().borderStrong);
            }

            return clickedPausedSelection;
        }

        /// <summary>
        /// Draws one square bar labelled with the frame's pass count, shown as at least 1.
        /// Stand-out frames use the warning fill and keep it on hover, while other frames get a
        /// hover fill. The selected bar gets a thicker accent outline.
        /// </summary>
        private static bool DrawFrameHistoryBar(Gui gui, PassDebugger* debugger, Interactable historyInteractable, PgSamplerFrameRecord* frame, bool selected, out LayoutNode node)
        {
            node = gui.Node(RowHeight, RowHeight).ContentAlign(0.5f, 0.5f);
            var interactable = InteractableElementUtils.GetInteractable(gui, node);
            using (node.Enter())
            {
                int passCount = PgMath.Max(1, frame->PassCount);
                var rect = gui.CurrentNode.Rect;
                bool interesting = IsInterestingFrame(frame);
                PgColor fill = interesting ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().surfaceElevated;
                if (interactable.OnHover() && !interesting)
                {
                    fill = gui.GetDebuggerColors().surfaceHover;
                }

                gui.DrawSdRect(rect, 2)
                    .SolidColor(fill)
                    .Stroke(selected ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().borderStrong, selected ? 2f : 1f);

                // Clips the label to the bar so multi-digit counts cannot spill onto neighbouring
                // bars.
                gui.SetClipRect(rect, overrideClip: true);
                gui.SetTextSize(10);
                gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
                gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
                gui.DrawText(passCount.ToString());
            }

            // A click selects the frame, restarts at its first pass, and focuses the history panel
            // so arrow keys work right after clicking.
            if (interactable.OnClick(MouseButtons.Left))
            {
                debugger->SelectedFrameSequence = frame->Sequence;
                debugger->SelectedPassIndex = 0;
                historyInteractable.RequestFocus(FocusReason.Interact);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Acts only while the history panel has focus, and each handled key is consumed. Left and
        /// Right step one frame and repeat while held. PageUp and Home jump to the oldest frame,
        /// PageDown and End to the newest, and only the Page keys repeat.
        /// </summary>
        private static void HandleFrameHistoryKeyboardNavigation(
            Interactable interactable,
            ref PassDebugger debugger,
            PgSamplerHistory history)
        {
            if (!interactable.HasFocus())
            {
                return;
            }

            if (interactable.OnKeyDownWithRepeat(Key.ArrowLeft, KeyPropagationSettings.EatAll))
            {
                SelectAdjacentFrame(ref debugger, history, -1);
            }

            if (interactable.OnKeyDownWithRepeat(Key.ArrowRight, KeyPropagationSettings.EatAll))
            {
                SelectAdjacentFrame(ref debugger, history, 1);
            }

            if (interactable.OnKeyDownWithRepeat(Key.PageUp, KeyPropagationSettings.EatAll)
                || interactable.OnKeyDown(Key.Home, KeyPropagationSettings.EatAll))
            {
                SelectFrameByChronologicalIndex(ref debugger, history, 0);
            }

            if (interactable.OnKeyDownWithRepeat(Key.PageDown, KeyPropagationSettings.EatAll)
                || interactable.OnKeyDown(Key.End, KeyPropagationSettings.EatAll))
            {
                SelectFrameByChronologicalIndex(ref debugger, history, history.GetFrameCount() - 1);
            }
        }

        /// <summary>
        /// Steps -1 toward older frames or +1 toward newer ones from the current chronological
        /// position. If the remembered sequence is not in the history, the step starts from the
        /// newest frame, so Left lands on the second newest.
        /// </summary>
        private static void SelectAdjacentFrame(ref PassDebugger debugger, PgSamplerHistory history, int direction)
        {
            int chronological = GetSelectedChronologicalFrameIndex(debugger, history);
            SelectFrameByChronologicalIndex(ref debugger, history, chronological + direction);
        }

        /// <summary>
        /// Does nothing on an empty or unallocated history, which also covers End giving an index
        /// of -1. Otherwise the index is clamped into range, so Left on the oldest frame reselects
        /// it. Any selection made here resets the pass index to 0.
        /// </summary>
        private static void SelectFrameByChronologicalIndex(ref PassDebugger debugger, PgSamplerHistory history, int index)
        {
            if (!history.IsAllocated() || history.GetFrameCount() <= 0)
            {
                return;
            }

            index = PgMath.Clamp(index, 0, history.GetFrameCount() - 1);
            var frame = history.GetFrameFromOldest(index);
            debugger.SelectedFrameSequence = frame->Sequence;
            debugger.SelectedPassIndex = 0;
        }

        /// <summary>
        /// Returns the position, counted from the oldest frame, of the remembered sequence. When it
        /// is not found the newest position is returned, or 0 for an empty history.
        /// </summary>
        private static int GetSelectedChronologicalFrameIndex(in PassDebugger debugger, PgSamplerHistory history)
        {
            int count = history.GetFrameCount();
            for (int i = 0; i < count; i++)
            {
                if (history.GetFrameFromOldest(i)->Sequence == debugger.SelectedFrameSequence)
                {
                    return i;
                }
            }
            return PgMath.Max(0, count - 1);
        }

        /// <summary>
        /// The table calls static function pointers, so they reach the debugger and the frame
        /// through a context struct on this method's stack. Its address, passed as UserData, is
        /// valid only for the duration of PassTable.Draw. There is one row per recorded pass.
        /// </summary>
        private static void DrawPassTable(Gui gui, ref PassDebugger debugger, PgSamplerFrameView frameView)
        {
            if (frameView.Frame == null || frameView.Frame->PassCount == 0)
            {
                DrawEmptyState(gui, "No pass records are available for the selected frame.");
                return;
            }

            fixed (PassDebugger* debuggerPtr = &debugger)
            {
                var tableContext = new PassTableContext
                {
                    Debugger = debuggerPtr,
                    FrameView = frameView,
                };
                debugger.PassTable.Draw(gui, new Table.DrawArgs
                {
                    UserData = (nint)(&tableContext),
                    RowCount = frameView.Frame->PassCount,
                    RowHeight = RowHeight,
                    AlternatingRows = true,
                    IsRowSelected = &IsPassRowSelected,
                    OnRowPressed = &OnPassRowPressed,
                    DrawCell = &DrawPassCell,
                });
            }
        }

        /// <summary>
        /// Shows the pass chosen in the table, numbered from 1 for display. The stats come from
        /// TryBuildPassStats, which also rejects an index that the current frame no longer has.
        /// </summary>
        private static void DrawSelectedPassDetails(Gui gui, ref PassDebugger debugger, PgSamplerFrameView frameView)
        {
            if (!TryBuildPassStats(frameView, debugger.SelectedPassIndex, out var pass))
            {
                DrawEmptyState(gui, "Select a pass to inspect.");
                return;
            }

            DrawSectionHeader(gui, $"Pass {pass.PassIndex + 1}");
            DrawKeyValue(gui, "Duration", pass.HasDuration ? GuiDebuggerFormatting.DurationTicks(pass.DurationTicks) : "missing");
            DrawKeyValue(gui, "Outcome", DescribeOutcome(frameView.Frame, pass));
            DrawKeyValue(gui, "Requests", GuiDebuggerFormatting.Count(pass.RequestPassCount));
            DrawKeyValue(gui, "Layout dirty requests", GuiDebuggerFormatting.Count(pass.LayoutDirtyRequestCount));
            if (pass.SpanFlags != PgSamplerSampleFlags.None)
            {
                DrawKeyValue(gui, "Span flags", pass.SpanFlags.ToString());
            }

            DrawPassCause(gui, frameView, pass.PassIndex);
            DrawPassWork(gui, frameView, pass.PassIndex);
            DrawRequestsForPass(gui, frameView, pass.PassIndex);
        }

        /// <summary>
        /// A later pass is blamed on the request-pass records emitted during the pass before it.
        /// Example: for index 2 ("Pass 3") the rows come from records with pass index 1 ("pass 2").
        /// The first pass never has such a cause.
        /// </summary>
        private static void DrawPassCause(Gui gui, PgSamplerFrameView frameView, int passIndex)
        {
            DrawSectionHeader(gui, "Why this pass exists");
            if (passIndex == 0)
            {
                DrawMutedLine(gui, "Pass 1 is the normal initial frame pass.");
                return;
            }

            int causingPassIndex = passIndex - 1;
            int requestCount = CountRequestPassRecords(frameView, causingPassIndex);
            if (requestCount == 0)
            {
                DrawMutedLine(gui, $"No request-pass event was captured in pass {causingPassIndex + 1}, so the exact cause for this pass is not known.");
                return;
            }

            DrawRequestRows(gui, frameView, causingPassIndex, requestCount);
        }

        /// <summary>
        /// Lists the pass's work spans from longest to shortest, at most 8, which matches the
        /// ranking buffer size in GetRankedWorkSpan. Each rank is found by its own scan, so the
        /// cost grows with the rank count times the sample count.
        /// </summary>
        private static void DrawPassWork(Gui gui, PgSamplerFrameView frameView, int passIndex)
        {
            DrawSectionHeader(gui, "Largest captured spans in this pass");
            int workCount = CountWorkSpans(frameView, passIndex);
            if (workCount == 0)
            {
                DrawMutedLine(gui, "No nested span work was captured for this pass.");
                return;
            }

            // Example: 11 work spans show the top 8 and then the line "3 smaller spans hidden".
            int shown = PgMath.Min(workCount, 8);
            for (int rank = 0; rank < shown; rank++)
            {
                var span = GetRankedWorkSpan(frameView, passIndex, rank);
                if (span != null)
                {
                    // Percentages are taken against the whole frame's duration, not the pass's
                    // duration.
                    DrawWorkSpanRow(gui, span, frameView.Frame != null ? frameView.Frame->DurationTicks : 0);
                }
            }

            if (workCount > shown)
            {
                DrawMutedLine(gui, $"{workCount - shown} smaller span{PluralS(workCount - shown)} hidden.");
            }
        }

        private static void DrawRequestsForPass(Gui gui, PgSamplerFrameView frameView, int passIndex)
        {
            DrawSectionHeader(gui, "Requests made by this pass");
            int requestCount = CountRequestPassRecords(frameView, passIndex);
            if (requestCount == 0)
            {
                DrawMutedLine(gui, "This pass did not emit a request-pass event.");
                return;
            }

            DrawRequestRows(gui, frameView, passIndex, requestCount);
        }

        /// <summary>
        /// Draws a header row and then one row per request-pass record of the given pass, in array
        /// order. Rows are numbered from 1 within the pass and shaded alternately by that position.
        /// Each row is found again by GetRequestPassRecord's scan.
        /// </summary>
        private static void DrawRequestRows(Gui gui, PgSamplerFrameView frameView, int passIndex, int requestCount)
        {
            using (LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Pixels(RowHeight)).FlowX().Gap(8).PaddingX(10).ContentAlignY(0.5f).Enter())
            {
                gui.DrawRect(gui.CurrentNode.Rect, gui.GetDebuggerColors().surfaceElevated);
                gui.SetTextSize(10);
                gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                DrawCell(gui, "Request", 82);
                DrawCell(gui, "Layout", 82);
                DrawCell(gui, "At", 82);
                DrawCell(gui, "Captured data", Size.Expand());
            }

            for (int i = 0; i < requestCount; i++)
            {
                var request = GetRequestPassRecord(frameView, passIndex, i);
                if (request == null)
                {
                    continue;
                }

                using (LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Pixels(RowHeight)).FlowX().Gap(8).PaddingX(10).ContentAlignY(0.5f).Enter())
                {
                    gui.DrawRect(gui.CurrentNode.Rect, (i & 1) == 0 ? gui.GetDebuggerColors().rowEven : gui.GetDebuggerColors().rowOdd);
                    gui.SetTextSize(10);
                    gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
                    DrawCell(gui, "#" + GuiDebuggerFormatting.Count(i + 1), 82);
                    DrawCell(gui, request->MarkLayoutDirty ? "dirty" : "clean", 82);
                    DrawCell(gui, FormatRequestOffset(frameView, request), 82);
                    // The cast turns the record's stored reason text into a string for drawing.
                    DrawCell(gui, (string)request->Reason, Size.Expand());
                }
            }
        }

        /// <summary>
        /// Uses the warning colour for any span that carries flags or has no duration.
        /// </summary>
        private static void DrawWorkSpanRow(Gui gui, PgSamplerSampleRecord* span, long frameTicks)
        {
            using (LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Pixels(RowHeight)).FlowX().Gap(8).PaddingX(10).ContentAlignY(0.5f).Enter())
            {
                gui.DrawRect(gui.CurrentNode.Rect, gui.GetDebuggerColors().rowEven);
                PgColor color = span->Flags == PgSamplerSampleFlags.None && span->HasDuration
                    ? gui.GetDebuggerColors().textSecondary
                    : gui.GetDebuggerColors().warning;
                gui.SetTextSize(10);
                gui.SetTextColor(color);
                DrawCell(gui, FormatSpanLabel(span), Size.Expand());
                DrawCell(gui, span->HasDuration ? GuiDebuggerFormatting.DurationTicks(span->DurationTicks) : "missing", 90);
                string percent = "";
                // The percent stays empty without a duration or with a zero frame length, which
                // avoids dividing by zero. Example: 250 ticks in a 1000 tick frame gives "25%",
                // and 1 in 3 gives "33.3%" with an invariant-culture decimal point.
                if (span->HasDuration && frameTicks > 0)
                {
                    percent = ((double)span->DurationTicks / frameTicks * 100.0).ToString("0.#", CultureInfo.InvariantCulture) + "%";
                }
                DrawCell(gui, percent, 58);
            }
        }

        /// <summary>
        /// Returns false for a missing frame or a pass index outside 0 to PassCount-1; for example,
        /// index 3 is rejected when PassCount is 3. For an accepted index it sums the durations of
        /// every sample named "Pass" with that index and ORs their flags. HasPassSpan is set even
        /// when no such sample has a duration. It also counts the request records made in the pass
        /// and how many of them mark layout dirty.
        /// </summary>
        private static bool TryBuildPassStats(PgSamplerFrameView frameView, int passIndex, out PassStats stats)
        {
            stats = default;
            if (frameView.Frame == null || passIndex < 0 || passIndex >= frameView.Frame->PassCount)
            {
                return false;
            }

            stats.PassIndex = passIndex;
            for (long i = 0; i < frameView.Samples.Count; i++)
            {
                ref readonly PgSamplerSampleRecord sample = ref frameView.Samples[i];
                if (sample.PassIndex != passIndex || !SampleNameEquals(sample.Name, "Pass"))
                {
                    continue;
                }

                stats.HasPassSpan = true;
                stats.SpanFlags |= sample.Flags;
                if (sample.HasDuration)
                {
                    stats.HasDuration = true;
                    stats.DurationTicks += sample.DurationTicks;
                }
            }

            for (long i = 0; i < frameView.RequestPasses.Count; i++)
            {
                ref readonly PgSamplerRequestPassRecord request = ref frameView.RequestPasses[i];
                if (request.PassIndex != passIndex)
                {
                    continue;
                }

                stats.RequestPassCount++;
                if (request.MarkLayoutDirty)
                {
                    stats.LayoutDirtyRequestCount++;
                }
            }

            return true;
        }

        /// <summary>
        /// Counts request-pass records belonging to one pass; a negative index gives 0, which
        /// covers the cause lookup for the first pass.
        /// </summary>
        private static int CountRequestPassRecords(PgSamplerFrameView frameView, int passIndex)
        {
            if (passIndex < 0)
            {
                return 0;
            }

            int count = 0;
            for (long i = 0; i < frameView.RequestPasses.Count; i++)
            {
                if (frameView.RequestPasses[i].PassIndex == passIndex)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns a pointer to the rowIndex-th record of the given pass in array order, or null
        /// when the pass has fewer records. Example: with record pass indexes [0,1,0,1], pass 1 and
        /// row 1 give the fourth element.
        /// </summary>
        private static PgSamplerRequestPassRecord* GetRequestPassRecord(PgSamplerFrameView frameView, int passIndex, int rowIndex)
        {
            if (passIndex < 0 || rowIndex < 0)
            {
                return null;
            }

            int row = 0;
            for (long i = 0; i < frameView.RequestPasses.Count; i++)
            {
                var request = frameView.RequestPasses.Ptr + i;
                if (request->PassIndex != passIndex)
                {
                    continue;
                }

                if (row == rowIndex)
                {
                    return request;
                }
                row++;
            }
            return null;
        }

        private static int CountWorkSpans(PgSamplerFrameView frameView, int passIndex)
        {
            if (passIndex < 0)
            {
                return 0;
            }

            int count = 0;
            for (long i = 0; i < frameView.Samples.Count; i++)
            {
                ref readonly PgSamplerSampleRecord sample = ref frameView.Samples[i];
                if (sample.PassIndex == passIndex && IsWorkSpan(in sample))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Ranks work spans by repeated maximum search. Each round skips the indexes chosen in
        /// earlier rounds and takes the longest remaining span; the strict comparison gives ties to
        /// the earlier index. Example: durations [5,9,9,2] rank as indexes 1, 2, 0. It returns null
        /// when fewer than rowIndex+1 spans exist. The returned pointer points into the frame
        /// view's sample buffer.
        /// </summary>
        private static PgSamplerSampleRecord* GetRankedWorkSpan(PgSamplerFrameView frameView, int passIndex, int rowIndex)
        {
            if (passIndex < 0 || rowIndex < 0)
            {
                return null;
            }

            Span<int> selected = stackalloc int[8];
            selected.Fill(-1);
            for (int rank = 0; rank <= rowIndex && rank < selected.Length; rank++)
            {
                int best = -1;
                long bestDuration = -1;
                for (int i = 0; i < frameView.Samples.Count; i++)
                {
                    if (WasDrawn(selected, rank, i))
                    {
                        continue;
                    }

                    ref readonly PgSamplerSampleRecord sample = ref frameView.Samples[i];
                    if (sample.PassIndex != passIndex || !IsWorkSpan(in sample))
                    {
                        continue;
                    }

                    long duration = sample.HasDuration ? sample.DurationTicks : 0;
                    if (duration > bestDuration)
                    {
                        best = i;
                        bestDuration = duration;
                    }
                }

                if (best < 0)
                {
                    return null;
                }
                selected[rank] = best;
            }

            return frameView.Samples.Ptr + selected[rowIndex];
        }

        /// <summary>
        /// Work means any timed sample other than the pass's own "Pass" span, so the pass total is
        /// not listed as its own largest child.
        /// </summary>
        private static bool IsWorkSpan(in PgSamplerSampleRecord span)
        {
            return span.HasDuration && !SampleNameEquals(span.Name, "Pass");
        }

        /// <summary>
        /// Linear membership test over the first count entries, with count clamped to the buffer
        /// length.
        /// </summary>
        private static bool WasDrawn(Span<int> indexes, int count, int value)
        {
            count = PgMath.Clamp(count, 0, indexes.Length);
            for (int i = 0; i < count; i++)
            {
                if (indexes[i] == value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The checks run in this order, so a pass that made a request reads "requested another
        /// pass" even when it is the last one. Example with PassCount 3 and no requests: index 2
        /// gives "served frame", and index 1 gives "next pass exists, request not captured".
        /// </summary>
        private static string DescribeOutcome(PgSamplerFrameRecord* frame, in PassStats pass)
        {
            if (pass.RequestPassCount > 0)
            {
                return "requested another pass";
            }

            if (frame == null)
            {
                return "unknown";
            }

            if (pass.PassIndex == frame->PassCount - 1)
            {
                return "served frame";
            }

            return "next pass exists, request not captured";
        }

        /// <summary>
        /// Shows when the request happened relative to the start of the frame's timeline. Earlier
        /// timestamps are clamped to zero, and "--" is shown when there is no record or no timeline
        /// range.
        /// </summary>
        private static string FormatRequestOffset(PgSamplerFrameView frameView, PgSamplerRequestPassRecord* request)
        {
            if (request == null || !frameView.HasTimelineRange)
            {
                return "--";
            }

            long offset = request->Timestamp - frameView.TimelineBeginTimestamp;
            if (offset < 0)
            {
                offset = 0;
            }
            return GuiDebuggerFormatting.DurationTicks(offset);
        }

        private static string FormatSpanLabel(PgSamplerSampleRecord* span)
        {
            if (span == null)
            {
                return "";
            }

            return (string)span->Name;
        }

        /// <summary>
        /// Matches only UTF-16 names whose byte length is exactly two bytes per expected character,
        /// for example 8 bytes for "Pass". Names in any other encoding never match, even with the
        /// same text.
        /// </summary>
        private static bool SampleNameEquals(StringView name, string expected)
        {
            if (name.Encoding != TextEncoding.Utf16 || name.Bytes.Count != expected.Length * sizeof(char))
            {
                return false;
            }

            char* chars = (char*)name.Bytes.Ptr;
            for (int i = 0; i < expected.Length; i++)
            {
                if (chars[i] != expected[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Table callback: a row is selected when its index equals the stored pass index. A null
        /// context or null debugger reads as not selected.
        /// </summary>
        private static bool IsPassRowSelected(nint userData, int rowIndex)
        {
            var tableContext = (PassTableContext*)userData;
            return tableContext != null && tableContext->Debugger != null && tableContext->Debugger->SelectedPassIndex == rowIndex;
        }

        /// <summary>
        /// Table callback: accepts a pressed row only if TryBuildPassStats accepts its index for
        /// the current frame, so the stored pass index always refers to an existing pass.
        /// </summary>
        private static void OnPassRowPressed(nint userData, int rowIndex)
        {
            var tableContext = (PassTableContext*)userData;
            if (tableContext == null || tableContext->Debugger == null)
            {
                return;
            }

            if (TryBuildPassStats(tableContext->FrameView, rowIndex, out _))
            {
                tableContext->Debugger->SelectedPassIndex = rowIndex;
            }
        }

        /// <summary>
        /// Table callback for one cell. Pass stats are rebuilt for every cell, so each row rescans
        /// the frame's arrays five times. Column indexes follow the order set in Create, and any
        /// other index draws nothing.
        /// </summary>
        private static void DrawPassCell(
            Gui gui,
            nint userData,
            int rowIndex,
            int columnIndex,
            bool rowHovered,
            bool rowSelected,
            Interactable rowInteractable)
        {
            var tableContext = (PassTableContext*)userData;
            if (tableContext == null || !TryBuildPassStats(tableContext->FrameView, rowIndex, out var pass))
            {
                return;
            }

            switch (columnIndex)
            {
                case 0:
                    DrawCellText(gui, rowInteractable, $"Pass {pass.PassIndex + 1}", muted: true);
                    break;
                case 1:
                    DrawCellText(gui, rowInteractable, pass.HasDuration ? GuiDebuggerFormatting.DurationTicks(pass.DurationTicks) : "missing", muted: !pass.HasDuration);
                    break;
                case 2:
                    DrawCellText(gui, rowInteractable, GuiDebuggerFormatting.Count(pass.RequestPassCount));
                    break;
                case 3:
                    DrawCellText(gui, rowInteractable, GuiDebuggerFormatting.Count(pass.LayoutDirtyRequestCount));
                    break;
                case 4:
                    DrawCellText(gui, rowInteractable, DescribeOutcome(tableContext->FrameView.Frame, pass));
                    break;
            }
        }

        /// <summary>
        /// Rules: with no frame, both the sequence and the pass index reset to 0. When the frame
        /// changed, the new sequence is stored and the pass index restarts at 0. For the same
        /// frame, the pass index is clamped to the pass count; for example, index 5 becomes 1 when
        /// there are 2 passes, and it becomes 0 when there are none.
        /// </summary>
        private static void NormalizeSelection(ref PassDebugger debugger, bool hasFrame, ulong frameSequence, int passRecordCount)
        {
            if (!hasFrame)
            {
                debugger.SelectedFrameSequence = 0;
                debugger.SelectedPassIndex = 0;
                return;
            }

            if (debugger.SelectedFrameSequence != frameSequence)
            {
                debugger.SelectedFrameSequence = frameSequence;
                debugger.SelectedPassIndex = 0;
                return;
            }

            if (passRecordCount > 0)
            {
                debugger.SelectedPassIndex = PgMath.Clamp(debugger.SelectedPassIndex, 0, passRecordCount - 1);
            }
            else
            {
                debugger.SelectedPassIndex = 0;
            }
        }

        /// <summary>
        /// Switching to another GUI clears the remembered frame and pass, because sequences from
        /// one GUI's history say nothing about another's.
        /// </summary>
        private static void NormalizeSelectedTarget(ref PassDebugger debugger, GuiId targetGuiId)
        {
            if (debugger.SelectedTargetGuiId.Value == targetGuiId.Value)
            {
                return;
            }

            debugger.SelectedTargetGuiId = targetGuiId;
            debugger.SelectedFrameSequence = 0;
            debugger.SelectedPassIndex = 0;
        }

        /// <summary>
        /// Thin wrappers that keep this pane's calls to the shared debugger UI helpers short.
        /// </summary>
        private static void DrawSectionHeader(Gui gui, string label)
        {
            DebuggerViewUi.DrawDetailSectionHeader(gui, label);
        }

        private static void DrawKeyValue(Gui gui, string key, string value)
        {
            DebuggerViewUi.DrawKeyValueRow(gui, key, value, false);
        }

        private static void DrawEmptyState(Gui gui, string text)
        {
            DebuggerViewUi.DrawEmptyState(gui, text);
        }

        private static void DrawMutedLine(Gui gui, string text)
        {
            DebuggerViewUi.DrawMutedLine(gui, text);
        }

        /// <summary>
        /// Each cell gets its own node and clip rect, so long text is cut at the cell edge instead
        /// of overlapping the next column.
        /// </summary>
        private static void DrawCell(Gui gui, string text, Size width)
        {
            using (LayoutNodeExtensions.Node(gui, width, Size.Fit).Enter())
            {
                gui.SetClipRect(gui.CurrentNode.Rect, overrideClip: true);
                gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
                gui.DrawText(text);
            }
        }

        /// <summary>
        /// Pixel-width overload for fixed columns.
        /// </summary>
        private static void DrawCell(Gui gui, string text, float width)
        {
            DrawCell(gui, text, Size.Pixels(width));
        }

        /// <summary>
        /// Applies the table's text style before drawing, with muted colour for labels and missing
        /// values. A null text is drawn as empty.
        /// </summary>
        private static void DrawCellText(Gui gui, Interactable rowInteractable, string text, bool muted = false)
        {
            gui.SetTextSize(10);
            gui.SetTextColor(muted ? gui.GetDebuggerColors().textMuted : gui.GetDebuggerColors().textSecondary);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.SetClipRect(gui.CurrentNode.Rect, overrideClip: true);
            DebuggerText.DrawSelectableCellText(gui, text ?? string.Empty, rowInteractable);
        }

        /// <summary>
        /// Returns no suffix only for exactly 1, so 0 and 2 both get "s".
        /// </summary>
        private static string PluralS(int count)
        {
            return count == 1 ? "" : "s";
        }
    }
}
