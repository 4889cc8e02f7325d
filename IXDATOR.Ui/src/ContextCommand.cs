using IXDATOR.BaseModel.Entities;
using IXDATOR.Data.Model;

namespace IXDATOR.Ui;

/// <summary>
/// An <see cref="IContextCommand{T}"/> as the host keeps it: registered under <see cref="Key"/> for the objects of
/// type <see cref="TypId"/> (and its subtypes), taking them as <see cref="RootEntity"/>.
/// </summary>
public sealed class ContextCommand
{
    public required string Key { get; init; }
    public required Guid TypId { get; init; }
    public required Func<string> Title { get; init; }
    public string? Icon { get; init; }
    public required Func<RootEntity[], CommandContext, Availability> IsAvailable { get; init; }
    public required Action<RootEntity[], CommandContext> Execute { get; init; }
    public bool CacheableAvailability { get; init; }
    public Group Group { get; init; } = Group.Default;
    /// <summary>Registration order, which orders the entries of one group.</summary>
    public int Order { get; init; }
}

/// <summary>
/// An <see cref="IListCommand{T}"/> as the host keeps it: offered on lists whose objects can be of type
/// <see cref="TypId"/>.
/// </summary>
public sealed class ListCommand
{
    public required string Key { get; init; }
    public required Guid TypId { get; init; }
    public required Func<string> Title { get; init; }
    public string? Icon { get; init; }
    public required Func<RootEntity, ReferenceField, Availability> IsAvailable { get; init; }
    public required Action<RootEntity, ReferenceField, CommandContext> Execute { get; init; }
    public Group Group { get; init; } = Group.Default;
    /// <summary>Registration order, which orders the entries of one group.</summary>
    public int Order { get; init; }
}

/// <summary>Supplies context-menu entries for a list of objects (e.g. one "New ..." entry per creatable type).</summary>
public interface IListCommandProvider
{
    IEnumerable<ContextMenuEntry> GetEntries(RootEntity owner, ReferenceField field, CommandContext context);
}
