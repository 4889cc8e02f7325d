/*
 * Shows an object's links through a reference field as a white panel: a title bar with the field
 * name, a "New" button and a menu button, above the shared object list filled with the linked
 * objects. The list area takes the height left below the title bar. Commands are listed in a
 * context menu opened from the menu button or by right-clicking the list area. Objects created
 * through those commands are then selected in the list.
 */
using System.Collections.Immutable;
using System.Numerics;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;

namespace IXDATOR.BaseModel.Ui.Controls;

internal class GridAso : IControl
{
    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        bool hasChanged = false;
        var field = (ReferenceField)context.Field;

        // The object list is fetched from ManagedGui, so its selection is kept between frames.
        var objectList = ManagedGui.Instance.GetObj<ObjectList>();
        // Selects each newly created object in the list.
        var commandContext = new CommandContext { Session = session, OnCreated = obj => objectList.Select(obj.ObjId) };
        using (gui.Node().Width(Size.Expand()).MinHeight(context.AvailableHeight).Enter())
        {
            gui.DrawSdBackgroundRect(4).SolidColor(Colors.White);

            DrawTitleBar(gui, objId, field, commandContext);

            // The title bar is 30 high, so the list gets the rest of the height, but never less
            // than 0.
            using (gui.Node().Width(Size.Expand()).MinHeight(Math.Max(0f, context.AvailableHeight - 30f)).Enter())
            {
                var mainArea = gui.CurrentNode.GetInteractable().IgnorePropagation(); // a row's right-click reaches it too
                using (var scope = session.Arena.Scope())
                    objectList.Draw(gui, session, field.OtherEntity, session.GetAsoValues(objId, field.Id, scope.Arena));

                if (mainArea.OnContextClick())
                {
                    // Clears the selection before opening the menu, so its commands apply to the
                    // field and not to selected rows.
                    objectList.Selected.Clear();
                    gui.OpenContextMenu(menu => menu.ListCommands(commandContext, objId, field));
                }
            }

            gui.DrawSdBackgroundRect(4).Stroke(Colors.BorderGray, 1);
        }

        if (!hasChanged) return ControlResult.Unchanged;

        return ControlResult.Changed;
    }

    private static void DrawTitleBar(Gui gui, Guid objId, ReferenceField field, CommandContext commandContext)
    {
        using (gui.Node(Size.Expand(), 30).FlowX().Gap(4).PaddingX(8).ContentAlignY(0.5f).Enter())
        {
            var node = gui.CurrentNode.Rect;
            // A one-pixel line along the bottom edge separates the title bar from the list.
            Drawing.DrawRect(gui, node.X, node.Bottom - 1, node.Width, 1, Colors.Gray12);

            gui.SetTextFont(Fonts.FontMedium);
            gui.DrawText(field.Name);
            gui.SetTextFont(Fonts.FontRegular);

            // An empty node that stretches to push the buttons to the right edge.
            using (gui.Node(Size.Expand(), Size.Fit).Enter()) ;

            DrawNewButton(gui);

            if (gui.IconButton(Icons.ThreeDots))
                gui.OpenContextMenu(menu => menu.ListCommands(commandContext, objId, field));
        }
    }

    private static void DrawNewButton(Gui gui)
    {
        using (gui.Node(Size.Fit, 22).FlowX().Gap(4).PaddingX(7).ContentAlignY(0.5f).Enter())
        {
            var hovered = gui.CurrentNode.GetInteractable();
            // The held state is checked first, so pressing shows the darker Gray11 background
            // instead of the hover color.
            if (hovered.OnHold()) gui.DrawSdBackgroundRect(3).SolidColor(Colors.Gray11);
            else if (hovered.OnHover()) gui.DrawSdBackgroundRect(3).SolidColor(Colors.Gray12);
            gui.SetTextColor(Colors.Gray4);

            gui.DrawIcon(Icons.Plus, 12);
            gui.DrawText("New");
            gui.DrawIcon(Icons.ChevronDown, 10);
        }
    }
}
