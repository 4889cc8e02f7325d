/*
 * TestGui pairs a Gui with a frame swap buffer, and each Frame call runs one ProcessFrame over a
 * fixed rectangle with its own scratch arena and a fixed 1/60 second step. The tests check how
 * layout passes repeat and stop at the cap, how state scopes restore values, how events queued on
 * a GuiInputRelay reach interactables or the focused Gui, and that disposing a Gui twice is
 * harmless. Events queued on the relay take effect only after DispatchEvents and the Frame that
 * follows it.
 */
using System.Numerics;
using RalnoNia;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using RalnoNia.PlatformLayer.Optional;
using Xunit;

namespace IXDATOR.Tests;

/// <summary>A Gui with its frame buffer, driven frame by frame as a host drives it.</summary>
sealed class TestGui : IDisposable
{
    public readonly Gui Gui;
    readonly FrameDataSwapBuffer _frames;

    /// <summary>The buffer each frame is written into, as the renderers read it.</summary>
    public FrameDataBuffer FrameData => _frames.LatestTarget;

    public TestGui(StyleSheet styleSheet = default)
    {
        // The core platform is set up before the Gui is created.
        TestPlatform.Core();
        Gui = Gui.Create(AllocationContext.GlobalContext, styleSheet);
        _frames = FrameDataSwapBuffer.Create(AllocationContext.GlobalContext);
    }

    public void Frame(Action<Gui> onGui, float width = 400, float height = 300)
    {
        // The arena is released when the frame returns.
        using var scratch = ScratchArena.Get();
        Gui.ProcessFrame(new ProcessFrameArgs
        {
            Rect = new PgRect(0, 0, width, height),
            FrameBuffer = _frames.LatestTarget,
            DeltaTime = 1 / 60.0,
            Scratch = scratch,
            OnGui = onGui,
        });
    }

    public void Dispose()
    {
        Gui.Dispose();
        _frames.Dispose();
    }
}

public class GuiTests
{
    [Fact]
    public void PassesRepeatUntilTheFrameIsServedAndStopAtTheCap()
    {
        using var test = new TestGui();
        var passes = 0;
        // The first frame settles the layout, so the second counts only the passes needed when
        // nothing changes.
        test.Frame(_ => { });
        test.Frame(_ => passes++);
        var settled = passes;

        passes = 0;
        test.Gui.Config.PanicOnMaxPasses = false;
        // A pass requested on every pass is never served, so the frame runs exactly
        // MaxPassesPerFrame passes; with PanicOnMaxPasses off, it then simply ends.
        test.Frame(g => { passes++; g.RequestPass("always more", false); });

        Assert.InRange(settled, 1, test.Gui.Config.MaxPassesPerFrame - 1);
        Assert.Equal(test.Gui.Config.MaxPassesPerFrame, passes);
    }

    [Fact]
    public void StateScopesBringBackTheValuesTheyEnteredWith()
    {
        using var test = new TestGui();
        PgColor inside = default, after = default;
        test.Frame(g =>
        {
            g.SetTextColor(PgColor.Red);
            using (g.EnterStateScope())
            {
                g.SetTextColor(PgColor.Blue);
                inside = g.State.TextColor;
            }
            after = g.State.TextColor;
        });

        Assert.Equal(PgColor.Blue, inside);
        Assert.Equal(PgColor.Red, after);
    }

    [Fact]
    public void AClickEnqueuedOnTheRelayReachesTheInteractableUnderIt()
    {
        using var test = new TestGui();
        var relay = GuiInputRelay.Create(AllocationContext.GlobalContext, test.Gui);
        var clicks = 0;
        void OnGui(Gui g)
        {
            // The cursor at (40, 20) lies inside the first 100x50 node, so only its click counts;
            // a total of 100 or 101 would mean the other node was hit.
            var button = g.Node(Size.Pixels(100), Size.Pixels(50));
            var other = g.Node(Size.Pixels(100), Size.Pixels(50));
            if (button.GetInteractable().OnClick()) clicks++;
            if (other.GetInteractable().OnClick()) clicks += 100;
        }

        test.Frame(OnGui);
        relay.Enqueue(InputEvent.CreateSetCursorPosition(new Vector2(40, 20)));
        relay.Enqueue(InputEvent.CreateMouseButtonDown(MouseButtons.Left));
        relay.DispatchEvents();
        // The click is counted only after the button-up is dispatched and the next frame runs; the
        // extra frame shows it is not counted twice.
        test.Frame(OnGui);
        relay.Enqueue(InputEvent.CreateMouseButtonUp(MouseButtons.Left));
        relay.DispatchEvents();
        test.Frame(OnGui);
        test.Frame(OnGui);
        relay.Dispose();

        Assert.Equal(1, clicks);
    }

    [Fact]
    public void AKeyBeforeAnyClickReachesTheGuiOfTheHighestZIndexAndAGuiDisposedTwiceIsLeftAlone()
    {
        using var low = new TestGui();
        using var high = new TestGui();
        var relay = GuiInputRelay.Create(AllocationContext.GlobalContext, low.Gui);
        relay.AddGui(high.Gui, 10);
        relay.Enqueue(InputEvent.CreateKeyDown(Key.A));
        relay.DispatchEvents();
        // With no click yet, the key goes to the Gui with the higher z-index of 10, not to the Gui
        // the relay was created with.
        Assert.True(relay.GetFocusedGui() == high.Gui);
        relay.Dispose();

        var gui = Gui.Create(AllocationContext.GlobalContext, default);
        gui.Dispose();
        // The second Dispose must not throw.
        gui.Dispose();
    }
}
