using RalnoNia;

namespace IXDATOR.Ui;

/// <summary>
/// A section of a context menu; entries are shown by <see cref="Order"/> of their group, with a divider between
/// groups.
/// </summary>
public sealed record Group(string Name, int Order)
{
    public static readonly Group NewGroup = new("New", 0);
    public static readonly Group Default = new("Default", 100);
    public static readonly Group CopyPasteGroup = new("CopyPaste", 500);
    public static readonly Group DeleteGroup = new("Delete", 1000);
}

/// <summary>One row of a context menu (see <see cref="Host.ClientData.OpenContextMenu"/>).</summary>
public struct ContextMenuEntry
{
    public string Title;
    public string? Icon;
    /// <summary>Runs when the entry is picked.</summary>
    public Action Execute;
    public Group? Group;
    /// <summary>Position within the group.</summary>
    public int Order;
    /// <summary>The key of the command behind the entry, which is what gets pinned.</summary>
    public string? CommandKey;
    /// <summary>The <see cref="PinnedCommands"/> scope the entry can be pinned in; null for no pin toggle.</summary>
    public string? PinScope;
    public bool Disabled;
    public string? DisabledReason;
    /// <summary>Drawn as a divider instead of a row.</summary>
    public bool IsSeparator;
    public PgColor? Color;
    public Shortcut Shortcut;
}
