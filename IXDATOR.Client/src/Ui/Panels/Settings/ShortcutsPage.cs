/*
 * Draws a settings page that lists every shortcut action sorted by name and lets the user rebind
 * one row at a time. The list can be filtered by scope, by name text, by a pressed shortcut, and
 * to show only changed or only conflicting actions. Draw runs the toolbar before the list, and
 * each frame the toolbar scans all actions to build per-scope counts and the changed and conflict
 * badges. Clicking a row stores its id in _recordingId, and on later frames DrawRow hands that row
 * to Record. Record writes the new binding through Set and then clears the recording state.
 */
using System;
using System.Linq;
using IXDATOR.Client.Commands;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;

namespace IXDATOR.Client.Ui.Panels.Settings;

internal sealed class ShortcutsPage(ClientState clientState)
{
	private ClientState _clientState = clientState;
	/// <summary>
	/// Sorted once and case-insensitively, so both the list order and FindConflict's first-match
	/// order stay the same from frame to frame.
	/// </summary>
	private static readonly ShortcutAction[] SortedActions = ShortcutActions.All
		.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
		.ToArray();
	/// <summary>
	/// Stands for having no scope filter. It is only compared by reference, and _scope stores it as
	/// null.
	/// </summary>
	private static readonly ShortcutScope AllScopes = new("All", "All scopes");
	private static readonly ShortcutScope[] ScopeOptions = [AllScopes, .. ShortcutScope.All];
	/// <summary>
	/// Index 0 holds the total number of matches. The other indices follow ScopeOptions order and
	/// are found with Array.IndexOf.
	/// </summary>
	private readonly int[] _scopeCounts = new int[ScopeOptions.Length];
	/// <summary>
	/// Assigned once through ??=, so the dropdown receives the same delegate every frame.
	/// </summary>
	private Func<ShortcutScope, string> _scopeCount;
	private ShortcutScope _scope;
	private string _query = "";
	private Shortcut _queryShortcut;
	private bool _onlyChanged;
	private bool _onlyConflicts;
	/// <summary>
	/// Holds the id of the single row currently capturing keys, or null when no row is recording.
	/// </summary>
	private string _recordingId;

	private ShortcutBindings Bindings => _clientState.Shortcuts;

	private bool IsChanged(ShortcutAction action)
	{
		return !Bindings.Get(action).AsSpan().SequenceEqual(action.Defaults);
	}

	/// <summary>
	/// The scan includes action itself, so Conflict decides whether pairing an action with itself
	/// counts. Null means no other action clashes.
	/// </summary>
	private ShortcutAction FindConflict(ShortcutAction action)
	{
		var shortcuts = Bindings.Get(action);
		foreach (var other in SortedActions)
		{
			if (ShortcutActions.Conflict(action, shortcuts, other, Bindings.Get(other)))
			{
				return other;
			}
		}
		return null;
	}

	/// <summary>
	/// Both tests must pass. An empty query matches every name, and the shortcut test applies only
	/// when a search shortcut has been set.
	/// </summary>
	private bool MatchesSearch(ShortcutAction action)
	{
		return action.Name.Contains(_query, StringComparison.OrdinalIgnoreCase) &&
			(_queryShortcut.IsNone() || Bindings.Get(action).Contains(_queryShortcut));
	}

	private void Set(ShortcutAction action, Shortcut[] shortcuts)
	{
		Bindings.Set(_clientState.SettingsManager, action, shortcuts);
	}

	public void Draw(Gui gui)
	{
		using var root = gui.Node().Width(Size.Expand()).MaxWidth(620).Height(Size.Expand()).Gap(10f).Enter();
		DrawToolbar(gui);
		DrawList(gui);
	}

	private void DrawToolbar(Gui gui)
	{
		using var toolbar = gui.Node().Width(Size.Expand()).FlowX().Gap(6f).ContentAlignY(0.5f).Enter();
		DrawScopeMenu(gui);
		DrawSearch(gui);
		// These totals ignore every filter, so the badges always reflect all actions. Calling
		// FindConflict per action makes this pass scale with the square of the action count on
		// every frame.
		var changed = 0;
		var conflicts = 0;
		foreach (var action in SortedActions)
		{
			if (IsChanged(action))
			{
				changed++;
			}
			if (FindConflict(action) != null)
			{
				conflicts++;
			}
		}
		if (GuiControls.IconButton(gui, Icons.Edit, "Only changed shortcuts", 22f, toggled: _onlyChanged, badge: changed))
		{
			_onlyChanged = !_onlyChanged;
		}
		if (GuiControls.IconButton(gui, Icons.Warning, "Only conflicting shortcuts", 22f, toggled: _onlyConflicts, badge: conflicts))
		{
			_onlyConflicts = !_onlyConflicts;
		}
	}

	private void DrawScopeMenu(Gui gui)
	{
		// Cleared each frame. Counts reflect only the search, not the chosen scope, so picking a
		// scope never zeroes the others. Example: if 3 actions match and 2 of them are in scope A,
		// entry 0 holds 3 and A's entry holds 2.
		Array.Clear(_scopeCounts);
		foreach (var action in SortedActions)
		{
			if (MatchesSearch(action))
			{
				_scopeCounts[0]++;
				_scopeCounts[Array.IndexOf(ScopeOptions, action.Scope)]++;
			}
		}
		var scope = gui.DropDown(
			_scope ?? AllScopes,
			ScopeOptions,
			static x => x.Name,
			new GuiControls.DropDownOptions()
			{
				MinWidth = 140f,
				Filter = GuiControls.DropDownFilterMode.Always
			},
			toGroup: static x => x == AllScopes ? 0 : 1,
			toDetail: _scopeCount ??= ScopeCount
		);
		if (scope.Changed)
		{
			// Storing null for AllScopes lets DrawList's null check skip scope filtering.
			_scope = scope.Value == AllScopes ? null : scope.Value;
		}
	}

	private string ScopeCount(ShortcutScope scope)
	{
		return _scopeCounts[Array.IndexOf(ScopeOptions, scope)].ToString();
	}

	private void DrawSearch(Gui gui)
	{
		_query = gui.TextInput(_query, new()
		{
			Icon = Icons.Search,
			Placeholder = "Search actions",
			Width = Size.Expand(),
			MinWidth = 120f
		});
		var query = ShortcutControls.ShortcutInput(gui, _queryShortcut, "Press shortcut");
		if (query.Changed)
		{
			_queryShortcut = query.Value;
			// Only a real shortcut is passed to Bindings.Consume; clearing the search shortcut is
			// not.
			if (!query.Value.IsNone())
			{
				Bindings.Consume(query.Value);
			}
		}
	}

	private void DrawList(Gui gui)
	{
		var list = gui.Node().Width(Size.Expand()).MaxHeight(Size.Expand()).MarginTop(4f);
		using var view = gui.EnterScrollView(list);
		var drawn = false;
		foreach (var action in SortedActions)
		{
			if (_scope != null && action.Scope != _scope)
			{
				continue;
			}
			if (!MatchesSearch(action))
			{
				continue;
			}
			if (_onlyChanged && !IsChanged(action))
			{
				continue;
			}
			// Computed for every row that passes the earlier filters, because DrawRow uses it for
			// the warning text and yellow styling.
			var conflict = FindConflict(action);
			if (_onlyConflicts && conflict == null)
			{
				continue;
			}
			DrawRow(gui, action, conflict);
			drawn = true;
		}
		if (!drawn)
		{
			gui.SetTextSize(13f);
			gui.SetTextColor(Colors.Gray7);
			gui.DrawText("No shortcuts match");
		}
	}

	private void DrawRow(Gui gui, ShortcutAction action, ShortcutAction conflict)
	{
		// Keying the data scope by action id keeps each row's interaction state separate.
		using var scopeData = gui.EnterDataScope(action.Id);
		using var row = gui.Node().Width(Size.Expand()).MinHeight(32f).FlowX().Gap(12f).ContentAlignY(0.5f).Padding(8f, 8f, 5f, 5f).Enter();
		var interactable = gui.CurrentNode.GetInteractable().MakeFocusable(Interactions.PointerDown);
		var recording = _recordingId == action.Id;
		var hover = interactable.OnHover();
		var changed = IsChanged(action);
		if (recording)
		{
			gui.DrawSdBackgroundRect(4f).SolidColor(Colors.Blue13);
		}
		else if (hover)
		{
			gui.DrawSdBackgroundRect(4f).SolidColor(Colors.Gray13);
		}
		// Recording is checked before the click, so clicking a row that is already recording does
		// not restart it.
		if (recording)
		{
			Record(gui, action, interactable);
		}
		else if (interactable.OnClick())
		{
			_recordingId = action.Id;
		}
		using (gui.Node().Width(Size.Expand()).FlowX().Gap(8f).ContentAlignY(0.5f).Enter())
		{
			gui.SetTextSize(13f);
			gui.SetTextColor(Colors.Gray2);
			gui.DrawText(action.Name);
			gui.SetTextSize(12f);
			gui.SetTextColor(Colors.Gray8);
			gui.DrawText(action.Scope.Name);
		}
		using (gui.Node().FlowX().Gap(4f).ContentAlignY(0.5f).Enter())
		{
			gui.SetTextSize(12f);
			gui.SetWordWrap(WordWrap.Word);
			if (recording)
			{
				gui.SetTextColor(Colors.Gray7);
				gui.DrawText("Press the new keys · Esc cancels · Backspace clears");
			}
			else if (conflict != null)
			{
				gui.DrawIcon(Icons.Warning, 12f);
				gui.SetTextColor(Colors.Yellow1);
				gui.DrawText("Also " + conflict.Name);
				if (changed)
				{
					gui.SetTextColor(Colors.Gray7);
					gui.DrawText(" · ");
					DrawResetLink(gui, action);
				}
			}
			else if (changed)
			{
				gui.SetTextColor(Colors.Gray7);
				gui.DrawText("Was " + DescribeDefaults(action) + " · ");
				DrawResetLink(gui, action);
			}
			else if (hover)
			{
				gui.SetTextColor(Colors.Gray7);
				gui.DrawText("Click to change");
			}
		}
		using (gui.Node().FlowX().Gap(4f).ContentAlignY(0.5f).Enter())
		{
			if (recording)
			{
				ShortcutControls.DrawHeldKeys(gui);
				// Leaving early still disposes the using blocks, so every entered node is closed.
				return;
			}
			var shortcuts = Bindings.Get(action);
			if (shortcuts is { Length: > 0 })
			{
				(PgColor fill, PgColor border, PgColor text) style = conflict != null
					? (Colors.Yellow10, Colors.Yellow1, Colors.Yellow1)
					: !changed
						? (Colors.Gray13, Colors.Gray4, Colors.Gray4)
						: (Colors.Blue12, Colors.Blue2, Colors.Blue2);
				foreach (var shortcut in shortcuts)
				{
					ShortcutControls.DrawKeys(gui, shortcut, style.fill, style.text);
				}
			}
			else
			{
				gui.SetTextSize(12f);
				gui.SetTextColor(Colors.Gray8);
				gui.DrawText("Not assigned");
			}
		}
	}

	private void DrawResetLink(Gui gui, ShortcutAction action)
	{
		using var link = gui.Node().Enter();
		var interactable = gui.CurrentNode.GetInteractable();
		if (interactable.OnHover())
		{
			gui.SetCursor(PgCursor.Pointer);
		}
		gui.SetTextColor(Colors.Blue2);
		gui.DrawText("Reset");
		if (interactable.OnClick())
		{
			// Restores the defaults, which also clears the changed marker on later frames.
			Set(action, action.Defaults);
		}
	}

	/// <summary>
	/// Checks run in order: Escape cancels without change, Backspace sets an empty binding, a
	/// captured shortcut replaces all bindings with that single one, and a left click outside the
	/// row cancels. Every exit path resets _recordingId.
	/// </summary>
	private void Record(Gui gui, ShortcutAction action, Interactable row)
	{
		if (gui.Input.OnKeyDown(Key.Escape))
		{
			_recordingId = null;
			return;
		}
		if (gui.Input.OnKeyDown(Key.Backspace))
		{
			Set(action, []);
			_recordingId = null;
			return;
		}
		if (ShortcutControls.TryCapture(gui, out var shortcut))
		{
			Bindings.Consume(shortcut);
			Set(action, [shortcut]);
			_recordingId = null;
			return;
		}
		if (gui.Input.OnMouseDown(MouseButtons.Left) && !row.OnHover())
		{
			_recordingId = null;
		}
	}

	private static string DescribeDefaults(ShortcutAction action)
	{
		// Example: empty defaults turn the hint into "Was not assigned · ", and two defaults
		// appear joined with a comma.
		if (action.Defaults.Length == 0)
		{
			return "not assigned";
		}
		return string.Join(", ", action.Defaults.Select(ShortcutControls.Describe));
	}
}
