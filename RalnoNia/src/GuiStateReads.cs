/*
 * Reads of a stored state snapshot: a GuiStateReference gives the focus navigation scope its
 * snapshot was taken with, and a snapshot describes any one of its values as
 * text for the debugger. Each value sits in the state's snapshot data buffer at the offset the
 * snapshot keeps for it.
 */
using System.Globalization;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

public partial struct GuiStateReference
{
    /// <summary>
    /// Resolves the reference to its snapshot and reads the scope stored at that snapshot's
    /// FocusNavigationScope offset. The offset is only valid in the pass the snapshot was taken in,
    /// since Reset clears the buffer.
    /// </summary>
    public unsafe FocusNavigationScope GetFocusNavigationScope(Gui gui) => *gui.State.Read<FocusNavigationScope>(GetSnapshot(gui)->FocusNavigationScope);
}

public partial struct GuiStateSnapShot
{
    /// <summary>
    /// Reads the value at the offset this snapshot keeps for prop. Pointer-like values are shown as
    /// hexadecimal addresses. A prop with no case, such as Popup, SelectorTag, None or a
    /// combination of flags, gives an empty string.
    /// </summary>
    public readonly unsafe string GetValueStringForProperty(GuiState state, GuiState.StateProp prop)
    {
        switch (prop)
        {
            case GuiState.StateProp.ZIndex:
                // The stored value is a pointer to the node, so the number shown comes from the
                // node itself. A null pointer gives "(none)".
                ZIndexNode* node = state.Read<Ptr<ZIndexNode>>(ZIndex)->Pointer;
                return node == null ? "(none)" : node->ZIndex.ToString(CultureInfo.InvariantCulture);
            // Only the screen-space ClipRect is shown, not the inverse rect, the raw rect or the
            // shape.
            case GuiState.StateProp.ClipArea: return state.Read<GuiClipArea>(ClipArea)->ClipRect.ToString();
            case GuiState.StateProp.BlendColor: return state.Read<PgColor>(BlendColor)->ToString();
            // Only the matrix is shown, not the inverse, the input or the perspective values.
            case GuiState.StateProp.Transform: return state.Read<GuiTransform>(Transform)->Transform.ToString();
            case GuiState.StateProp.TextFontSize: return Text<float>(state, TextFontSize);
            case GuiState.StateProp.TextFontHintingConfig: return Text<FontHintingConfig>(state, TextFontHintingConfig);
            case GuiState.StateProp.TextColor: return state.Read<PgColor>(TextColor)->ToString();
            case GuiState.StateProp.ParagraphAdvanceAlign: return Text<float>(state, ParagraphAdvanceAlign);
            case GuiState.StateProp.ParagraphCrossAlign: return Text<float>(state, ParagraphCrossAlign);
            case GuiState.StateProp.TextAdvanceOffset: return Text<float>(state, TextAdvanceOffset);
            case GuiState.StateProp.TextCrossOffset: return Text<float>(state, TextCrossOffset);
            case GuiState.StateProp.GlyphAdvanceOffset: return Text<TextLength>(state, GlyphAdvanceOffset);
            case GuiState.StateProp.WhitespaceAdvanceOffset: return Text<TextLength>(state, WhitespaceAdvanceOffset);
            case GuiState.StateProp.BaselineCrossOffset: return Text<TextLength>(state, BaselineCrossOffset);
            case GuiState.StateProp.ParagraphFirstLineAdvanceOffset: return Text<TextLength>(state, ParagraphFirstLineAdvanceOffset);
            case GuiState.StateProp.ParagraphBodyLineAdvanceOffset: return Text<TextLength>(state, ParagraphBodyLineAdvanceOffset);
            case GuiState.StateProp.TabAdvanceSize: return Text<TextLength>(state, TabAdvanceSize);
            case GuiState.StateProp.ParagraphCrossGap: return Text<TextLength>(state, ParagraphCrossGap);
            case GuiState.StateProp.ParagraphJustifyMode: return Text<ParagraphJustifyMode>(state, ParagraphJustifyMode);
            case GuiState.StateProp.LineCrossSize: return Text<LineCrossSize>(state, LineCrossSize);
            case GuiState.StateProp.LineLeadingTrimMode: return Text<LineLeadingTrimMode>(state, LineLeadingTrimMode);
            case GuiState.StateProp.LineTruncation: return Text<LineTruncation>(state, LineTruncation);
            case GuiState.StateProp.LineOverflowMode: return Text<LineOverflowMode>(state, LineOverflowMode);
            case GuiState.StateProp.TextFont: return Text<PgFont>(state, TextFont);
            case GuiState.StateProp.TextLineBreakMode: return Text<LineBreakMode>(state, TextLineBreakMode);
            case GuiState.StateProp.TextLineFeedMode: return Text<LineFeedMode>(state, TextLineFeedMode);
            case GuiState.StateProp.TextCaseMode: return Text<TextCaseMode>(state, TextCaseMode);
            case GuiState.StateProp.TextFrame: return Text<TextFrame>(state, TextFrame);
            case GuiState.StateProp.InteractableNotificationGroup: return Text<int>(state, InteractableNotificationGroup);
            // Shows the address of the scope's data, not its contents.
            case GuiState.StateProp.FocusNavigationScope: return $"0x{(nint)state.Read<FocusNavigationScope>(FocusNavigationScope)->DataPtr:X}";
            case GuiState.StateProp.ScopeNodePointer: return $"0x{*state.Read<nint>(ScopeNodePointer):X}";
            case GuiState.StateProp.GuiMode: return Text<GuiMode>(state, GuiMode);
            case GuiState.StateProp.ScrollView: return $"0x{(nint)state.Read<ScrollView>(ScrollView)->DataPtr:X}";
            default: return string.Empty;
        }
    }

    /// <summary>
    /// Uses the value's own ToString, so float values follow the current culture, unlike the
    /// z-index case above. A null result becomes an empty string.
    /// </summary>
    static unsafe string Text<T>(GuiState state, uint offset) where T : unmanaged => state.Read<T>(offset)->ToString() ?? string.Empty;
}
