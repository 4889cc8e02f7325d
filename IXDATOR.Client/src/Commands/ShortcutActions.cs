using RalnoNia;

using IXDATOR.Ui;

namespace IXDATOR.Client.Commands;

/// <summary>
///     The catalog of shortcut-driven actions. Each action has a stable dotted id — section, then action — under
///     which user overrides are saved, so treat the id as a public API. Its default gestures are given here and apply
///     when the user has no saved override for the id.
/// </summary>
internal static class ShortcutActions {
	public static readonly ShortcutAction OpenCommandPalette = General(
		"OpenCommandPalette", Command.OpenCommandPalette, [Keys(Modifiers.Control, Key.P)]);

	public static readonly ShortcutAction CreateObject = General(
		"CreateObject", Command.CreateObject, [Keys(Modifiers.Control | Modifiers.Shift, Key.C)]);

	public static readonly ShortcutAction SearchObjects = General(
		"SearchObjects", Command.SearchObjects, [Keys(Modifiers.Control, Key.O)]);

	public static readonly ShortcutAction CloseActiveTab = General(
		"CloseActiveTab", Command.CloseActiveTab, [Keys(Modifiers.Control, Key.W)]);

	public static readonly ShortcutAction ReopenLastTab = General(
		"ReopenLastTab", Command.ReopenLastTab, [Keys(Modifiers.Control | Modifiers.Shift, Key.T)]);

	public static readonly ShortcutAction OpenNewTab = General(
		"OpenNewTab", Command.OpenNewTab, [Keys(Modifiers.Control, Key.T)]);

	public static readonly ShortcutAction NavigateForward = General(
		"NavigateForward", Command.NavigateForward, [Keys(Modifiers.Control | Modifiers.Shift, Key.Minus)]);

	public static readonly ShortcutAction NavigateBackwards = General(
		"NavigateBackwards", Command.NavigateBackwards, [Keys(Modifiers.Control, Key.Minus)]);

	public static readonly ShortcutAction NextTab = General(
		"NextTab", Command.NextTab, [Keys(Modifiers.Control, Key.Tab)], repeat: true);

	public static readonly ShortcutAction PreviousTab = General(
		"PreviousTab", Command.PreviousTab, [Keys(Modifiers.Control | Modifiers.Shift, Key.Tab)], repeat: true);

	public static readonly ShortcutAction FocusPanelLeft = General(
		"FocusPanelLeft", Command.FocusPanelLeft, [Keys(Modifiers.Alt, Key.ArrowLeft)], repeat: true);

	public static readonly ShortcutAction FocusPanelRight = General(
		"FocusPanelRight", Command.FocusPanelRight, [Keys(Modifiers.Alt, Key.ArrowRight)], repeat: true);

	public static readonly ShortcutAction FocusPanelUp = General(
		"FocusPanelUp", Command.FocusPanelUp, [Keys(Modifiers.Alt, Key.ArrowUp)], repeat: true);

	public static readonly ShortcutAction FocusPanelDown = General(
		"FocusPanelDown", Command.FocusPanelDown, [Keys(Modifiers.Alt, Key.ArrowDown)], repeat: true);

	public static readonly ShortcutAction Save = General(
		"Save", Command.Save, [Keys(Modifiers.Control, Key.S)]);

	public static readonly ShortcutAction ResetZoom = new ShortcutAction(
		"General.ResetZoom", "Reset zoom", ShortcutScope.General, [Keys(Modifiers.Control, Key.R)], Repeat: false, Command: null);

	public static readonly ShortcutAction FocusSearch = new ShortcutAction(
		"Search.FocusSearch", "Focus search", ShortcutScope.Search, [Keys(Modifiers.Control, Key.F)], Repeat: false, Command: null);

	public static readonly ShortcutAction NextResult = new ShortcutAction(
		"Search.NextResult", "Next result", ShortcutScope.Search, [Keys(Modifiers.None, Key.F3)], Repeat: true, Command: null);

	public static readonly ShortcutAction PreviousResult = new ShortcutAction(
		"Search.PreviousResult", "Previous result", ShortcutScope.Search, [Keys(Modifiers.Shift, Key.F3)], Repeat: true, Command: null);

	public static readonly ShortcutAction OpenResultInNewTab = new ShortcutAction(
		"Search.OpenResultInNewTab", "Open result in new tab", ShortcutScope.Search, [Keys(Modifiers.Control, Key.Enter)], Repeat: false, Command: null);

	public static readonly ShortcutAction TogglePreview = new ShortcutAction(
		"Table.TogglePreview", "Toggle preview", ShortcutScope.Table, [Keys(Modifiers.None, Key.Space)], Repeat: false, Command: null);

	/// <summary>Every action.</summary>
	public static readonly ShortcutAction[] All = [
		OpenCommandPalette, CreateObject, SearchObjects, CloseActiveTab, ReopenLastTab, OpenNewTab,
		NavigateForward, NavigateBackwards, NextTab, PreviousTab,
		FocusPanelLeft, FocusPanelRight, FocusPanelUp, FocusPanelDown,
		Save, ResetZoom,
		FocusSearch, NextResult, PreviousResult, OpenResultInNewTab,
		TogglePreview,
	];

	/// <summary>
	///     Two different actions conflict when they share a gesture and their scopes can be active together — the
	///     same scope, or either one General, since a General binding is live everywhere.
	/// </summary>
	public static bool Conflict(ShortcutAction a, Shortcut[] aShortcuts, ShortcutAction b, Shortcut[] bShortcuts) {
		if (a == b)
			return false;
		if (a.Scope != b.Scope && a.Scope != ShortcutScope.General && b.Scope != ShortcutScope.General)
			return false;
		foreach (var shortcut in aShortcuts)
			if (bShortcuts.Contains(shortcut))
				return true;
		return false;
	}

	/// <summary>The action wrapping a string command, matched by value. Null when no action wraps the command.</summary>
	public static ShortcutAction? ForCommand(Command command) {
		foreach (var action in All)
			if (action.Command is { } wrapped && wrapped.Equals(command))
				return action;
		return null;
	}

	/// <summary>A General-scope action wrapping a command: a window-level shortcut the command registry and palette display.</summary>
	private static ShortcutAction General(string id, Command command, Shortcut[] defaults, bool repeat = false)
		=> new(
			"General." + id, command.Id.ToString(), ShortcutScope.General, defaults, repeat, command);

	private static Shortcut Keys(Modifiers modifiers, RalnoNia.Key key)
		=> Shortcut.Create(modifiers, key);
}
