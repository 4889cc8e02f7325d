using SDL3;

namespace RalnoNia.SDL3
{
	public static partial class PgSdlInput
	{
		/// <summary>
		/// Opens a joystick or gamepad that SDL reports added and tracks it; a device of a model seen
		/// before and since closed gets its old RalnoNia id back. False when SDL can't open it.
		/// </summary>
		private static bool OpenJoystick(JoystickType type, uint instanceId, out Sdl3Joystick js)
		{
			if (TryGetJoystickByInstanceId( type, instanceId, out js ))
				return true;

			var isGamepad = type == JoystickType.Controller;
			var handle = isGamepad ? SDL.OpenGamepad( instanceId ) : SDL.OpenJoystick( instanceId );
			if (handle == 0)
			{
				js = default;
				return false;
			}

			var joystick = isGamepad ? SDL.GetGamepadJoystick( handle ) : handle;
			var modelId = SDL.GetJoystickGUIDForID( instanceId );
			var index = ResolveJoystickEntry( joysticks, type, instanceId, modelId, out var joystickId );
			js = new Sdl3Joystick
			{
				Type = type,
				InstanceId = instanceId,
				ModelId = modelId,
				JoystickId = joystickId,
				Handle = handle,
				IsOpen = true,
				Name = SDL.GetJoystickName( joystick ) ?? "",
				Mapping = isGamepad ? SDL.GetGamepadMapping( handle ) ?? "" : "",
				NumAxes = SDL.GetNumJoystickAxes( joystick ),
				NumButtons = SDL.GetNumJoystickButtons( joystick ),
				NumHats = SDL.GetNumJoystickHats( joystick ),
				NumBalls = SDL.GetNumJoystickBalls( joystick ),
				NumTouchpads = isGamepad ? SDL.GetNumGamepadTouchpads( handle ) : 0,
			};
			if (index >= 0)
				joysticks[index] = js;
			else
				joysticks.Add( js );
			return true;
		}

		public static unsafe bool ModelIdEquals(SDL.GUID a, SDL.GUID b)
		{
			for (var i = 0; i < 16; i++)
			{
				if (a.Data[i] != b.Data[i])
					return false;
			}
			return true;
		}
	}
}
