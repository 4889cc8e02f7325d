/*
 * Checks and reads per-state values from an inspected Gui's snapshot data for a debugger overlay,
 * and formats strings for one-line display. Each resolver first rejects an unallocated Gui and any
 * state index of 0 or at or past Snapshots.Count. It then confirms that the value's offset plus
 * its byte size fits within SnapshotDataBuffer.Position, and only after that reads through
 * GuiStateReference or State.Read. TryGetSnapshotValueRangeForDisplay maps any property to its
 * offset and size, and IsSnapshotValueReadableForDisplay adds the bounds check, so generic display
 * code can test a property before formatting it.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger
{
    public static class DebuggerViewShared
    {
        /// <summary>
        /// Calls the GuiTransform overload, picked by the out parameter's type, and extracts only
        /// its matrix; on failure the output stays Identity rather than an all-zero matrix.
        /// </summary>
        public static bool TryResolveStateTransformForOverlay (Gui inspected, int state, out Matrix4x4 transform)
        {
            transform = Matrix4x4.Identity;
            if (!TryResolveStateTransformForOverlay (inspected, state, out GuiTransform resolved))
            {
                return false;
            }

            transform = resolved.Transform;
            return true;
        }

        public static bool TryResolveStateTransformForOverlay (Gui inspected, int state, out GuiTransform transform)
        {
            transform = default;
            // State 0 is rejected along with out-of-range indices, so Snapshots [state] below
            // cannot throw.
            if (!inspected.IsAllocated || state <= 0 || state >= inspected.State.Snapshots.Count)
            {
                return false;
            }

            GuiStateSnapShot snapshot = inspected.State.Snapshots [state];
            // Position is treated as the number of bytes written, so a transform whose bytes would
            // extend past it is never read.
            if (!IsSnapshotRangeReadable (snapshot.Transform, Unsafe.SizeOf<GuiTransform> (), inspected.State.SnapshotDataBuffer.Position))
            {
                return false;
            }

            // The reference is built only after the range check, so GetTransform reads bytes
            // already known to lie inside the written data.
            GuiStateReference stateRef = new GuiStateReference (state: state);
            transform = stateRef.GetTransform (inspected);
            return true;
        }

        public static bool TryResolveStateClipForOverlay (Gui inspected, int state, out PgRect clipRect)
        {
            clipRect = default;
            if (!inspected.IsAllocated || state <= 0 || state >= inspected.State.Snapshots.Count)
            {
                return false;
            }

            GuiStateSnapShot snapshot = inspected.State.Snapshots [state];
            // Same guard as the transform path, sized for a whole GuiClipArea even though only its
            // ClipRect is returned.
            if (!IsSnapshotRangeReadable (snapshot.ClipArea, Unsafe.SizeOf<GuiClipArea> (), inspected.State.SnapshotDataBuffer.Position))
            {
                return false;
            }

            GuiStateReference stateRef = new GuiStateReference (state: state);
            GuiClipArea clipArea = stateRef.GetClipArea (inspected);
            clipRect = clipArea.ClipRect;
            return true;
        }

        public static bool TryResolveStateFocusNavigationScopeForOverlay (
            Gui inspected,
            int state,
            out FocusNavigationScope scope)
        {
            scope = default;
            if (!inspected.IsAllocated || state <= 0 || state >= inspected.State.Snapshots.Count)
            {
                return false;
            }

            GuiStateSnapShot snapshot = inspected.State.Snapshots [state];
            // The range is sized by FocusNavigationScope, and the value is read only when all of
            // it lies in written data.
            if (!IsSnapshotRangeReadable (snapshot.FocusNavigationScope, Unsafe.SizeOf<FocusNavigationScope> (), inspected.State.SnapshotDataBuffer.Position))
            {
                return false;
            }

            GuiStateReference stateRef = new GuiStateReference (state: state);
            scope = stateRef.GetFocusNavigationScope (inspected);
            return true;
        }

        public static unsafe bool TryResolveStateZIndexNodeForOverlay (
            Gui inspected,
            int state,
            out ZIndexNode* node)
        {
            node = null;
            if (!inspected.IsAllocated || state <= 0 || state >= inspected.State.Snapshots.Count)
            {
                return false;
            }

            GuiStateSnapShot snapshot = inspected.State.Snapshots [state];
            if (!IsSnapshotRangeReadable (snapshot.ZIndex, Unsafe.SizeOf<Ptr<ZIndexNode>> (), inspected.State.SnapshotDataBuffer.Position))
            {
                return false;
            }

            // The snapshot stores a Ptr<ZIndexNode>; its Pointer is unwrapped here, and a stored
            // null makes the method return false even though the range was readable.
            node = inspected.State.Read<Ptr<ZIndexNode>> (snapshot.ZIndex)->Pointer;
            return node != null;
        }

        public static bool TryResolveStateTransformAndClipForOverlay (
            Gui inspected,
            int state,
            out Matrix4x4 transform,
            out PgRect clipRect)
        {
            transform = Matrix4x4.Identity;
            clipRect = default;
            if (!inspected.IsAllocated || state <= 0 || state >= inspected.State.Snapshots.Count)
            {
                return false;
            }

            GuiStateSnapShot snapshot = inspected.State.Snapshots [state];
            // Position is read once and used for both range checks.
            long snapshotDataBytes = inspected.State.SnapshotDataBuffer.Position;
            // Both ranges are checked before either value is read, so on any failure both outputs
            // keep their defaults (Identity and default) and neither is set to a partial result.
            if (!IsSnapshotRangeReadable (snapshot.Transform, Unsafe.SizeOf<GuiTransform> (), snapshotDataBytes) ||
                !IsSnapshotRangeReadable (snapshot.ClipArea, Unsafe.SizeOf<GuiClipArea> (), snapshotDataBytes))
            {
                return false;
            }

            GuiStateReference stateRef = new GuiStateReference (state: state);
            transform = stateRef.GetTransform (inspected).Transform;
            clipRect = stateRef.GetClipArea (inspected).ClipRect;
            return true;
        }

        public static unsafe bool TryReadSnapshotPropertyValue (
            Gui inspected,
            GuiStateSnapShot* snapshot,
            GuiState.StateProp prop,
            out string value)
        {
            value = string.Empty;
            // A null snapshot pointer or an unallocated Gui yields false with value left as
            // string.Empty.
            if (!inspected.IsAllocated || snapshot == null)
            {
                return false;
            }

            if (!IsSnapshotValueReadableForDisplay (*snapshot, prop, inspected.State.SnapshotDataBuffer.Position))
            {
                return false;
            }

            // Formatting is left to GetValueStringForProperty, which is reached only when the
            // property's byte range passed IsSnapshotValueReadableForDisplay.
            value = snapshot->GetValueStringForProperty (inspected.State, prop);
            return true;
        }

        public static bool IsSnapshotValueReadableForDisplay (GuiStateSnapShot snapshot, GuiState.StateProp prop, long snapshotDataBytes)
        {
            // Properties not in the switch below give false here, so they are never formatted.
            if (!TryGetSnapshotValueRangeForDisplay (snapshot, prop, out uint offset, out int size))
            {
                return false;
            }

            // An offset of 0 counts as unreadable for every property except ZIndex. For example,
            // TextColor at offset 0 gives false, while ZIndex at offset 0 with an 8-byte Ptr and
            // Position 16 passes on to the range check.
            if (offset == 0 && prop != GuiState.StateProp.ZIndex)
            {
                return false;
            }

            return IsSnapshotRangeReadable (offset, size, snapshotDataBytes);
        }

        /// <summary>
        /// Returns the byte offset of the property within the snapshot data and the size of the
        /// type stored there. An unknown property returns false with both outputs 0.
        /// </summary>
        public static bool TryGetSnapshotValueRangeForDisplay (GuiStateSnapShot snapshot, GuiState.StateProp prop, out uint offset, out int size)
        {
            offset = 0;
            size = 0;
            switch (prop)
            {
                case GuiState.StateProp.ZIndex:
                    offset = snapshot.ZIndex;
                    // The ZIndex slot holds a pointer wrapper, not the node itself, so its size is
                    // that of Ptr<ZIndexNode>.
                    size = Unsafe.SizeOf<Ptr<ZIndexNode>> ();
                    return true;
                case GuiState.StateProp.ClipArea:
                    offset = snapshot.ClipArea;
                    size = Unsafe.SizeOf<GuiClipArea> ();
                    return true;
                case GuiState.StateProp.BlendColor:
                    offset = snapshot.BlendColor;
                    size = Unsafe.SizeOf<PgColor> ();
                    return true;
                case GuiState.StateProp.Transform:
                    offset = snapshot.Transform;
                    size = Unsafe.SizeOf<GuiTransform> ();
                    return true;
                case GuiState.StateProp.TextFontSize:
                    offset = snapshot.TextFontSize;
                    size = Unsafe.SizeOf<float> ();
                    return true;
                case GuiState.StateProp.TextFontHintingConfig:
                    offset = snapshot.TextFontHintingConfig;
                    size = Unsafe.SizeOf<FontHintingConfig> ();
                    return true;
                case GuiState.StateProp.TextColor:
                    offset = snapshot.TextColor;
                    size = Unsafe.SizeOf<PgColor> ();
                    return true;
                case GuiState.StateProp.ParagraphAdvanceAlign:
                    offset = snapshot.ParagraphAdvanceAlign;
                    size = Unsafe.SizeOf<float> ();
                    return true;
                case GuiState.StateProp.ParagraphCrossAlign:
                    offset = snapshot.ParagraphCrossAlign;
                    size = Unsafe.SizeOf<float> ();
                    return true;
                case GuiState.StateProp.TextAdvanceOffset:
                    offset = snapshot.TextAdvanceOffset;
                    size = Unsafe.SizeOf<float> ();
                    return true;
                case GuiState.StateProp.TextCrossOffset:
                    offset = snapshot.TextCrossOffset;
                    size = Unsafe.SizeOf<float> ();
                    return true;
                case GuiState.StateProp.GlyphAdvanceOffset:
                    offset = snapshot.GlyphAdvanceOffset;
                    size = Unsafe.SizeOf<TextLength> ();
                    return true;
                case GuiState.StateProp.WhitespaceAdvanceOffset:
                    offset = snapshot.WhitespaceAdvanceOffset;
                    size = Unsafe.SizeOf<TextLength> ();
                    return true;
                case GuiState.StateProp.BaselineCrossOffset:
                    offset = snapshot.BaselineCrossOffset;
                    size = Unsafe.SizeOf<TextLength> ();
                    return true;
                case GuiState.StateProp.ParagraphFirstLineAdvanceOffset:
                    offset = snapshot.ParagraphFirstLineAdvanceOffset;
                    size = Unsafe.SizeOf<TextLength> ();
                    return true;
                case GuiState.StateProp.ParagraphBodyLineAdvanceOffset:
                    offset = snapshot.ParagraphBodyLineAdvanceOffset;
                    size = Unsafe.SizeOf<TextLength> ();
                    return true;
                case GuiState.StateProp.TabAdvanceSize:
                    offset = snapshot.TabAdvanceSize;
                    size = Unsafe.SizeOf<TextLength> ();
                    return true;
                case GuiState.StateProp.ParagraphCrossGap:
                    offset = snapshot.ParagraphCrossGap;
                    size = Unsafe.SizeOf<TextLength> ();
                    return true;
                case GuiState.StateProp.TextFont:
                    offset = snapshot.TextFont;
                    size = Unsafe.SizeOf<PgFont> ();
                    return true;
                case GuiState.StateProp.TextLineBreakMode:
                    offset = snapshot.TextLineBreakMode;
                    size = Unsafe.SizeOf<LineBreakMode> ();
                    return true;
                case GuiState.StateProp.TextLineFeedMode:
                    offset = snapshot.TextLineFeedMode;
                    size = Unsafe.SizeOf<LineFeedMode> ();
                    return true;
                case GuiState.StateProp.TextCaseMode:
                    offset = snapshot.TextCaseMode;
                    size = Unsafe.SizeOf<TextCaseMode> ();
                    return true;
                case GuiState.StateProp.TextFrame:
                    offset = snapshot.TextFrame;
                    size = Unsafe.SizeOf<TextFrame> ();
                    return true;
                case GuiState.StateProp.InteractableNotificationGroup:
                    offset = snapshot.InteractableNotificationGroup;
                    size = Unsafe.SizeOf<int> ();
                    return true;
                case GuiState.StateProp.FocusNavigationScope:
                    offset = snapshot.FocusNavigationScope;
                    // FocusNavigationScope is sized as an int here, while
                    // TryResolveStateFocusNavigationScopeForOverlay checks
                    // Unsafe.SizeOf<FocusNavigationScope>.
                    size = Unsafe.SizeOf<int> ();
                    return true;
                case GuiState.StateProp.ScopeNodePointer:
                    offset = snapshot.ScopeNodePointer;
                    size = Unsafe.SizeOf<nint> ();
                    return true;
                case GuiState.StateProp.GuiMode:
                    offset = snapshot.GuiMode;
                    size = Unsafe.SizeOf<GuiMode> ();
                    return true;
                case GuiState.StateProp.ScrollView:
                    offset = snapshot.ScrollView;
                    size = Unsafe.SizeOf<ScrollView> ();
                    return true;
                case GuiState.StateProp.LineCrossSize:
                     offset = snapshot.LineCrossSize;
                     size = Unsafe.SizeOf<LineCrossSize> ();
                    return true;
                case GuiState.StateProp.ParagraphJustifyMode:
                    offset = snapshot.ParagraphJustifyMode;
                    size = Unsafe.SizeOf<ParagraphJustifyMode> ();
                    return true;
                case GuiState.StateProp.LineLeadingTrimMode:
                    offset = snapshot.LineLeadingTrimMode;
                    size = Unsafe.SizeOf<LineLeadingTrimMode> ();
                    return true;
                case GuiState.StateProp.LineTruncation:
                    offset = snapshot.LineTruncation;
                    size = Unsafe.SizeOf<LineTruncation> ();
                    return true;
                case GuiState.StateProp.LineOverflowMode:
                    offset = snapshot.LineOverflowMode;
                    size = Unsafe.SizeOf<LineOverflowMode> ();
                    return true;
                // Any property without a case here falls through to false, and
                // IsSnapshotValueReadableForDisplay then rejects it.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds the continuation bitmask for a tree row: bit n is set when the ancestor at depth
        /// n still has a visible sibling below it. For example, mask 0b0101 with depth 1 and a
        /// following sibling gives 0b0111.
        /// </summary>
        public static ulong GetChildAncestorContinuationMask (
            ulong ancestorContinuationMask,
            int depth,
            bool childHasVisibleFollowingSibling)
        {
            // Depths outside 0..63 leave the mask unchanged, because C# masks a ulong shift count
            // to 6 bits and 1UL << 64 would set bit 0.
            if (!childHasVisibleFollowingSibling || depth < 0 || depth >= 64)
            {
                return ancestorContinuationMask;
            }

            return ancestorContinuationMask | (1UL << depth);
        }

        public static string EscapeForSingleLine (string? value, int max)
        {
            // Both null and "" become "(empty)" before the span overload is reached.
            return string.IsNullOrEmpty (value) ? "(empty)" : EscapeForSingleLine (value.AsSpan (), max);
        }

        public static string EscapeForSingleLine (ReadOnlySpan<char> value, int max)
        {
            if (value.Length == 0)
            {
                return "(empty)";
            }
            if (max <= 0)
            {
                // Returns "..." even though it is longer than a max of 0, 1 or 2.
                return "...";
            }

            // The capacity is only a starting size; escapes can make the output longer than the
            // input.
            StringBuilder builder = new StringBuilder (PgMath.Min<int> (value.Length, max));
            bool truncated = false;
            for (int i = 0; i < value.Length;)
            {
                string escaped;
                char c = value [i];
                if (char.IsHighSurrogate (c) && i + 1 < value.Length && char.IsLowSurrogate (value [i + 1]))
                {
                    escaped = $"\\U{char.ConvertToUtf32 (c, value [i + 1]):X8}";
                    i += 2;
                }
                else
                {
                    escaped = EscapeSingleLineChar (c);
                    i++;
                }

                // Each escape is appended whole or not at all, so the loop stops before a piece
                // that would push the length past max.
                if (builder.Length + escaped.Length > max)
                {
                    truncated = true;
                    break;
                }

                builder.Append (escaped);
            }

            // On truncation, at most max - 3 built characters are kept and "..." is added, so the
            // result fits in max whenever max is at least 3. For "abcdefgh" with max 5, the loop
            // builds "abcde", stops at 'f', keeps 2 chars and returns "ab...".
            if (truncated || builder.Length < value.Length)
            {
                // Max(0, max - 3) keeps visible from going negative when max is 1 or 2, where only
                // "..." remains.
                int visible = PgMath.Min<int> (builder.Length, PgMath.Max<int> (0, max - 3));
                string preview = builder.ToString (0, visible);
                return preview + "...";
            }

            return builder.ToString ();
        }

        /// <summary>
        /// Checks that size bytes starting at offset lie within the first snapshotDataBytes bytes
        /// of snapshot data.
        /// </summary>
        private static bool IsSnapshotRangeReadable (uint offset, int size, long snapshotDataBytes)
        {
            // A negative byte count, or an offset past the end, is rejected before the subtraction
            // below.
            if (snapshotDataBytes < 0 || offset > snapshotDataBytes)
            {
                return false;
            }

            // The subtraction is done in long, so a large uint offset cannot wrap. With offset 12
            // and 16 bytes written, a size of 4 passes (4 <= 4) and a size of 8 fails.
            return size <= snapshotDataBytes - offset;
        }

        private static string EscapeSingleLineChar (char c)
        {
            return c switch
            {
                '\r' => "\\r",
                '\n' => "\\n",
                '\t' => "\\t",
                >= ' ' and <= '~' => c.ToString (),
                _ => $"\\u{(int)c:X4}",
            };
        }
    }
}
