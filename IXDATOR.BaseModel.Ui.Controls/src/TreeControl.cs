/*
 * Draws a reference field as a tree view, using one of the trees defined on the referenced entity,
 * and lets an editor choose which tree. DrawControl resolves the tree from the stored control data
 * through a shared TreeView object, shows the picker in edit mode, then draws the tree or a
 * placeholder. The chosen tree is stored as a string from TreeView.WriteTree.
 */
namespace IXDATOR.BaseModel.Ui.Controls;

using RalnoNia;
using IXDATOR.Ui.Host;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;

internal class TreeControl : IControl
{
    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        var editor = ManagedGui.Instance.GetObj<TreeView>();
        var tree = editor.ResolveTree(session.ModelCollection, context.ControlData);

        if (context.IsEditMode)
        {
            // The picker is drawn before the null check, so an editor can choose a tree even when
            // none is configured yet.
            DrawOptions(gui, context, tree);
        }

        if (tree == null || context.Field is not ReferenceField field)
        {
            gui.DrawText("No tree configured");
            return ControlResult.NoResult;
        }

        editor.Draw(gui, session, tree, objId, field, context.AvailableHeight);
        return ControlResult.NoResult;
    }

    private static void DrawOptions(Gui gui, ControlContext context, TreeDefinition tree)
    {
        var field = context.Field as ReferenceField;
        if (field == null)
        {
            return;
        }

        using (context.EditControls.Enter())
        {
            var selected = gui.DropDown(
                tree,
                field.OtherEntity.GetTrees().AsSpan(),
                static x => x.Name,
                new GuiControls.DropDownOptions { MinWidth = 160 });

            // A null selection is ignored, so a stored tree cannot be cleared here.
            if (selected.Changed && selected.Value != null)
            {
                context.SaveControlData?.Invoke(TreeView.WriteTree(selected.Value));
            }
        }
    }

    /// <summary>
    /// Returns true only for a changed, non-null choice, after data is replaced with its written
    /// form.
    /// </summary>
    public bool DrawDataOptions(Gui gui, IField field, ref string data, bool readOnly)
    {
        if (field is not ReferenceField referenceField)
        {
            return false;
        }

        var tree = TreeView.ReadTree(field.Model.Collection, data);
        var selected = gui.DrawLabeledDropDown(
            "Tree",
            tree,
            referenceField.OtherEntity.GetTrees().AsSpan(),
            static x => x.Name,
            new GuiControls.DropDownOptions { Readonly = readOnly });

        if (!selected.Changed || selected.Value == null)
        {
            return false;
        }

        data = TreeView.WriteTree(selected.Value);
        return true;
    }
}
