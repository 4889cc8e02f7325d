/*
 * The state of an input relay and its queue: events are queued from the platform thread under the
 * relay's lock (text is copied into the relay's own buffer) and dispatched on the gui thread by
 * DispatchEvents. Registered guis are kept sorted by descending z-index; a gui that is disposed
 * removes itself.
 */
using System.Numerics;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional;

public unsafe struct GuiInputRelayInternals
{
	public AllocationContext Allocator;
	public SimpleSpinLock Lock;
	public ArenaList<GuiInputEntry> RegisteredGuis;
	public ArenaQueue<InputEvent> InputQueue;
	public LinearChunkAllocator PendingTextBytes;
	public GuiEvents.MethodPointerList<Gui, InputEvent> OnEventDispatched;
	public ArenaList<InputEventFilter> InputEventFilters;
	public long FocusedGuiIndex;
	public Vector2 LatestMousePosition;
}

public unsafe partial struct GuiInputRelay
{
	public GuiInputRelayInternals* Ptr;

	public void Enqueue(InputEvent e)
	{
		Ptr->Lock.Claim();
		try
		{
			if (e.Type == InputEvent.InputEventType.TextInput && e.TextInput.String.Bytes.Count > 0)
			{
				var bytes = e.TextInput.String.Bytes;
				var copy = new View<byte>(Ptr->PendingTextBytes.Push(bytes.Count), bytes.Count);
				bytes.CopyTo(copy);
				e.TextInput.String = new StringView(copy, e.TextInput.String.Encoding);
			}
			Ptr->InputQueue.Enqueue(e);
		}
		finally
		{
			Ptr->Lock.Release();
		}
	}

	/// <summary>
	/// Hands the queued events to the guis; each gui sees them in its next frame. A button's or key's release
	/// queued after its press stays queued for the frame after, so a queued click or key stroke is a press and then a release.
	/// </summary>
	public void DispatchEvents()
	{
		Ptr->Lock.Claim();
		try
		{
			MouseButtons pressed = 0;
			Span<Key> keysDown = stackalloc Key[16];
			var keyCount = 0;
			while (Ptr->InputQueue.Count > 0)
			{
				var e = Ptr->InputQueue.Items[Ptr->InputQueue.Head];
				if (e.Type == InputEvent.InputEventType.MouseButtonUp && (pressed & e.Button) != 0
					|| e.Type == InputEvent.InputEventType.KeyUp && keysDown[..keyCount].Contains(e.Key))
					break;
				if (e.Type == InputEvent.InputEventType.MouseButtonDown)
					pressed |= e.Button;
				if (e.Type == InputEvent.InputEventType.KeyDown && keyCount < keysDown.Length)
					keysDown[keyCount++] = e.Key;
				Ptr->InputQueue.Dequeue();
				DispatchSingleEventLocked(e);
			}
			if (Ptr->InputQueue.Count == 0)
				Ptr->PendingTextBytes.ResetAndMaybeCompact(LinearChunkAllocator.CompactionMemoryInitialization.DontInitializeMemory, 64);
		}
		finally
		{
			Ptr->Lock.Release();
		}
	}

	public void AddGui(Gui gui, int zIndex = 0)
	{
		Ptr->Lock.Claim();
		try
		{
			var focusedGui = GetFocusedGuiLocked(Ptr);
			Ptr->RegisteredGuis.Add(new GuiInputEntry { Gui = gui, ZIndex = zIndex });
			gui.InternalData.Events.DisposeGui.Add(&OnRegisteredGuiDisposed, (ulong)Ptr);
			SortNotThreadsafe(focusedGui);
		}
		finally
		{
			Ptr->Lock.Release();
		}
	}

	public void RemoveGui(Gui gui)
	{
		Ptr->Lock.Claim();
		try
		{
			RemoveGuiLocked(Ptr, gui, detachDisposeListener: true, removeAll: true);
		}
		finally
		{
			Ptr->Lock.Release();
		}
	}

	static void OnRegisteredGuiDisposed(Gui gui, ulong userData)
	{
		var ptr = (GuiInputRelayInternals*)userData;
		ptr->Lock.Claim();
		try
		{
			RemoveGuiLocked(ptr, gui, detachDisposeListener: false, removeAll: true);
		}
		finally
		{
			ptr->Lock.Release();
		}
	}

	public Gui GetFocusedGui()
	{
		Ptr->Lock.Claim();
		try
		{
			return GetFocusedGuiLocked(Ptr);
		}
		finally
		{
			Ptr->Lock.Release();
		}
	}

	/// <summary>
	/// The cursor that the focused gui asks for.
	/// </summary>
	public PgCursor GetCursor()
	{
		var gui = GetFocusedGui();
		return gui.IsAllocated ? gui.State.Cursor : PgCursor.Pointer;
	}

	public void AddOnEventDispatched(delegate*<Gui, InputEvent, ulong, void> function, ulong userData) => Ptr->OnEventDispatched.Add(function, userData);

	public void RemoveOnEventDispatched(delegate*<Gui, InputEvent, ulong, void> function, ulong userData) => Ptr->OnEventDispatched.Remove(function, userData);

	public void AddInputEventFilter(delegate*<Gui, InputEvent, ulong, bool> function, ulong userData)
		=> Ptr->InputEventFilters.Add(new InputEventFilter { Callback = function, UserData = userData });

	public void RemoveInputEventFilter(delegate*<Gui, InputEvent, ulong, bool> function, ulong userData)
	{
		for (var i = 0; i < Ptr->InputEventFilters.Count; i++)
		{
			if (Ptr->InputEventFilters[i].Callback != function || Ptr->InputEventFilters[i].UserData != userData) continue;
			Ptr->InputEventFilters.RemoveAt(i);
			return;
		}
	}

	bool ShouldSuppressEvent(Gui gui, InputEvent e)
	{
		for (var i = 0; i < Ptr->InputEventFilters.Count; i++)
		{
			var filter = Ptr->InputEventFilters[i];
			if (filter.Callback(gui, e, filter.UserData)) return true;
		}
		return false;
	}
}
