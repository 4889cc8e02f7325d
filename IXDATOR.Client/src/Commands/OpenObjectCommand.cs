/*
 * Opens a single selected root entity in the workspace held by the ClientState passed to the
 * constructor. The entry is hidden for any other selection size.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.Ui;
using IXDATOR.Ui.Host;

namespace IXDATOR.Client.Commands;

internal class OpenObjectCommand : IContextCommand<RootEntity>
{
    private readonly ClientState _clientState;

    public OpenObjectCommand(ClientState clientState)
    {
        _clientState = clientState;
    }

    public Availability IsAvailable(RootEntity[] entities, CommandContext context)
    {
        if (entities.Length == 1)
            return Availability.Visible;
        else
            return Availability.Hidden;
    }

    /// <summary>
    /// Reads only the first element, which relies on IsAvailable having restricted the entry to
    /// exactly one entity.
    /// </summary>
    public void Execute(RootEntity[] entities, CommandContext context)
    {
        _clientState.Workspace.Open(entities[0]);
    }

    public string GetTitle() => "Open";

    public string? Icon => Icons.Open;
}
