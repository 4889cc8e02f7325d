/*
 * Shows a Paste entry with the paste icon, always greyed out with a reason, and marks its
 * availability as not cacheable.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.Ui;
using IXDATOR.Ui.Host;

namespace IXDATOR.Client.Commands;

internal class PasteCommand : IContextCommand<RootEntity>
{
    public string? Icon => Icons.Paste;

    public bool CacheableAvailability => false;

    public string GetTitle() => "Paste";

    public Availability IsAvailable(RootEntity[] objs, CommandContext context)
        => Availability.GreyedOut("Not implemented");

    public void Execute(RootEntity[] objs, CommandContext context)
    {
    }
}
