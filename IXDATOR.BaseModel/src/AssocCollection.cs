/*
 * The objects linked through a multiple reference field, read through the session on each
 * enumeration: every linked id comes back as a T handle on the same session.
 */
using System.Collections;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;

namespace IXDATOR.BaseModel;

public readonly struct AssocCollection<T> : IEnumerable<T>
    where T : struct, ITransactionObject
{
    private readonly DbSession dbSession;
    private readonly Guid objId;
    private readonly Guid fldId;
    /// <summary>
    /// The field on each linked object that points back here.
    /// </summary>
    private readonly Guid otherFldId;

    public AssocCollection(DbSession dbSession, Guid objId, Guid fldId, Guid otherFldId)
    {
        this.dbSession = dbSession;
        this.objId = objId;
        this.fldId = fldId;
        this.otherFldId = otherFldId;
    }

    public AssoCollectionEnumerator<T> GetEnumerator()
    {
        return new AssoCollectionEnumerator<T>(dbSession, dbSession.EnumerateAso(objId, fldId).GetEnumerator());
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
