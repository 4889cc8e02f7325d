using IXDATOR.BaseModel.Entities;

namespace IXDATOR.Client.Ui.Chrome;

/// <summary>Walks the chains of parent folders that the breadcrumbs show.</summary>
internal static class BreadcrumbHelper
{
    /// <summary>True when <paramref name="objId"/> stands on the chain of parents that leads up from <paramref name="obj"/>.</summary>
    public static bool ChainExistsThatGoesThrough(RootEntity obj, Guid objId)
    {
        var session = obj.DbSession;
        if (session == null) return false;
        var seen = new HashSet<Guid>();
        for (var parent = session.GetSingleAsoValue(obj.ObjId, FileSystemEntry.Fields.Parent);
             parent is { } id && seen.Add(id);
             parent = session.GetSingleAsoValue(id, FileSystemEntry.Fields.Parent))
        {
            if (id == objId) return true;
        }

        return false;
    }
}
