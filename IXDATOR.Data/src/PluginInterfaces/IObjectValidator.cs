using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;

namespace IXDATOR.Data.PluginInterfaces;

/// <summary>Object-scoped validation that adds its messages to the given list.</summary>
internal interface IObjectValidator
{
    void Validate(DbSession session, Guid objId, List<ValidationMessage> into);
}
