/*
 * Validator contract; the contravariant T lets a validator written for a base type serve derived
 * types.
 */
using IXDATOR.Data.Model;

namespace IXDATOR.Data.PluginInterfaces
{
    public interface IValidator<in T> where T : ITransactionObject
    {
        public IEnumerable<ValidationMessage> Validate(T obj);
    }
}
