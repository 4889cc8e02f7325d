/*
 * Hooks input handling into the GUI's event lists: it resets a per-frame flag at frame start and,
 * at each pass start, either feeds newly queued device input into the transformed input or
 * advances the devices without new input. Init must run once, before frames begin.
 */
using System.Numerics;

namespace RalnoNia.Internal;

public partial struct InputSystem
{
    public Vector2 UntransformedMousePosition => Devices.Mouse.Position;
    public Vector2 UntransformedMouseDelta => Devices.Mouse.PositionDelta;
    public unsafe void Init(Gui gui)
    {
        Devices.Init(gui);
        gui.InternalData.Events.DisposeGui.Add(&DisposeInput);
        gui.InternalData.Events.BeginFrame.Add(&BeginFrame);
        gui.InternalData.Events.BeginPass.Add(&BeginPass);
    }


    public static void BeginFrame(Gui gui)
    {
        gui.InternalData.InputSystem.HasServedInputDeltaThisFrame = false;
    }

    public static void BeginPass(Gui gui)
    {
        // The very first pass only asks for another pass and serves no input.
        if (gui.State.CompletedPassCount == 0)
        {
            Drawing.RequestPass(gui, "First frame warmup pass before serving input", false);
            return;
        }

        // Later passes in the same frame advance the devices and clear MouseDelta so the same
        // motion is not applied twice.
        if (gui.InternalData.InputSystem.HasServedInputDeltaThisFrame)
        {
            gui.InternalData.InputSystem.Devices.AdvanceFrame();
            gui.State.Transform.Input.MouseDelta = default;
        }
        else
        {
            gui.InternalData.InputSystem.HasServedInputDeltaThisFrame = true;
            // The change flag is discarded here, so input is processed whether or not anything
            // changed.
            gui.InternalData.InputSystem.ProcessQueuedInputAndAdvanceFrame(out _);
            gui.State.Transform.ComputeTransformedInput(gui);
        }
    }

    public static void DisposeInput(Gui gui)
    {
        gui.InternalData.InputSystem.Dispose();
    }
    public void Dispose()
    {
        Devices.Dispose();
    }

    
    public void ProcessQueuedInputAndAdvanceFrame(out bool hasChanges)
    {
        Devices.ProcessQueuedInputAndAdvanceFrame(out hasChanges);
    }
}

public partial struct InputSystem
{
    public InputDevices Devices;
    public bool HasServedInputDeltaThisFrame;
}
