/*
 * Writes received objects into a session and commits them, so every session of the environment
 * reads them from then on.
 */
using IXDATOR.Data.DatabaseLayer;

namespace IXDATOR.Data;

internal partial struct NetworkObjContainer
{
    public static void UpdateSessionWithObjs(NetworkObjContainer objs, DbSession session)
    {
        if (objs.Data is not { Length: > 0 })
            return;

        using var stream = new MemoryStream(objs.Data, false);
        session.UpdateOrInsertObjRows(stream);
        session.Commit();
    }
}
