/*
 * A list of objects, one row each: the display name, then a column per field of its state, sorted by the
 * state's sort field. A click selects a row, a double click opens its object, and the caller's navigation
 * delta moves the selection.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui.Host;
using RalnoNia;

namespace IXDATOR.Ui.Controls;

/// <summary>One field shown as a column of an <see cref="ObjectList"/>, with its width.</summary>
internal readonly record struct ObjectListColumn(Guid FieldId, float Width);

internal sealed class ObjectList
{
    public ObjectListState State = new([], null, false);
    public readonly HashSet<Guid> Selected = [];

    /// <summary>Makes <paramref name="objId"/> the only selected object.</summary>
    public void Select(Guid objId)
    {
        Selected.Clear();
        Selected.Add(objId);
    }

    public void Draw(Gui gui, DbSession session, EntityDefinition entity, ReadOnlySpan<Guid> objIds, int navDelta = 0)
    {
        Guid[] rows = Sorted(session, objIds);
        Selected.IntersectWith(rows); // a row no longer listed is no longer selected
        if (navDelta != 0 && rows.Length > 0)
        {
            int current = Selected.Count == 1 ? Array.IndexOf(rows, Selected.First()) : -1;
            Select(rows[current < 0 ? (navDelta > 0 ? 0 : rows.Length - 1) : Math.Clamp(current + navDelta, 0, rows.Length - 1)]);
        }

        using var _ = gui.Node().Width(Size.Expand()).Enter();
        foreach (var objId in rows)
        {
            using var scope = gui.EnterDataScope(objId.GetHashCode());
            using (gui.Node().Width(Size.Expand()).Height(26).FlowX().Gap(8).PaddingX(8).ContentAlignY(0.5f).Enter())
            {
                var row = gui.CurrentNode.GetInteractable();
                bool selected = Selected.Contains(objId);
                if (selected) gui.DrawBackgroundRect(Colors.BlueHighlightedEntry);
                else if (row.OnHover()) gui.DrawBackgroundRect(Colors.Gray13);
                if (row.OnClick(2))
                    ClientData.Open(objId);
                else if (row.OnClick())
                    Select(objId);

                string name;
                if (session.TryGetObjFromGuid<RootEntity>(objId, out var obj))
                    name = obj.DisplayName;
                else
                {
                    name = "Loading...";
                    ClientData.RequestObj(objId);
                }
                using (gui.Node().Width(Size.Expand()).Enter())
                    gui.DrawText(name);
                foreach (var column in State.Columns)
                    using (gui.Node().Width(column.Width).Enter())
                        gui.DrawText(obj != null ? session.GetFldValueAsString(objId, column.FieldId) : "");
            }
        }
    }

    private Guid[] Sorted(DbSession session, ReadOnlySpan<Guid> objIds)
    {
        Guid[] rows = objIds.ToArray();
        if (State.SortFieldId is not { } sortField)
            return rows;
        string[] keys = Array.ConvertAll(rows, id => session.TryGetObjFromGuid<RootEntity>(id, out _) ? session.GetFldValueAsString(id, sortField) : "");
        Array.Sort(keys, rows, StringComparer.CurrentCultureIgnoreCase);
        if (State.SortDescending)
            Array.Reverse(rows);
        return rows;
    }
}
