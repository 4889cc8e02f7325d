using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;

namespace IXDATOR.Client.Ui.Panels.Objects;

// The identity row of the object header: the entity's icon, the object's name,
// the record navigation and the header's actions, pinned commands among them.
internal partial class ObjDetailLayout {
    private void DrawIdentityRow(Gui gui) {
        using var _ = gui.Node().Width(Size.Expand()).Height(44).PaddingX(16).FlowX().ContentAlignY(0.5f).Gap(12).Enter();
        using (gui.Node().Width(32).Height(32).ContentAlign(0.5f).Enter()) {
            gui.DrawSdBackgroundRect(6).SolidColor(Colors.Gray13);
            gui.SetTextColor(Colors.Gray4);
            Icons.DrawIcon(gui, _rootEntity.GetEntityDefinition().Icon ?? Icons.Default, 16);
        }
        using (gui.Node().Width(Size.Expand()).Enter()) {
            gui.SetTextSize(18); gui.SetTextFont(Fonts.FontSemiBold);
            gui.DrawText(_rootEntity.DisplayName);
        }
        DrawRecordNav(gui);
        DrawHeaderActions(gui);
    }

    // The commands pinned in the header's scope, each an icon button on this object.
    private void DrawPinnedActions(Gui gui) {
        foreach (var entry in PinnedCommands.Resolve(PinScope, HeaderCommandContext(), _rootEntity.ObjId)) {
            var tooltip = new Tooltip(entry.Disabled ? entry.DisabledReason ?? entry.Title : entry.Title);
            if (gui.IconButton(entry.Icon ?? Icons.Default, tooltip, disabled: entry.Disabled) && !entry.Disabled)
                entry.Execute();
        }
    }
}
