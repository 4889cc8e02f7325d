/*
 * Contract for a typed object bound to a session; each implementing type supplies its own static
 * type id.
 */
using IXDATOR.Data.DatabaseLayer;

namespace IXDATOR.Data
{
    public interface ITransactionObject
    {
        DbSession? DbSession { get; set; }
        public Guid ObjId { get; set; }
        public static abstract Guid TypId { get; }
        string DisplayName { get; }
    }
}
