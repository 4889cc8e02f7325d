/*
 * Shows a blob field as read-only content. The detail control looks up the field's blob handle in
 * the client cache and shows a loading note, an empty note, or the UTF-8 text as selectable text
 * in a scroll view. Table cells show only a short summary of the handle. Neither path writes to
 * the session.
 */
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;
using IXDATOR.BaseModel.Values;

namespace IXDATOR.BaseModel.Ui.Controls;

internal class BlobControl : IControl
{
    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        // data is only used in the Loaded case.
        var (state, data) = ClientData.GetBlob(session.GetBlobHandleValue(objId, context.Field.Id));
        switch (state) {
            case BlobState.Loading:
                gui.DrawText("Loading...");
                break;
            case BlobState.Missing:
                gui.DrawText("(empty)");
                break;
            case BlobState.Loaded:
                {
                    var node = gui.Node(Size.Expand());
                    // The scroll view scope closes when the Loaded block ends, so it encloses only
                    // the text drawn inside that block.
                    using var scope = GuiControls.EnterScrollView(gui, node, new ScrollViewArgs());

                    var encoding = gui.PrepareTextLayouted(data, TextEncoding.Utf8);
                    gui.DrawSelectableText(ref encoding);
                    break;
                }
        }
        return ControlResult.None;
    }

    public void DrawTableCell(Gui gui, DbSession session, Guid objId, FieldDefinition field,
        EditContext editContext)
    {
        DrawSummary(gui, session.GetBlobHandleValue(objId, field.Id));
    }

    private static void DrawSummary(Gui gui, BlobHandle handle)
    {
        using var summary = gui.Node().Height(18).ContentAlignY(0.5f).Enter();
        // A present handle shows the first 8 hex digits of its Guid in "N" format, which has 32
        // digits and no hyphens; for example, 3f2a91c0-... shows as "3f2a91c0".
        gui.DrawText(handle.IsMissing() ? "(empty)" : handle.Guid.ToString("N")[..8]);
    }
}
