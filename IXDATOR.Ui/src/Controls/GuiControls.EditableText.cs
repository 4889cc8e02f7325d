using RalnoNia;
using RalnoNia.Text;

namespace IXDATOR.Ui.Controls;

public static partial class GuiControls
{
    /// <summary>
    /// Text laid out in a child of <paramref name="node"/> and edited while <paramref name="interactable"/> has focus,
    /// which it takes on <paramref name="takeFocusInteractions"/>. <paramref name="changed"/> tells whether an edit
    /// changed the text. Multiline text takes line breaks; a password shows one bullet per character while the edits
    /// apply to the real text. Read-only text keeps its cursor and selection but takes no edits; with
    /// <paramref name="drawText"/> false the text is laid out and edited but not drawn.
    /// </summary>
    public static unsafe string DrawEditableText2(this Gui gui, string text, LayoutNode node, Interactable interactable, out bool changed,
        Interactions takeFocusInteractions = Interactions.PointerDown, bool readOnly = false, bool drawText = true,
        bool multiline = false, bool password = false)
    {
        changed = false;
        interactable.MakeFocusable(takeFocusInteractions, FocusReason.Interact);
        // A click on the text keeps the focus on it, where a parent taking focus on the click would take it away;
        // the parents see the click (a table cell is picked by it).
        if (interactable.OnClick())
            interactable.RequestFocus(FocusReason.Interact);
        string shown = password ? Masked(text) : text;
        TextLayoutDataLayouted textData;

        if (interactable.HasFocus())
        {
            // The editor's storage is the field's own, so what follows keeps its storage when focus leaves.
            using var editorScope = gui.EnterDataScope(interactable.Id);
            fixed (char* p = shown)
            {
                textData = gui.PrepareTextLayouted(p, shown.Length, shown, gui.Node().SetParent(node));
                var textEditor = gui.GetTextEditor(interactable, ref textData);
                textEditor.Multiline = multiline;
                var editResult = textEditor.HandleTextEditing();
                if (!readOnly)
                    text = textEditor.ApplyTextEditToString(editResult, text, out changed);
                if (changed)
                {
                    gui.RequestPass("Editable text changed", true);
                    shown = password ? Masked(text) : text;
                    fixed (char* p2 = shown)
                        gui.RebuildTextLayouted(ref textData, p2, shown.Length, shown);
                }
            }
        }
        else
        {
            textData = gui.PrepareTextLayouted(shown, gui.Node().SetParent(node));
        }

        if (drawText)
            gui.DrawText(ref textData);
        return text;

        // One bullet per code point, so the editor's code point positions match the real text.
        static string Masked(string text)
        {
            int count = 0;
            foreach (var _ in text.EnumerateRunes())
                count++;
            return new string('\u2022', count);
        }
    }
}
