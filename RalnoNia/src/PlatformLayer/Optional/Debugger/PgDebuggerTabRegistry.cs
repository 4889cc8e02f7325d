/*
 * The debugger's tabs: one record per built-in view, in sidebar order, with its icon, name and
 * shortcut, whether it is open, and which one has focus. Built-in tab ids are the values of
 * PgDebuggerBuiltInTab, so an id of zero (None) is invalid.
 */
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

/// <summary>
/// Id is the BuiltIn value cast to uint, so a record can be found by either one.
/// </summary>
public struct PgDebuggerTabRecord
{
    public PgDebuggerTabId Id;
    public PgDebuggerBuiltInTab BuiltIn;
    public DebuggerIcon Icon;
    public TagId Name;
    public TagId Shortcut;
    public bool IsOpen;
}

/// <summary>
/// Ids built by the same cast that Add uses, so Find and Focus accept these values directly.
/// </summary>
public static class PgDebuggerBuiltInTabs
{
    public static readonly PgDebuggerTabId Profiler = new((uint)PgDebuggerBuiltInTab.Profiler);
    public static readonly PgDebuggerTabId Layout = new((uint)PgDebuggerBuiltInTab.Layout);
    public static readonly PgDebuggerTabId FrameOutput = new((uint)PgDebuggerBuiltInTab.FrameOutput);
    public static readonly PgDebuggerTabId Input = new((uint)PgDebuggerBuiltInTab.Input);
    public static readonly PgDebuggerTabId Interactables = new((uint)PgDebuggerBuiltInTab.Interactables);
    public static readonly PgDebuggerTabId Text = new((uint)PgDebuggerBuiltInTab.Text);
    public static readonly PgDebuggerTabId Pass = new((uint)PgDebuggerBuiltInTab.Pass);
    public static readonly PgDebuggerTabId DataScopes = new((uint)PgDebuggerBuiltInTab.DataScopes);
    public static readonly PgDebuggerTabId Issues = new((uint)PgDebuggerBuiltInTab.Issues);
    public static readonly PgDebuggerTabId Memory = new((uint)PgDebuggerBuiltInTab.Memory);
    public static readonly PgDebuggerTabId Resources = new((uint)PgDebuggerBuiltInTab.Resources);
    public static readonly PgDebuggerTabId State = new((uint)PgDebuggerBuiltInTab.State);
    public static readonly PgDebuggerTabId Config = new((uint)PgDebuggerBuiltInTab.Config);
}

public unsafe struct PgDebuggerTabRegistry : IDisposable
{
    /// <summary>
    /// Insertion order is the sidebar order; the registry owns this list and Dispose releases it.
    /// </summary>
    public ArenaList<PgDebuggerTabRecord> Records;
    public PgDebuggerTabId FocusedId;

    public static PgDebuggerTabRegistry Create(AllocationContext allocator)
    {
        // Room for 16 records to start; Create adds 13.
        var registry = new PgDebuggerTabRegistry { Records = ArenaList<PgDebuggerTabRecord>.Create(allocator, 16) };
        registry.Add(PgDebuggerBuiltInTab.Layout, DebuggerIcon.List, "Layout", "Ctrl+1");
        registry.Add(PgDebuggerBuiltInTab.Profiler, DebuggerIcon.ChartArea, "Profiler", "Ctrl+2");
        registry.Add(PgDebuggerBuiltInTab.Input, DebuggerIcon.Keyboard, "Input", "Ctrl+3");
        registry.Add(PgDebuggerBuiltInTab.Interactables, DebuggerIcon.HandPointer, "Interactables", "Ctrl+4");
        registry.Add(PgDebuggerBuiltInTab.Text, DebuggerIcon.Font, "Text", "Ctrl+5");
        registry.Add(PgDebuggerBuiltInTab.Pass, DebuggerIcon.ArrowsUpDown, "Passes", "Ctrl+6");
        registry.Add(PgDebuggerBuiltInTab.Issues, DebuggerIcon.Cursor, "Issues", "Ctrl+7");
        registry.Add(PgDebuggerBuiltInTab.Memory, DebuggerIcon.Database, "Memory", "Ctrl+8");
        registry.Add(PgDebuggerBuiltInTab.Resources, DebuggerIcon.Palette, "Resources", "Ctrl+9");
        // Frame output is the only tab with an empty shortcut; Data scopes and State use
        // Ctrl+Shift, and Config uses Ctrl+0.
        registry.Add(PgDebuggerBuiltInTab.FrameOutput, DebuggerIcon.Shapes, "Frame output", "");
        registry.Add(PgDebuggerBuiltInTab.DataScopes, DebuggerIcon.Database, "Data scopes", "Ctrl+Shift+7");
        registry.Add(PgDebuggerBuiltInTab.State, DebuggerIcon.Mouse, "State", "Ctrl+Shift+8");
        registry.Add(PgDebuggerBuiltInTab.Config, DebuggerIcon.Gear, "Config", "Ctrl+0");
        // Layout has focus at start. It can take focus because Add opens every tab.
        registry.FocusedId = PgDebuggerBuiltInTabs.Layout;
        return registry;
    }

    /// <summary>
    /// Every tab starts open. Nothing checks for duplicates; a repeated id would be found only
    /// through its first record.
    /// </summary>
    void Add(PgDebuggerBuiltInTab builtIn, DebuggerIcon icon, string name, string shortcut)
    {
        Records.Add(new PgDebuggerTabRecord
        {
            Id = new PgDebuggerTabId((uint)builtIn),
            BuiltIn = builtIn,
            Icon = icon,
            Name = (TagId)name,
            Shortcut = (TagId)shortcut,
            IsOpen = true,
        });
    }

    /// <summary>The record of the tab, or null when no tab has that id.</summary>
    public PgDebuggerTabRecord* Find(PgDebuggerTabId id)
    {
        // A linear scan that returns a pointer into Records, so a change to the record through it
        // changes the registry itself. The pointer must not be used after Dispose.
        for (long i = 0; i < Records.Count; i++)
        {
            if (Records[i].Id == id)
                return Records.GetPtr(i);
        }
        return null;
    }

    /// <summary>
    /// An unknown id is ignored; opening a tab does not give it focus, so Focus must be called
    /// after Open.
    /// </summary>
    public void Open(PgDebuggerTabId id)
    {
        var record = Find(id);
        if (record is not null)
            record->IsOpen = true;
    }

    /// <summary>Focuses an open tab; a closed or unknown tab leaves the focus as it is.</summary>
    public void Focus(PgDebuggerTabId id)
    {
        var record = Find(id);
        if (record is not null && record->IsOpen)
            FocusedId = id;
    }

    /// <summary>
    /// Any pointer that Find returned is no longer valid after this call.
    /// </summary>
    public void Dispose() => Records.Dispose();
}
