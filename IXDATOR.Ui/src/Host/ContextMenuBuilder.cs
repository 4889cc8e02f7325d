using IXDATOR.Data.Model;

namespace IXDATOR.Ui.Host;

/// <summary>
/// Collects the entries of a context menu (see <see cref="Controls.GuiControls.OpenContextMenu(RalnoNia.Gui, Action{ContextMenuBuilder})"/>):
/// plain actions and the host's object and list commands. <see cref="Build"/> orders them by group, keeping the
/// order they were added in within a group, and puts a divider between groups.
/// </summary>
public sealed class ContextMenuBuilder
{
    private readonly List<ContextMenuEntry> _entries = [];

    public ContextMenuBuilder Add(string title, string? icon = null, Action? action = null, Group? group = null)
    {
        _entries.Add(new ContextMenuEntry { Title = title, Icon = icon, Execute = action ?? (() => { }), Group = group });
        return this;
    }

    /// <summary>An entry that shows, greyed out with <paramref name="reason"/> as its tooltip, and can't be picked.</summary>
    public ContextMenuBuilder AddDisabled(string title, string? icon, string reason, Group? group = null)
    {
        _entries.Add(new ContextMenuEntry
        {
            Title = title, Icon = icon, Execute = () => { }, Group = group, Disabled = true, DisabledReason = reason
        });
        return this;
    }

    /// <summary>A divider after the entries added so far.</summary>
    public ContextMenuBuilder Separator()
    {
        _entries.Add(new ContextMenuEntry { IsSeparator = true, Group = _entries.Count > 0 ? _entries[^1].Group : null });
        return this;
    }

    /// <summary>The commands the host offers for the given objects.</summary>
    public ContextMenuBuilder ObjectCommands(CommandContext context, params ReadOnlySpan<Guid> objIds)
    {
        _entries.AddRange(ClientData.GetObjectContextCommands(context, objIds));
        return this;
    }

    /// <summary>The commands the host offers for the list <paramref name="field"/> of <paramref name="ownerObjId"/>.</summary>
    public ContextMenuBuilder ListCommands(CommandContext context, Guid ownerObjId, ReferenceField field)
    {
        _entries.AddRange(ClientData.GetListContextCommands(context, ownerObjId, field));
        return this;
    }

    public ContextMenuEntry[] Build()
    {
        var ordered = _entries
            .Select((entry, index) => (entry, index))
            .OrderBy(x => (x.entry.Group ?? Group.Default).Order)
            .ThenBy(x => x.entry.Order)
            .ThenBy(x => x.index)
            .Select(x => x.entry)
            .ToList();
        var result = new List<ContextMenuEntry>(ordered.Count);
        for (var i = 0; i < ordered.Count; i++)
        {
            var entry = ordered[i];
            var previous = result.Count > 0 ? result[^1] : (ContextMenuEntry?)null;
            if (entry.IsSeparator && (previous is null || previous.Value.IsSeparator))
                continue;
            if (previous is { IsSeparator: false } p && (p.Group ?? Group.Default) != (entry.Group ?? Group.Default)
                                                     && !entry.IsSeparator)
                result.Add(new ContextMenuEntry { IsSeparator = true });
            result.Add(entry);
        }
        if (result.Count > 0 && result[^1].IsSeparator)
            result.RemoveAt(result.Count - 1);
        return result.ToArray();
    }
}
