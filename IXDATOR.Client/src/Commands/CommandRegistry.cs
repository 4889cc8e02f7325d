/*
 * Keeps registered context and list commands indexed by entity type id and turns them into
 * context-menu entries. Object menus walk the first selected object's inheritance chain, keep
 * commands whose type every selected object is assignable to, and ask each one for its
 * availability. Availability is cached only for single-object, cacheable commands, and the cache
 * is dropped whenever the session version changes. List menus first take entries from registered
 * providers, then add list commands whose type is related to the field's target entity. Hidden
 * commands are left out; greyed-out ones become disabled entries that carry a reason.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;

namespace IXDATOR.Client.Commands;

internal sealed class CommandRegistry
{
    private ClientState _clientState;

    private Dictionary<Guid, List<ContextCommand>> _contextCommandsByTypId;

    private readonly Dictionary<Guid, List<ListCommand>> _listCommandsByTypId;

    private readonly List<IListCommandProvider> _listCommandProviders;

    /// <summary>
    /// Holds the keys of both context and list commands, so a key can be registered only once
    /// across the two kinds.
    /// </summary>
    private readonly HashSet<string> _contextCommandKeys;

    /// <summary>
    /// Entries are valid only for the session version held in _availabilityCacheVersion.
    /// </summary>
    private readonly Dictionary<AvailabilityKey, Availability> _availabilityCache;
    private int _availabilityCacheVersion;

    public CommandRegistry(ClientState clientState)
    {
        _clientState = clientState;
        _contextCommandsByTypId = new Dictionary<Guid, List<ContextCommand>>();
        _listCommandsByTypId = new Dictionary<Guid, List<ListCommand>>();
        _listCommandProviders = [];
        _contextCommandKeys = [];
        _availabilityCache = new Dictionary<AvailabilityKey, Availability>();
        // Starting at -1 makes the first cached lookup clear the cache and adopt the session's
        // version, unless that version is also -1.
        _availabilityCacheVersion = -1;
    }

    public void RegisterContextCommand(ContextCommand command)
    {
        // HashSet.Add returns false for a key already used by any context or list command, and
        // nothing is stored in that case.
        if (!_contextCommandKeys.Add(command.Key))
        {
            throw new ArgumentException($"Context command key '{command.Key}' is already registered");
        }

        if (_contextCommandsByTypId.TryGetValue(command.TypId, out List<ContextCommand>? commands))
        {
            commands.Add(command);
        }
        else
        {
            _contextCommandsByTypId.Add(command.TypId, [command]);
        }
    }

    /// <summary>
    /// Results are cached only for one-object requests whose command allows it; multi-object
    /// selections always call IsAvailable.
    /// </summary>
    private Availability GetAvailability(DbSession session, ContextCommand command, RootEntity[] entities, CommandContext context)
    {
        if (entities.Length != 1 || !command.CacheableAvailability)
        {
            return command.IsAvailable(entities, context);
        }
        // Any version change clears every entry, so a move from version 4 to 5 forces all commands
        // to be asked again.
        if (_availabilityCacheVersion != session.Version)
        {
            _availabilityCache.Clear();
            _availabilityCacheVersion = session.Version;
        }
        // Guid.Empty marks a query made outside a list, so in-list and outside-list results for
        // the same object are cached separately.
        var key = new AvailabilityKey(command.Key, entities[0].ObjId, context.InList?.Id ?? Guid.Empty);
        if (_availabilityCache.TryGetValue(key, out Availability cached))
        {
            return cached;
        }
        Availability result = command.IsAvailable(entities, context);
        _availabilityCache[key] = result;
        return result;
    }

    public ContextMenuEntry[] GetObjectContextCommands(CommandContext context, ReadOnlySpan<Guid>  objIds)
    {
        DbSession session = _clientState.BaseSession;
        RootEntity[] entities = new RootEntity[objIds.Length];
        for (int i = 0; i < objIds.Length; i++)
        {
            // If any id fails to resolve, the whole menu comes back empty rather than partial.
            if (session.GetObjFromGuid<RootEntity>(objIds[i]) is not { } entity)
            {
                return [];
            }
            entities[i] = entity;
        }
        // Guards the entities[0] access below when the span is empty.
        if (entities.Length == 0)
        {
            return [];
        }
        var availableCommands = new List<(ContextCommand, Availability)>();
        // Only the first entity's type chain is walked, in reverse order, and that order sets the
        // order of the entries; the types of the other entities are checked only by the
        // assignability test.
        foreach (var entityDefinition in Enumerable.Reverse(session.ModelCollection.GetById<EntityDefinition>(entities[0].GetTypId()).GetInheritanceChain()))
        {
            if (_contextCommandsByTypId.TryGetValue(entityDefinition.Id, out List<ContextCommand>? commands))
            {
                foreach (ContextCommand contextCommand in commands)
                {
                    // In a mixed selection, a command is kept only if every selected object is
                    // assignable to its type.
                    if (entities.All(x => session.IsAssignableFrom(contextCommand.TypId, x.GetTypId())))
                    {
                        Availability availability = GetAvailability(session, contextCommand, entities, context);
                        if (availability.AvailabilityType != AvailabilityType.Hidden)
                        {
                            availableCommands.Add((contextCommand, availability));
                        }
                    }
                }
            }
        }
        var menuEntries = new List<ContextMenuEntry>();
        foreach ((ContextCommand command, Availability availability) in availableCommands)
        {
            // The Execute lambda captures this call's entities and context, so the command later
            // runs on the objects the menu was built for.
            var entry = new ContextMenuEntry
            {
                Title = command.Title(),
                Icon = command.Icon,
                Execute = () => command.Execute(entities, context),
                Group = command.Group,
                Order = command.Order,
                CommandKey = command.Key,
                PinScope = context.PinScope,
            };
            // Any other non-hidden availability leaves the entry enabled.
            if (availability.AvailabilityType == AvailabilityType.GreyedOut)
            {
                entry.Disabled = true;
                entry.DisabledReason = availability.GreyedOutReason;
            }
            menuEntries.Add(entry);
        }
        return menuEntries.ToArray();
    }

    public void RegisterListCommandProvider(IListCommandProvider provider) => _listCommandProviders.Add(provider);

    /// <summary>
    /// Uses the same key set as context commands, so a list command cannot reuse a context
    /// command's key.
    /// </summary>
    public void RegisterListCommand(ListCommand command)
    {
        if (!_contextCommandKeys.Add(command.Key))
        {
            throw new ArgumentException($"Context command key '{command.Key}' is already registered");
        }

        if (_listCommandsByTypId.TryGetValue(command.TypId, out List<ListCommand>? commands))
        {
            commands.Add(command);
        }
        else
        {
            _listCommandsByTypId.Add(command.TypId, [command]);
        }
    }

    public ContextMenuEntry[] GetListContextCommands(CommandContext context, Guid ownerObjId, ReferenceField field)
    {
        // Resolves the owner in the context's own session if it has one, otherwise in the base
        // session.
        if ((context.Session ?? _clientState.BaseSession).GetObjFromGuid<RootEntity>(ownerObjId) is not { } owner)
        {
            return [];
        }
        var menuEntries = new List<ContextMenuEntry>();
        foreach (IListCommandProvider listCommandProvider in _listCommandProviders)
        {
            // Provider entries come before the type-matched list commands.
            menuEntries.AddRange(listCommandProvider.GetEntries(owner, field, context));
        }
        foreach ((Guid typId, List<ListCommand> typCommands) in _listCommandsByTypId)
        {
            // Command types that the owner's model collection does not know are skipped without
            // error.
            if (owner.DbSession.ModelCollection.TryGetById(typId, out EntityDefinition? type))
            {
                // A match works in both directions: the command's type may be a subtype or a
                // supertype of the field's target entity.
                if (type.IsSubtypeOf(field.OtherEntity) || field.OtherEntity.IsSubtypeOf(type))
                {
                    foreach (ListCommand command in typCommands)
                    {
                        // List command availability is not cached and is asked on every call.
                        Availability availability = command.IsAvailable(owner, field);
                        if (availability.AvailabilityType != AvailabilityType.Hidden)
                        {
                            var entry = new ContextMenuEntry
                                {
                                    Title = command.Title(),
                                    Icon = command.Icon,
                                    Execute = () => command.Execute(owner, field, context),
                                    Group = command.Group,
                                    Order = command.Order,
                                    CommandKey = command.Key,
                                    Disabled = availability.AvailabilityType == AvailabilityType.GreyedOut,
                                    DisabledReason = availability.GreyedOutReason,
                                };
                            menuEntries.Add(entry);
                        }
                    }
                }
            }
        }
        return [.. menuEntries];
    }

    /// <summary>
    /// As a record struct it compares by value on all three fields, which is what makes it usable
    /// as a dictionary key.
    /// </summary>
    private readonly record struct AvailabilityKey(string CommandKey, Guid ObjId, Guid InListFieldId);
}
