/*
 * Tests of RalnoNia's in-process debugger over a Gui: the layout tab's inspected GUI and its
 * selection, that each registered tab draws content of its own over the client app, and that an
 * input recording plays its events into a Gui frame. RunHostFrame drives every host frame here, so
 * the debugger frame sees the user Gui's nodes of that same frame.
 */
using System.Numerics;
using IXDATOR.Client.Diagnostics;
using IXDATOR.Client.Ui.Chrome;
using RalnoNia;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using RalnoNia.PlatformLayer.Optional;
using RalnoNia.PlatformLayer.Optional.Debugger;
using RalnoNia.SDL3;
using Xunit;

namespace IXDATOR.Tests;

public unsafe class DebuggerTests
{
    /// <summary>
    /// Every test builds the debugger the same way: the global allocator, an input relay bound to
    /// the inspected Gui, default resources and the dark theme.
    /// </summary>
    static PgDebugger CreateDebugger(Gui userGui) => PgDebugger.Create(new PgDebugger.CreateArgs
    {
        Allocator = AllocationContext.GlobalContext,
        InputRelay = GuiInputRelay.Create(AllocationContext.GlobalContext, userGui),
        Resources = PgSdlDebuggerResources.Resolve(default),
        InitialTheme = DebuggerTheme.Dark(),
    });

    // One host frame as RalnoNia.SDL3's PgSdlHost runs it: the debugger frame, the user gui's frame when the
    // debugger lets it run, then the debugger's own frame over it.
    static void RunHostFrame(PgDebugger debugger, Gui userGui, Gui debuggerGui, FrameDataSwapBuffer userBuffer,
        FrameDataSwapBuffer debuggerBuffer, Action<Gui> onGui, Action? beforeDebuggerFrame = null)
    {
        // The scratch arena lives for this one frame and is disposed when the method ends.
        using var scratch = ScratchArena.Get();
        var rect = new PgRect(0, 0, 800, 600);
        Span<PgDebuggerGuiTarget> targets = [new PgDebuggerGuiTarget { Gui = userGui, Name = "App" }];
        // View holds a raw pointer into the stack span, so every use of the frame stays inside the
        // fixed block that pins it.
        fixed (PgDebuggerGuiTarget* targetPtr = targets)
        {
            var frame = debugger.CreateFrame(new PgDebuggerFrameArgs
            {
                Rect = rect,
                Scratch = scratch,
                TargetGuis = new View<PgDebuggerGuiTarget>(targetPtr, 1),
            });
            if (frame.ShouldProcessGuiFrame(userGui, out _))
                userGui.ProcessFrame(new ProcessFrameArgs { Rect = rect, FrameBuffer = userBuffer.LatestTarget, Scratch = scratch, OnGui = onGui });
            // Runs after the user Gui's frame and before the debugger's, so a test can set
            // debugger state that the debugger frame then checks against the nodes just built.
            beforeDebuggerFrame?.Invoke();
            var requests = new PgDebuggerFrameRequests();
            frame.ProcessDebuggerFrame(new ProcessDebuggerFrameArgs
            {
                DebuggerGui = debuggerGui,
                DebuggerFrameBuffer = debuggerBuffer.LatestTarget,
            }, ref requests);
        }
    }

    [Fact]
    public void LayoutTabListsTheInspectedGuisNodes()
    {
        TestPlatform.Core();
        var allocator = AllocationContext.GlobalContext;
        var userGui = Gui.Create(allocator, default(StyleSheet));
        var debuggerGui = Gui.Create(allocator);
        var userBuffer = FrameDataSwapBuffer.Create(allocator);
        var debuggerBuffer = FrameDataSwapBuffer.Create(allocator);
        var debugger = CreateDebugger(userGui);
        // The debugger is turned on. The assertion below shows that a new debugger starts on the
        // layout tab.
        debugger.DataPtr->ShowDebugger = true;
        Assert.Equal(PgDebuggerBuiltInTabs.Layout, debugger.DataPtr->TabRegistry.FocusedId);

        // The closure reassigns child on each frame, so after a frame it holds that frame's node.
        LayoutNode child = default;
        Action<Gui> onGui = g =>
        {
            using (g.Node(Size.Expand(), Size.Pixels(40)).FlowX().Enter())
                child = g.Node(Size.Pixels(100), Size.Expand());
        };
        // The first frame builds the nodes that the layout tab lists.
        RunHostFrame(debugger, userGui, debuggerGui, userBuffer, debuggerBuffer, onGui);

        // The tab keeps a selected node only while it is one of the rows it lists.
        RunHostFrame(debugger, userGui, debuggerGui, userBuffer, debuggerBuffer, onGui,
            () => debugger.DataPtr->LayoutView.SelectedNodePtr = (nint)child.DataPtr);
        // The selection set before the debugger frame survives, because child is one of this
        // frame's nodes of userGui.
        Assert.Equal(userGui, debugger.DataPtr->LayoutView.InspectedGui);
        Assert.Equal((nint)child.DataPtr, debugger.DataPtr->LayoutView.SelectedNodePtr);

        // A second Gui that is never inspected; its node can't be one of the tab's rows.
        var otherGui = Gui.Create(allocator, default(StyleSheet));
        var otherBuffer = FrameDataSwapBuffer.Create(allocator);
        LayoutNode foreign = default;
        using (var scratch = ScratchArena.Get())
            otherGui.ProcessFrame(new ProcessFrameArgs { Rect = new PgRect(0, 0, 100, 100), FrameBuffer = otherBuffer.LatestTarget, Scratch = scratch, OnGui = g => foreign = g.Node(Size.Pixels(10), Size.Pixels(10)) });
        RunHostFrame(debugger, userGui, debuggerGui, userBuffer, debuggerBuffer, onGui,
            () => debugger.DataPtr->LayoutView.SelectedNodePtr = (nint)foreign.DataPtr);
        // The layout tab cleared that foreign selection to zero.
        Assert.Equal(0, debugger.DataPtr->LayoutView.SelectedNodePtr);

        // The debugger is disposed first, before the Guis and buffers it was given.
        debugger.Dispose();
        otherGui.Dispose();
        debuggerGui.Dispose();
        userGui.Dispose();
        otherBuffer.Dispose();
        debuggerBuffer.Dispose();
        userBuffer.Dispose();
    }

    [Fact]
    public void EachTabOpensOverTheClientsScreen()
    {
        using var app = new AppHarness();
        // Looks up the sign-in text, so the tabs below open over the client's sign-in screen.
        app.Find("Sign in");
        var allocator = AllocationContext.GlobalContext;
        var debuggerGui = Gui.Create(allocator);
        var userBuffer = FrameDataSwapBuffer.Create(allocator);
        var debuggerBuffer = FrameDataSwapBuffer.Create(allocator);
        // The debugger inspects the harness's own Gui, into which AppRoot draws the app on each
        // frame.
        var debugger = CreateDebugger(app.Test.Gui);
        debugger.DataPtr->ShowDebugger = true;
        Action<Gui> onGui = g => AppRoot.OnGui(g, app.App);

        var tabs = debugger.DataPtr->TabRegistry.Records;
        // Walks every tab the registry holds and focuses each one in turn.
        for (long i = 0; i < tabs.Count; i++)
        {
            debugger.DataPtr->TabRegistry.Focus(tabs[i].Id);
            // Two frames: what a tab counts from frame to frame must not change from pass to pass.
            for (var frame = 0; frame < 2; frame++)
            {
                RunHostFrame(debugger, app.Test.Gui, debuggerGui, userBuffer, debuggerBuffer, onGui);
                // GuiRoot.AfterFrame runs after each host frame, as between any two frames.
                GuiRoot.AfterFrame();
            }
            // Beside the shell's toolbar (pause, the inspected GUI's name), each tab lists something of its own.
            Assert.Contains(UiQuery.Snapshot(debuggerGui).Descendants(), n => n.Text is { Length: > 0 } and not ("Pause selected" or "GUI" or "App"));
        }

        debugger.Dispose();
        debuggerGui.Dispose();
        debuggerBuffer.Dispose();
        userBuffer.Dispose();
    }

    [Fact]
    public void InputRecordingReplaysItsEventsIntoTheGui()
    {
        TestPlatform.Core();
        var allocator = AllocationContext.GlobalContext;
        var userGui = Gui.Create(allocator, default(StyleSheet));
        var userBuffer = FrameDataSwapBuffer.Create(allocator);
        var debugger = CreateDebugger(userGui);
        ref InputDebugger input = ref debugger.DataPtr->InputView;

        // A new recording over userGui, selected so that StartPlaying plays it.
        var recording = input.AddAndSelectRecording(userGui);
        // Both events are stamped at time 0.0, so both are due in the first frame played.
        InputRecordingUtilities.AppendEvent(recording, InputEvent.CreateSetCursorPosition(new Vector2(40, 30)), 0.0);
        InputRecordingUtilities.AppendEvent(recording, InputEvent.CreateKeyDown(Key.A), 0.0);
        input.StartPlaying();
        Assert.True(input.IsPlaying);

        // Set with OR, so it stays true once any call during the frame saw the key pressed.
        var keyDown = false;
        // The input view's before and after hooks bracket the user frame as a host brackets it, so
        // the queued events reach this frame's input.
        input.BeforeProcessUserGuiFrame(userGui);
        using (var scratch = ScratchArena.Get())
            userGui.ProcessFrame(new ProcessFrameArgs
            {
                Rect = new PgRect(0, 0, 200, 200),
                FrameBuffer = userBuffer.LatestTarget,
                Scratch = scratch,
                OnGui = g => keyDown |= g.Input.OnKeyDown(Key.A),
            });
        input.AfterProcessUserGuiFrame(userGui);

        Assert.True(keyDown);
        Assert.Equal(new Vector2(40, 30), userGui.Input.MousePosition);
        // Both events were queued, so the recording has played to its end.
        Assert.Equal(2, input.CurrentEventIndex);

        debugger.Dispose();
        userGui.Dispose();
        userBuffer.Dispose();
    }
}
