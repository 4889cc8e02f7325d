/*
 * Computes an object's display name: the text of its type's display-name field, or "Instance of "
 * plus the type key when there is none, written to output as UTF-16 bytes.
 */
using System.Buffers;
using System.Text;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;

namespace IXDATOR.BaseModel;
internal sealed class DisplayNameComputedField : IComputedField
{
    public void Compute(DbSession session, Guid objId, IBufferWriter<byte> output)
    {
        Guid typId = session.GetTypId(objId);
        // If the object's type is not in the model, nothing is written.
        if (!session.ModelCollection.TryGetById(typId, out EntityDefinition? entityDef))
            return;
        string displayName = 
            entityDef.DisplayNameField is { } fieldDef 
            ? session.GetFldValueAsString(objId, fieldDef.Id) 
            : "Instance of "  + entityDef.Key;
        Encoding.Unicode.GetBytes(displayName.AsSpan(), output);
    }
}
