/*
 * Keeps an ordered array of pinned command keys per scope in ClientData state, and resolves those
 * keys to the current context menu entries for an object.
 */
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Ui.Host;

namespace IXDATOR.Ui;

/// <summary>
/// Pinned context commands per scope, stored in <see cref="ClientData"/>.
/// </summary>
public static class PinnedCommands
{
    private static string StateKey(string scope)
        => "BaseModel.Pins." + scope;

    /// <summary>
    /// A scope with no stored state reads as an empty array.
    /// </summary>
    public static string[] Get(string scope)
        => ClientData.GetState<string[]>(StateKey(scope)) ?? [];

    public static bool IsPinned(string scope, string commandKey)
        => Array.IndexOf(Get(scope), commandKey) >= 0;

    /// <summary>Resolves pinned keys to their current entries, in pin order.</summary>
    public static List<ContextMenuEntry> Resolve(string scope, CommandContext context, Guid objId)
    {
        List<ContextMenuEntry> result = [];
        string[] pinned = Get(scope);
        // With nothing pinned, fetching the object's context commands is skipped.
        if (pinned.Length == 0)
            return result;
        ContextMenuEntry[] entries = ClientData.GetObjectContextCommands(context, [objId]);
        // Keys with no matching entry are left out of the result but stay stored.
        foreach (string key in pinned)
            if (entries.TryGetFirst(x => x.CommandKey == key, out ContextMenuEntry entry))
                result.Add(entry);
        return result;
    }

    public static void Toggle(string scope, string commandKey)
    {
        string[] current = Get(scope);
        // Appends the key when it is absent, otherwise removes every occurrence of it, then stores
        // the whole new array.
        string[] updated = Array.IndexOf(current, commandKey) < 0
            ? [.. current, commandKey]
            : current.Where(x => x != commandKey).ToArray();
        ClientData.SetState(StateKey(scope), updated);
    }
}
