/*
 * Pairs an object id with a validation message, printed as "Severity: Message, RuleCode".
 */
using MemoryPack;
using IXDATOR.Data.PluginInterfaces;

namespace IXDATOR.Data;

[MemoryPackable]
public partial struct ValidationError
{
    public Guid ObjId;
    public ValidationMessage ValidationMessage;

    public override string ToString()
    {
        return $"{ValidationMessage.Severity}: {ValidationMessage.Message}, {ValidationMessage.RuleCode}";
    }
}
