using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;

namespace RalnoNia.PlatformLayer.Optional;

/// <summary>
/// Routes a single source of raw input events (keyboard, mouse, joystick, text) to every
/// registered <see cref="RalnoNia.Gui"/> instance. Input events are queued via the enqueue
/// methods and later dispatched onto the registered Guis. Mouse-button-down and scroll events
/// move focus to the topmost Gui under the cursor; cursor moves and joystick resets reach
/// every Gui, all other events only the focused one.
/// </summary>
public unsafe partial struct GuiInputRelay : IDisposable
{
	/// <summary>Registers a <paramref name="gui"/> at the given <paramref name="zIndex"/>; shorthand for <see cref="Create(AllocationContext)"/> followed by <see cref="AddGui(Gui,int)"/>.</summary>
	public static GuiInputRelay Create(AllocationContext allocator, Gui gui, int zIndex = 0)
	{
		GuiInputRelayInternals* ptr = allocator.AllocZeroed<GuiInputRelayInternals>();
		ptr->Allocator = allocator;
		ptr->RegisteredGuis = ArenaList<GuiInputEntry>.Create(allocator, 0);
		ptr->InputQueue = ArenaQueue<InputEvent>.Create(allocator, 0);
		ptr->PendingTextBytes = LinearChunkAllocator.Create(allocator, 64);
		ptr->OnEventDispatched.Init(allocator);
		ptr->InputEventFilters = ArenaList<InputEventFilter>.Create(allocator, 0);
		ptr->FocusedGuiIndex = -1;
		ptr->LatestMousePosition = Vector2.Zero;
		GuiInputRelay relay = new GuiInputRelay { Ptr = ptr };
		relay.AddGui(gui, zIndex);
		return relay;
	}

	/// <summary>Creates a relay with no registered Guis; Guis with higher z-indexes sort first and receive input ahead of lower ones.</summary>
	public static GuiInputRelay Create(AllocationContext allocator)
	{
		GuiInputRelayInternals* ptr = allocator.AllocZeroed<GuiInputRelayInternals>();
		ptr->Allocator = allocator;
		ptr->RegisteredGuis = ArenaList<GuiInputEntry>.Create(allocator, 0);
		ptr->InputQueue = ArenaQueue<InputEvent>.Create(allocator, 0);
		ptr->PendingTextBytes = LinearChunkAllocator.Create(allocator, 64);
		ptr->OnEventDispatched.Init(allocator);
		ptr->InputEventFilters = ArenaList<InputEventFilter>.Create(allocator, 0);
		ptr->FocusedGuiIndex = -1;
		ptr->LatestMousePosition = Vector2.Zero;
		return new GuiInputRelay { Ptr = ptr };
	}

	/// <summary>
	/// Queues a text input event that copies <paramref name="data"/> into a buffer owned by this
	/// relay, so the caller does not need to keep <paramref name="data"/> alive any longer.
	/// </summary>
	public void EnqueueCopyTextInput(View<byte> data, TextEncoding encoding) => Enqueue(InputEvent.CreateTextInput(new StringView(data, encoding)));

	/// <summary>
	/// Convenience for raw native platform callbacks: queues the UTF-8 string at
	/// <paramref name="nullTerminatedUtf8"/> (terminated by a zero byte) as copied-text input.
	/// Does nothing if <paramref name="nullTerminatedUtf8"/> is null or the string is empty.
	/// </summary>
	public void EnqueueCopyUtf8TextInput(byte* nullTerminatedUtf8)
	{
		if (nullTerminatedUtf8 == null)
		{
			return;
		}
		int length = 0;
		while (nullTerminatedUtf8[length] != 0)
		{
			length++;
		}
		if (length > 0)
		{
			EnqueueCopyTextInput(new View<byte>(nullTerminatedUtf8, length), TextEncoding.Utf8);
		}
	}

	/// <summary>
	/// Convenience for queueing a single UTF-16 character as copied-text input; encodes <paramref name="c"/>
	/// via its machine representation and queues it as a copied UTF-16 text slice.
	/// </summary>
	public void EnqueueChar(char c)
	{
		byte* ptr = (byte*)&c;
		EnqueueCopyTextInput(new View<byte>(ptr, sizeof(char)), TextEncoding.Utf16);
	}

	/// <summary>
	/// Dispatches a single queued event to the appropriate Gui(s): must be called with the
	/// relay's lock held. On mouse-button-down/scroll events, focus moves to the first Gui that
	/// contains the cursor and has an interactable under it, otherwise to the first Gui that
	/// contains the cursor. Cursor moves and joystick resets go to every Gui; all other events
	/// go to the focused Gui.
	/// </summary>
	private void DispatchSingleEventLocked(InputEvent e)
	{
		if (e.Type == InputEvent.InputEventType.SetCursorPosition)
		{
			Ptr->LatestMousePosition = e.Position;
		}

		if (e.Type == InputEvent.InputEventType.MouseButtonDown || e.Type == InputEvent.InputEventType.MouseScroll)
		{
			for (long i = 0; i < Ptr->RegisteredGuis.Count; i++)
			{
				ref GuiInputEntry entry = ref Ptr->RegisteredGuis[i];
				if (entry.Gui.Rect.Contains(Ptr->LatestMousePosition) && entry.Gui.InternalData.InteractableSystem.FindInteractableAtPoint(Ptr->LatestMousePosition, Interactions.AllPointerInteractionEvents, out _))
				{
					Ptr->FocusedGuiIndex = i;
					break;
				}
			}
			if (Ptr->FocusedGuiIndex < 0 || Ptr->FocusedGuiIndex >= Ptr->RegisteredGuis.Count || !Ptr->RegisteredGuis[Ptr->FocusedGuiIndex].Gui.Rect.Contains(Ptr->LatestMousePosition))
			{
				for (long i = 0; i < Ptr->RegisteredGuis.Count; i++)
				{
					if (Ptr->RegisteredGuis[i].Gui.Rect.Contains(Ptr->LatestMousePosition))
					{
						Ptr->FocusedGuiIndex = i;
						break;
					}
				}
			}
		}

		if (Ptr->FocusedGuiIndex < 0 && Ptr->RegisteredGuis.Count > 0)
		{
			Ptr->FocusedGuiIndex = 0;
		}

		if (e.Type == InputEvent.InputEventType.SetCursorPosition || e.Type == InputEvent.InputEventType.JoystickInputCleared)
		{
			for (long i = 0; i < Ptr->RegisteredGuis.Count; i++)
			{
				ref GuiInputEntry entry = ref Ptr->RegisteredGuis[i];
				DispatchToGuiUnlessFiltered(entry.Gui, e);
			}
			return;
		}

		if (Ptr->FocusedGuiIndex >= 0 && Ptr->FocusedGuiIndex < Ptr->RegisteredGuis.Count)
		{
			ref GuiInputEntry focusedEntry = ref Ptr->RegisteredGuis[Ptr->FocusedGuiIndex];
			DispatchToGuiUnlessFiltered(focusedEntry.Gui, e);
		}
	}

	/// <summary>
	/// Schedules <paramref name="e"/> on the <paramref name="gui"/>'s input devices for the next
	/// frame unless it is suppressed, then notifies the dispatch listeners.
	/// </summary>
	private void DispatchToGuiUnlessFiltered(Gui gui, InputEvent e)
	{
		if (ShouldSuppressEvent(gui, e))
		{
			return;
		}

		gui.Input.Devices.ScheduleInputEventForNextFrame(e);
		Ptr->OnEventDispatched.Invoke(gui, e);
	}

	/// <summary>
	/// Removes <paramref name="gui"/> from the registered Guis (every registration when
	/// <paramref name="removeAll"/> is set, otherwise only the last one), then re-sorts while
	/// keeping the previously focused Gui focused if it is still registered.
	/// </summary>
	private static void RemoveGuiLocked(GuiInputRelayInternals* ptr, Gui gui, bool detachDisposeListener, bool removeAll)
	{
		Gui focusedGui = GetFocusedGuiLocked(ptr);
		bool removedAny = false;
		for (long i = ptr->RegisteredGuis.Count - 1; i >= 0; i--)
		{
			ref GuiInputEntry entry = ref ptr->RegisteredGuis[i];
			if (entry.Gui != gui)
			{
				continue;
			}

			if (detachDisposeListener && entry.Gui.IsAllocated)
			{
				entry.Gui.InternalData.Events.DisposeGui.Remove(&OnRegisteredGuiDisposed, (ulong)ptr);
			}
			ptr->RegisteredGuis.SwapWithLastAndPop(i);
			removedAny = true;
			if (!removeAll)
			{
				break;
			}
		}

		if (!removedAny)
		{
			return;
		}

		if (focusedGui.IsAllocated && !HasRegisteredGuiLocked(ptr, focusedGui))
		{
			focusedGui = default;
		}
		SortNotThreadsafe(ptr, focusedGui);
	}

	private void SortNotThreadsafe(Gui focusedGui)
	{
		SortNotThreadsafe(Ptr, focusedGui);
	}

	/// <summary>
	/// Sorts the registered Guis by descending z-index and points the focus index back at
	/// <paramref name="focusedGui"/>, or clears it when that Gui is not registered.
	/// </summary>
	private static void SortNotThreadsafe(GuiInputRelayInternals* ptr, Gui focusedGui)
	{
		for (long i = 0; i < ptr->RegisteredGuis.Count - 1; i++)
		{
			for (long j = 0; j < ptr->RegisteredGuis.Count - i - 1; j++)
			{
				if (ptr->RegisteredGuis[j].ZIndex < ptr->RegisteredGuis[j + 1].ZIndex)
				{
					GuiInputEntry temp = ptr->RegisteredGuis[j];
					ptr->RegisteredGuis[j] = ptr->RegisteredGuis[j + 1];
					ptr->RegisteredGuis[j + 1] = temp;
				}
			}
		}

		if (focusedGui.IsAllocated)
		{
			for (long i = 0; i < ptr->RegisteredGuis.Count; i++)
			{
				if (ptr->RegisteredGuis[i].Gui == focusedGui)
				{
					ptr->FocusedGuiIndex = i;
					return;
				}
			}
		}
		ptr->FocusedGuiIndex = -1;
	}

	private static Gui GetFocusedGuiLocked(GuiInputRelayInternals* ptr)
	{
		if (ptr->FocusedGuiIndex >= 0 && ptr->FocusedGuiIndex < ptr->RegisteredGuis.Count)
		{
			return ptr->RegisteredGuis[ptr->FocusedGuiIndex].Gui;
		}
		return default;
	}

	private static bool HasRegisteredGuiLocked(GuiInputRelayInternals* ptr, Gui gui)
	{
		if (!gui.IsAllocated)
		{
			return false;
		}
		for (long i = 0; i < ptr->RegisteredGuis.Count; i++)
		{
			if (ptr->RegisteredGuis[i].Gui == gui)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Detaches the dispose listener from every registered Gui, releases all owned buffers and
	/// frees the relay's internal state.
	/// </summary>
	public void Dispose()
	{
		if (Ptr == null)
		{
			return;
		}

		Ptr->Lock.Claim();
		try
		{
			for (long i = 0; i < Ptr->RegisteredGuis.Count; i++)
			{
				Gui gui = Ptr->RegisteredGuis[i].Gui;
				if (gui.IsAllocated)
				{
					gui.InternalData.Events.DisposeGui.Remove(&OnRegisteredGuiDisposed, (ulong)Ptr);
				}
			}
			Ptr->RegisteredGuis.Dispose();
			Ptr->InputQueue.Dispose();
			Ptr->PendingTextBytes.Dispose();
			Ptr->OnEventDispatched.Dispose();
			Ptr->InputEventFilters.Dispose();
			AllocationContext allocator = Ptr->Allocator;
			Ptr->Lock.Release();
			allocator.Free(Ptr);
			Ptr = null;
		}
		catch
		{
			Ptr->Lock.Release();
			throw;
		}
	}

	/// <summary>Queues a left click at <paramref name="p"/>: a cursor move followed by a left button down and up.</summary>
	public void EnqueueClick(Vector2 p)
	{
		Enqueue(InputEvent.CreateSetCursorPosition(p));
		Enqueue(InputEvent.CreateMouseButtonDown(MouseButtons.Left));
		Enqueue(InputEvent.CreateMouseButtonUp(MouseButtons.Left));
	}

	public struct MemberAccessor : IDisposable
	{
		public void Dispose()
		{
		}
	}
}
