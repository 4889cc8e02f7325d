using System.Text.Json;
using IXDATOR.Ui;
using RalnoNia;
using IXDATOR.Client.App;
using IXDATOR.Client.Session;

namespace IXDATOR.Client.Commands;

/// <summary>
///     The user's shortcut overrides, persisted as one setting, and the lookups the UI queries every frame: gathering
///     gestures with <see cref="IsInvoked" /> and displaying them with <see cref="Primary(ShortcutAction)" />. Both resolve through
///     <see cref="Get" />: the saved override, else the action's default.
/// </summary>
internal sealed class ShortcutBindings {
	/// <summary>
	///     The user's whole map — actionId to gestures — as one JSON document.
	/// </summary>
	private const string SettingKey = "Shortcuts";

	/// <summary>Only the ids the user changed — an absent id means its default.</summary>
	private Dictionary<string, Shortcut[]> _overrides = new();

	/// <summary>The overrides, by action id. Empty until loaded or set.</summary>
	public IReadOnlyDictionary<string, Shortcut[]> Overrides => _overrides;

	/// <summary>The gestures bound to an action — the saved override, else the action's default.</summary>
	public Shortcut[] Get(ShortcutAction action)
		=> _overrides.TryGetValue(action.Id, out var shortcuts) ? shortcuts : action.Defaults;

	/// <summary>The action's first gesture, or none — the one <c>ShortcutLabel</c> displays.</summary>
	public Shortcut Primary(ShortcutAction action)
		=> Get(action) is [var first, ..] ? first : default;

	/// <summary>The primary gesture for a string command — the one the command registry displays. None when no action wraps it.</summary>
	public Shortcut Primary(Command command)
		=> ShortcutActions.ForCommand(command) is { } action ? Primary(action) : default;

	private readonly List<Shortcut> _consumed = [];

	/// <summary>
	///     Starts a gathering pass. One pass spans the whole frame — every registration screen and the gestures not owned
	///     by a screen — so a gesture is attributed once, to whichever registration reaches it first.
	/// </summary>
	public void BeginPass()
		=> _consumed.Clear();

	/// <summary>Marks a gesture as spoken for. Registration uses this to hand a modified event to its own channel.</summary>
	public void Consume(Shortcut shortcut)
		=> _consumed.Add(shortcut);

	/// <summary>Whether the action fires this frame: one of its gestures, pressed now. Claims the gesture: the same key must not invoke the same action twice in one pass.</summary>
	public bool IsInvoked(Gui gui, ShortcutAction action) {
		foreach (var shortcut in Get(action))
			if (!_consumed.Contains(shortcut) && IsPressed(gui, shortcut, action.Repeat)) {
				_consumed.Add(shortcut);
				return true;
			}
		return false;
	}

	/// <summary>The modifiers held this frame, as one flag set.</summary>
	public static Modifiers HeldModifiers(Gui gui) {
		var input = gui.Input;
		var modifiers = Modifiers.None;
		if (input.OnControlHold())
			modifiers |= Modifiers.Control;
		if (input.OnShiftHold())
			modifiers |= Modifiers.Shift;
		if (input.OnAltHold())
			modifiers |= Modifiers.Alt;
		return modifiers;
	}

	private static bool IsPressed(Gui gui, Shortcut shortcut, bool repeat) {
		// Exact modifier match: a gesture that wants Control must not fire on Control+Shift, since the full-chord case is
		// a different action.
		if (HeldModifiers(gui) != shortcut.Modifiers)
			return false;
		// A key with neither Control nor Alt must not steal text from a focused input. Function keys stay live: nothing types them.
		if (gui.State.TextInputActive && (shortcut.Modifiers & (Modifiers.Alt | Modifiers.Control)) == 0 && !IsFunctionKey(shortcut.Key))
			return false;
		return repeat ? gui.Input.OnKeyDownWithRepeat(shortcut.Key) : gui.Input.OnKeyDown(shortcut.Key);
	}

	/// <summary>True for F1..F24, which nothing types and which therefore may bind with no modifier.</summary>
	public static bool IsFunctionKey(RalnoNia.Key key)
		=> key >= RalnoNia.Key.F1 && key <= RalnoNia.Key.F24;

	/// <summary>Replaces the overrides with the persisted map, ignoring gestures that no longer parse.</summary>
	public void Load(SettingsManager settings) {
		_overrides = new();
		var json = settings.Get(SettingKey);
		if (json is null)
			return;
		var document = JsonSerializer.Deserialize(json, ClientJsonContext.Default.DictionaryStringStringArray)
			?? new Dictionary<string, string[]>();
		foreach (var (actionId, gestures) in document) {
			var parsed = new List<Shortcut>();
			foreach (var gesture in gestures)
				if (Shortcut.TryParse(gesture, out var shortcut))
					parsed.Add(shortcut);
			_overrides[actionId] = parsed.ToArray();
		}
	}

	/// <summary>Records an action's bindings: overridden when they differ from the default, removed when they match it.</summary>
	public void Set(SettingsManager settings, ShortcutAction action, Shortcut[] shortcuts) {
		if (shortcuts.AsSpan().SequenceEqual(action.Defaults))
			_overrides.Remove(action.Id);
		else
			_overrides[action.Id] = shortcuts;
		var document = _overrides.ToDictionary(
			x => x.Key, x => x.Value.Select(shortcut => shortcut.ToString()).ToArray());
		settings.Set(SettingKey, JsonSerializer.Serialize(document, ClientJsonContext.Default.DictionaryStringStringArray));
	}
}
