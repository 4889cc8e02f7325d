/*
 * The objects linked through a multiple reference field, read through the session on each
 * enumeration. The ids are taken first, so the caller may delete or unlink objects while it walks
 * them.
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

    public IEnumerator<T> GetEnumerator()
    {
        List<Guid> targets = [];
        foreach (var aso in dbSession.EnumerateAso(objId, fldId))
        {
            targets.Add(aso.ObjId);
        }

        foreach (Guid target in targets)
        {
            yield return new T { DbSession = dbSession, ObjId = target };
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
