/*
 * Turns SDL events into RalnoNia input events for one window. PollEvents drains SDL's queue and
 * hands each event to HandleEvent, which skips events stamped with another window's ID, reports a
 * close request, and otherwise translates the event with TryTranslate and enqueues it on the
 * relay. Joystick and gamepad added and removed events update the shared static joysticks list
 * through OpenJoystick and CloseJoystick. Button, axis, hat and touchpad events look their device
 * up in that list, so they yield nothing unless the device's added event was handled first.
 * SyncPlatformTextInputState is a separate call that starts or stops SDL text input and places the
 * input area over the focused element; the caller keeps its flag between calls.
 */
using System.Collections.Generic;
using RalnoNia.PlatformLayer.Optional;
using SDL3;

namespace RalnoNia.SDL3
{
	// ---------------------------------------------------------------
	// SDL3 host-side input/event handling
	// ---------------------------------------------------------------
	// Drains SDL events from the global queue, routes them to the
	// GuiInputRelay of the window they belong to (by comparing window IDs),
	// and translates SDL input into RalnoNia input events.
	// ---------------------------------------------------------------

	public static partial class PgSdlInput
	{
		/// <summary>
		/// Drains SDL events into the given GuiInputRelay until the queue is empty.
		/// Returns true if a window-close request was observed.
		/// </summary>
		public static bool PollEvents(GuiInputRelay relay, nint windowHandle, float uiScaleMultiplier = 1f)
		{
			// The |= keeps the loop draining after a close request, so every queued event is still
			// handled in this call.
			var quitRequested = false;
			while (SDL.PollEvent(out var e))
				quitRequested |= HandleEvent( relay, windowHandle, e, uiScaleMultiplier );
			return quitRequested;
		}

		public static bool HandleEvent(GuiInputRelay relay, nint windowHandle, in SDL.Event e, float uiScaleMultiplier = 1f)
		{
			// Window-scoped events: route to the owning window's GuiInputRelay only
			var windowId = SDL.GetWindowID( windowHandle );
			// Events whose type carries no window ID, such as joystick and gamepad events, pass
			// this check for whichever window is polling.
			if (TryGetEventWindowId( e, out var eventWindowId )
					&& eventWindowId != windowId)
				return false;

			// A close request reaches here only for this window; it is reported to the caller and
			// never enqueued.
			if (e.Type == (uint)SDL.EventType.WindowCloseRequested)
				return true;

			TryEnqueueInputEvent( relay, windowHandle, e, uiScaleMultiplier);

			return false;
		}

		public static bool TryGetEventWindowId(in SDL.Event e, out uint windowId)
		{
			var type = (SDL.EventType)e.Type;
			// These are the event types whose union member holds a WindowID; the switch below
			// reads it from the member that matches each type.
			if (type is >= SDL.EventType.WindowFirst and <= SDL.EventType.WindowLast
					or SDL.EventType.KeyDown
					or SDL.EventType.KeyUp
					or SDL.EventType.TextEditing
					or SDL.EventType.TextInput
					or SDL.EventType.TextEditingCandidates
					or SDL.EventType.MouseMotion
					or SDL.EventType.MouseButtonDown
					or SDL.EventType.MouseButtonUp
					or SDL.EventType.MouseWheel
					or SDL.EventType.FingerDown
					or SDL.EventType.FingerUp
					or SDL.EventType.FingerMotion
					or SDL.EventType.FingerCanceled
					or SDL.EventType.DropFile
					or SDL.EventType.DropText
					or SDL.EventType.DropBegin
					or SDL.EventType.DropComplete
					or SDL.EventType.DropPosition
					or SDL.EventType.PenProximityIn
					or SDL.EventType.PenProximityOut
					or SDL.EventType.PenDown
					or SDL.EventType.PenUp
					or SDL.EventType.PenMotion
					or SDL.EventType.PenButtonDown
					or SDL.EventType.PenButtonUp
					or SDL.EventType.PenAxis)
			{
				windowId = type switch
				{
					>= SDL.EventType.WindowFirst and <= SDL.EventType.WindowLast => e.Window.WindowID,
					SDL.EventType.KeyDown
					or SDL.EventType.KeyUp => e.Key.WindowID,
					SDL.EventType.TextEditing
					or SDL.EventType.TextInput
					or SDL.EventType.TextEditingCandidates => e.Text.WindowID,
					SDL.EventType.MouseMotion => e.Motion.WindowID,
					SDL.EventType.MouseButtonDown
					or SDL.EventType.MouseButtonUp => e.Button.WindowID,
					SDL.EventType.MouseWheel => e.Wheel.WindowID,
					SDL.EventType.FingerDown
					or SDL.EventType.FingerUp
					or SDL.EventType.FingerMotion
					or SDL.EventType.FingerCanceled => e.TFinger.WindowID,
					SDL.EventType.DropFile
					or SDL.EventType.DropText
					or SDL.EventType.DropBegin
					or SDL.EventType.DropComplete
					or SDL.EventType.DropPosition => e.Drop.WindowID,
					SDL.EventType.PenProximityIn
					or SDL.EventType.PenProximityOut => e.PProximity.WindowID,
					SDL.EventType.PenDown
					or SDL.EventType.PenUp => e.PTouch.WindowID,
					SDL.EventType.PenMotion => e.PMotion.WindowID,
					SDL.EventType.PenButtonDown
					or SDL.EventType.PenButtonUp => e.PButton.WindowID,
					SDL.EventType.PenAxis => e.PAxis.WindowID,
					_ => 0u,
				};
				return true;
			}

			windowId = 0u;
			return false;
		}

		public static void SyncPlatformTextInputState(
			nint windowHandle,
			GuiInputRelay relay,
			ref bool platformTextInputWasActive,
			float uiScaleMultiplier = 1f)
		{
			// Reads the window's current display scale and forwards to the overload that takes it.
			var displayScale = PgSdlUtilities.GetWindowDisplayScale( windowHandle );
			SyncPlatformTextInputState( windowHandle, relay, displayScale, ref platformTextInputWasActive, uiScaleMultiplier );
		}

		public static unsafe void SyncPlatformTextInputState(
			nint windowHandle,
			GuiInputRelay relay,
			float displayScale,
			ref bool platformTextInputWasActive,
			float uiScaleMultiplier = 1f)
		{
			// Text input counts as requested only when a GUI has focus, it has a focused element,
			// and that element asks for Interactions.TextInput; the && chain leaves focus at its
			// default when an earlier test fails.
			var focusedGui = relay.GetFocusedGui();
			Interactable focus = default;
			var hasTextInputRequest = focusedGui.IsAllocated
				&& InteractableElementUtils.TryGetFocusedElement( focusedGui, out focus )
				&& focus.DataPtr->RequestFlags.HasFlag( Interactions.TextInput );
			if (hasTextInputRequest)
			{
				// This is the same scale GetMouseUiScale divides mouse positions by, applied the
				// other way: with display scale 2 and multiplier 1.5 an element at X 100 lands at
				// pixel 300; on macOS only the multiplier applies, giving 150.
				var scale = SDL3Platform.CurrentPlatform == PlatformType.OSX ? uiScaleMultiplier : displayScale * uiScaleMultiplier;
				var textRect = new SDL.Rect
				{
					X = (int) (focus.Rect.X * scale),
					Y = (int) (focus.Rect.Y * scale),
					W = (int) (focus.Rect.Width * scale),
					H = (int) (focus.Rect.Height * scale),
				};
				// The area follows the focused element on every call, but StartTextInput runs only
				// when input was inactive on the previous call.
				SDL.SetTextInputArea( windowHandle, ref textRect, 0 );
				if (!platformTextInputWasActive)
					SDL.StartTextInput( windowHandle );
			}
			else if (platformTextInputWasActive)
			{
				SDL.StopTextInput( windowHandle );
			}

			// Saved so the next call can tell whether to start or stop SDL text input.
			platformTextInputWasActive = hasTextInputRequest;
		}

		public static bool TryEnqueueInputEvent(GuiInputRelay relay, nint windowHandle, in SDL.Event e, float uiScaleMultiplier = 1f)
		{
			InputEvent inputEvent;
			return TryEnqueueInputEvent( relay, windowHandle, e, out inputEvent, uiScaleMultiplier );
		}

		public static bool TryEnqueueInputEvent(GuiInputRelay relay, nint windowHandle, in SDL.Event e, out InputEvent inputEvent, float uiScaleMultiplier = 1f)
		{
			// Mouse coords are in window pixels, gui space is points — divide by display scale.
			// Other events (keys, joystick) are scale-independent.
			var mouseUiScale = e.Type == (uint)SDL.EventType.MouseMotion
				? GetMouseUiScale( windowHandle, uiScaleMultiplier )
				: 1f;
			// On false the relay is untouched and inputEvent stays default.
			if (!TryTranslate( e, mouseUiScale, out inputEvent ))
				return false;
			relay.Enqueue( inputEvent );
			return true;
		}


		// Cached joysticks — opened on JoystickAdded/GamepadAdded and tracked for disconnects
		public static List<Sdl3Joystick> joysticks = [];

		public struct Sdl3Joystick
		{
			/// <summary>
			/// The list holds joysticks and gamepads together; every lookup also filters on Type,
			/// so an instance ID seen under one type never matches an entry of the other.
			/// </summary>
			public JoystickType Type;
			public uint InstanceId;       // SDL instance ID for event matching
			/// <summary>
			/// SDL's per-model GUID, compared with ModelIdEquals so that a device of the same model
			/// opened later takes over this entry's JoystickId.
			/// </summary>
			public SDL.GUID ModelId;
			public JoystickId JoystickId; // RalnoNia ID
			public nint Handle;           // SDL_Joystick* or SDL_Gamepad*
			public bool IsOpen;           // Is this joystick currently open (needs closing)
			public string Name;
			public string Mapping;
			public int NumAxes;
			public int NumButtons;
			public int NumHats;
			public int NumBalls;
			public int NumTouchpads;
		}

		/// <summary>
		/// Translate a single SDL event into the matching InputEvent.
		/// </summary>
		public static unsafe bool TryTranslate(in SDL.Event e, float uiScale, out InputEvent pgEvent)
		{
			pgEvent = default;
			switch ((SDL.EventType)e.Type)
			{
				case SDL.EventType.TextInput:
					{
						// SDL hands the text as NUL-terminated UTF-8; an empty string produces no
						// event.
						var text = (byte*) e.Text.Text;
						var length = NullTerminatedLength( text );
						if (length == 0)
							return false;

						pgEvent = InputEvent.CreateTextInput( new StringView(
							new View<byte>( text, length ),
							TextEncoding.Utf8 ) );
						return true;
					}
				case SDL.EventType.KeyDown:
					pgEvent = InputEvent.CreateKeyDown( PgSdlUtilities.ConvertSDLKeycodeToKey( e.Key.Key ) );
					return true;

				case SDL.EventType.KeyUp:
					pgEvent = InputEvent.CreateKeyUp( PgSdlUtilities.ConvertSDLKeycodeToKey( e.Key.Key ) );
					return true;

				case SDL.EventType.MouseButtonDown:
					// SDL numbers buttons from 1, and subtraction binds tighter than the shift, so
					// button n sets bit n - 1: left (1) gives 1, right (3) gives 4.
					pgEvent = InputEvent.CreateMouseButtonDown( (MouseButtons) ( 1 << e.Button.Button - 1 ) );
					return true;

				case SDL.EventType.MouseButtonUp:
					pgEvent = InputEvent.CreateMouseButtonUp( (MouseButtons) ( 1 << e.Button.Button - 1 ) );
					return true;

				case SDL.EventType.MouseMotion:
					pgEvent = InputEvent.CreateSetCursorPosition( new System.Numerics.Vector2( e.Motion.X, e.Motion.Y ) / uiScale );
					return true;

				case SDL.EventType.MouseWheel:
					// Only the horizontal wheel amount has its sign flipped.
					pgEvent = InputEvent.CreateMouseScroll( new System.Numerics.Vector2( -e.Wheel.X, e.Wheel.Y ) );
					return true;

				// ----------------------------------------------------------
				// Joystick
				// ----------------------------------------------------------
				case SDL.EventType.JoystickAdded:
				{
					// Added events only open and record the device; they produce no input event.
					OpenJoystick( JoystickType.Joystick, e.JDevice.Which, out _ );
					return false;
				}

				case SDL.EventType.JoystickRemoved:
				{
					// A removal yields a cleared event for the device's RalnoNia id, but only when
					// its instance ID is found in the list.
					if (CloseJoystick( JoystickType.Joystick, e.JDevice.Which, out var js ))
					{
						pgEvent = InputEvent.CreateJoystickInputCleared( js.JoystickId );
						return true;
					}
					return false;
				}

				case SDL.EventType.JoystickButtonDown:
					if (TryGetJoystickByInstanceId( JoystickType.Joystick, e.JButton.Which, out var jbd))
					{
						pgEvent = InputEvent.CreateJoystickButtonDown( jbd.JoystickId, e.JButton.Button );
						return true;
					}
					return false;

				case SDL.EventType.JoystickButtonUp:
					if (TryGetJoystickByInstanceId( JoystickType.Joystick, e.JButton.Which, out var jbu))
					{
						pgEvent = InputEvent.CreateJoystickButtonUp( jbu.JoystickId, e.JButton.Button );
						return true;
					}
					return false;

				case SDL.EventType.JoystickHatMotion:
					if (TryGetJoystickByInstanceId( JoystickType.Joystick, e.JHat.Which, out var jh))
					{
						// The hat's position value is passed through int into JoystickHat.
						pgEvent = InputEvent.CreateJoystickHatMotion( jh.JoystickId, e.JHat.Hat, ( JoystickHat ) (int) e.JHat.Value );
						return true;
					}
					return false;

				case SDL.EventType.JoystickAxisMotion:
					if (TryGetJoystickByInstanceId( JoystickType.Joystick, e.JAxis.Which, out var ja))
					{
						// Normalize axis value: SDL gives -32768..32767, we need -1..1
						var axisValue = NormalizeAxisValue( e.JAxis.Value );
						pgEvent = InputEvent.CreateJoystickAxisMotion( ja.JoystickId, e.JAxis.Axis, axisValue );
						return true;
					}
					return false;

				// ----------------------------------------------------------
				// Gamepad
				// ----------------------------------------------------------
				case SDL.EventType.GamepadAdded:
				{
					OpenJoystick( JoystickType.Controller, e.GDevice.Which, out _ );
					return false;
				}

				case SDL.EventType.GamepadRemoved:
					if (CloseJoystick( JoystickType.Controller, e.GDevice.Which, out var gr))
					{
						pgEvent = InputEvent.CreateJoystickInputCleared( gr.JoystickId );
						return true;
					}
					return false;

				case SDL.EventType.GamepadButtonDown:
					if (TryGetJoystickByInstanceId( JoystickType.Controller, e.GButton.Which, out var gbd))
					{
						pgEvent = InputEvent.CreateJoystickButtonDown( gbd.JoystickId, e.GButton.Button );
						return true;
					}
					return false;

				case SDL.EventType.GamepadButtonUp:
					if (TryGetJoystickByInstanceId( JoystickType.Controller, e.GButton.Which, out var gbu))
					{
						pgEvent = InputEvent.CreateJoystickButtonUp( gbu.JoystickId, e.GButton.Button );
						return true;
					}
					return false;

				case SDL.EventType.GamepadAxisMotion:
					if (TryGetJoystickByInstanceId( JoystickType.Controller, e.GAxis.Which, out var ga))
					{
						var axisValue = NormalizeAxisValue( e.GAxis.Value );
						pgEvent = InputEvent.CreateJoystickAxisMotion( ga.JoystickId, e.GAxis.Axis, axisValue );
						return true;
					}
					return false;

				case SDL.EventType.GamepadTouchpadDown:
					if (TryGetJoystickByInstanceId( JoystickType.Controller, e.GTouchpad.Which, out var gtd))
					{
						// Touchpad position and pressure go on as SDL reports them; only the
						// touchpad and finger indices are narrowed to bytes.
						pgEvent = InputEvent.CreateJoystickTouchpad(
							gtd.JoystickId, (byte)e.GTouchpad.Touchpad, (byte)e.GTouchpad.Finger,
							JoystickTouchpadInputType.Down,
							e.GTouchpad.X, e.GTouchpad.Y, e.GTouchpad.Pressure );
						return true;
					}
					return false;

				case SDL.EventType.GamepadTouchpadUp:
					if (TryGetJoystickByInstanceId( JoystickType.Controller, e.GTouchpad.Which, out var gtu))
					{
						pgEvent = InputEvent.CreateJoystickTouchpad(
							gtu.JoystickId, (byte)e.GTouchpad.Touchpad, (byte)e.GTouchpad.Finger,
							JoystickTouchpadInputType.Up,
							e.GTouchpad.X, e.GTouchpad.Y, e.GTouchpad.Pressure );
						return true;
					}
					return false;

				case SDL.EventType.GamepadTouchpadMotion:
					if (TryGetJoystickByInstanceId( JoystickType.Controller, e.GTouchpad.Which, out var gtm))
					{
						pgEvent = InputEvent.CreateJoystickTouchpad(
							gtm.JoystickId, (byte)e.GTouchpad.Touchpad, (byte)e.GTouchpad.Finger,
							JoystickTouchpadInputType.Move,
							e.GTouchpad.X, e.GTouchpad.Y, e.GTouchpad.Pressure );
						return true;
					}
					return false;

				default:
					return false;
			}
		}

		/// <summary>
		/// The two divisors make both ends map exactly: 32767 gives 1, -32768 gives -1, and 16384
		/// gives about 0.5.
		/// </summary>
		private static float NormalizeAxisValue(short value)
		{
			// SDL gives -32768..32767 for joystick axes; RalnoNia expects -1..1 floats
			return value >= 0 ? value / 32767f : value / 32768f;
		}

		public static void PushTextInput(GuiInputRelay relay, in SDL.Event e)
		{
			// Events other than text input are ignored; text has no position, so the scale passed
			// on is 1.
			if (e.Type != (uint)SDL.EventType.TextInput)
				return;
			if (TryTranslate( e, 1f, out var pgEvent ))
				relay.Enqueue( pgEvent );
		}

		private static unsafe int NullTerminatedLength(byte* text)
		{
			if (text is null)
				return 0;

			var length = 0;
			// Counts bytes up to the terminating zero, not characters.
			while (text[length] is not 0)
				length++;
			return length;
		}

		public static float GetMouseUiScale(PgSdlWindow window, float uiScaleMultiplier = 1f)
			=> GetMouseUiScale( window.Handle, uiScaleMultiplier );

		public static float GetMouseUiScale(nint windowHandle, float uiScaleMultiplier = 1f)
		{
			// On macOS the display scale is left out, matching the text input area scaling in
			// SyncPlatformTextInputState.
			if (SDL3Platform.CurrentPlatform == PlatformType.OSX)
				return uiScaleMultiplier;
			return PgSdlUtilities.GetWindowDisplayScale( windowHandle ) * uiScaleMultiplier;
		}

		private static bool TryGetJoystickByInstanceId(JoystickType type, uint instanceId, out Sdl3Joystick js)
		{
			for (var i = 0; i < joysticks.Count; i++)
			{
				// Only open entries match; CloseJoystick also zeroes a closed entry's instance ID.
				if (joysticks[i].Type == type && joysticks[i].IsOpen && joysticks[i].InstanceId == instanceId)
				{
					js = joysticks[i];
					return true;
				}
			}

			js = default;
			return false;
		}

		/// <summary>
		/// Returns the slot the caller should write the device into and sets its RalnoNia id: an
		/// open entry with this instance ID, else the first closed entry of the same type and
		/// model, whose id is reused, else -1 with a new id of list count + 1. With two entries and
		/// an unseen model the id is 3, and OpenJoystick appends it at index 2.
		/// </summary>
		public static int ResolveJoystickEntry(
			List<Sdl3Joystick> joysticks,
			JoystickType type,
			uint instanceId,
			SDL.GUID modelId,
			out JoystickId joystickId)
		{
			var reusableClosedIndex = -1;

			for (var i = 0; i < joysticks.Count; i++)
			{
				var js = joysticks[i];
				if (js.Type != type)
					continue;

				// This is checked before the model, so an added event for a device that is already
				// open finds its own slot again.
				if (js.IsOpen && js.InstanceId == instanceId)
				{
					joystickId = js.JoystickId;
					return i;
				}

				if (!ModelIdEquals( js.ModelId, modelId ))
					continue;

				// The first closed match is remembered, but the scan goes on in case an open entry
				// for this instance comes later.
				if (!js.IsOpen && reusableClosedIndex < 0)
					reusableClosedIndex = i;
			}

			if (reusableClosedIndex >= 0)
			{
				joystickId = joysticks[ reusableClosedIndex ].JoystickId;
				return reusableClosedIndex;
			}

			joystickId = new JoystickId( type, (ulong)joysticks.Count + 1UL );
			return -1;
		}

		/// <summary>
		/// Closes the SDL handle and marks the entry closed, but keeps it in the list with its
		/// JoystickId and ModelId so ResolveJoystickEntry can hand that id to the next device of
		/// the same model.
		/// </summary>
		private static bool CloseJoystick(JoystickType type, uint instanceId, out Sdl3Joystick js)
		{
			for (var i = 0; i < joysticks.Count; i++)
			{
				if (joysticks[i].Type == type && joysticks[i].InstanceId == instanceId)
				{
					js = joysticks[i];
					if (js.IsOpen)
					{
						if (type == JoystickType.Joystick)
							SDL.CloseJoystick( js.Handle );
						else if (type == JoystickType.Controller)
							SDL.CloseGamepad( js.Handle );
						js.IsOpen = false;
						js.InstanceId = 0;
						js.Handle = 0;
						// Sdl3Joystick is a struct, so the changed copy must be written back or
						// the list would keep the open entry.
						joysticks[i] = js;
					}
					return true;
				}
			}

			js = default;
			return false;
		}

	}
}
