using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using RalnoNia;

namespace IXDATOR.Ui.Host;

/// <summary>
/// A stand-in <see cref="IControl"/> for an implementation whose plugin is not loaded: every
/// draw call throws an exception that names what was missing.
/// </summary>
internal sealed class UnavailableControl(string fullKey, string fullyQualifiedName) : IControl
{
    private Exception Missing() => new InvalidOperationException(
        $"Control '{fullKey}' is implemented by '{fullyQualifiedName}', which belongs to a plugin that " +
        $"is not loaded.");

    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
        => throw Missing();

    public void DrawTableCell(Gui gui, DbSession session, Guid objId, FieldDefinition field,
        EditContext editContext) => throw Missing();

    public bool DrawLargePreview(Gui gui, DbSession session, Guid objId, FieldDefinition field)
        => throw Missing();
}
