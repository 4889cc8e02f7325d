using IXDATOR.BaseModel.Entities;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;

namespace IXDATOR.Ui;

/// <summary>
/// Where a command runs: the list its objects were picked from, the scope its pins are kept under, and what the
/// view that opened the menu wants to hear of created objects and inline edits.
/// </summary>
public sealed class CommandContext
{
    /// <summary>No list, no pins, nobody listening.</summary>
    public static CommandContext Default { get; } = new();

    /// <summary>The session the view draws its objects from, if not the main one (e.g. a create form's own).</summary>
    public DbSession? Session { get; init; }

    /// <summary>The reference the objects were listed through, if they came from a list.</summary>
    public ReferenceField? InList { get; init; }

    /// <summary>The <see cref="PinnedCommands"/> scope the menu's entries can be pinned in; null for no pins.</summary>
    public string? PinScope { get; init; }

    /// <summary>Called with each object a command creates.</summary>
    public Action<RootEntity>? OnCreated { get; init; }

    /// <summary>Called when a command wants a field edited in place (e.g. the name of a renamed or new object).</summary>
    public Action<InlineEdit>? OnInlineEdit { get; init; }

    /// <summary>Asks the view that opened the menu to edit <paramref name="fldId"/> of <paramref name="obj"/> in place;
    /// <paramref name="onCancel"/> runs if the edit is abandoned. Nothing happens when the view has no inline editing.</summary>
    public void RequestInlineEdit(RootEntity obj, Guid fldId, Action? onCancel = null)
        => OnInlineEdit?.Invoke(new InlineEdit { ObjId = obj.ObjId, FldId = fldId, OnCancel = onCancel });
}
