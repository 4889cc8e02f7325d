/*
 * Declares the fixed set of shortcut scopes and the record describing each bindable action, which
 * ties an action to one scope, its default chords, a hold-to-repeat flag and an optional command;
 * both are records, so instances compare by value.
 */
using IXDATOR.Ui;

namespace IXDATOR.Client.Commands;

/// <summary>
/// Known contexts a shortcut can live in. The same chord can resolve to
/// different actions in different scopes.
/// </summary>
sealed record ShortcutScope(string Id, string Name)
{
    /// <summary>Always active — app-wide shell shortcuts.</summary>
    public static readonly ShortcutScope General = new("General", "General");

    /// <summary>The search popup is open.</summary>
    public static readonly ShortcutScope Search = new("Search", "Search");

    /// <summary>The main table has focus.</summary>
    public static readonly ShortcutScope Table = new("Table", "Table");

    /// <summary>
    /// Static fields initialize in textual order, so this array must stay below the three scopes,
    /// or it would hold nulls.
    /// </summary>
    public static readonly ShortcutScope[] All = [General, Search, Table];
}

/// <summary>
/// A bindable action with its scope, its built-in default chords, whether it
/// repeats while the key is held, and an optional linked command.
/// </summary>
sealed record ShortcutAction(
    string Id,
    string Name,
    ShortcutScope Scope,
    Shortcut[] Defaults,
    bool Repeat = false,
    Command? Command = null);
