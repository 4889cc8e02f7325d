using System.Runtime.InteropServices;
using IXDATOR.Ui.Controls;
using RalnoNia;
using RalnoNia.SDL3;
using Xunit;
using Sdl = SDL3.SDL;

namespace IXDATOR.Tests;

/// <summary>
/// The SDL3 host as the program runs it, on the CPU path, in a real window (under Xvfb in CI):
/// events pushed into SDL's queue go through PollEvents to the Gui of the frames that follow.
/// </summary>
[Collection("SDL3 host")]
public class HostTests
{
    static readonly Lazy<bool> Platform = new(() =>
    {
        SDL3Platform.Options.Flags = Sdl3PlatformFlags.CpuFirstFrames;
        TestPlatform.Video();
        return true;
    });

    sealed class Host : IDisposable
    {
        public readonly PgSdlWindow Window;
        public readonly PgSdlHost PgHost;
        public uint WindowId => Sdl.GetWindowID(Window.Handle);

        public Host()
        {
            _ = Platform.Value;
            Window = new PgSdlWindow("HostTests", 400, 300);
            PgHost = new PgSdlHost(Window);
            PgHost.UserGui.Config.DefaultFont = IXDATOR.Ui.Fonts.FontRegular; // as the client sets it up
        }

        public void RunFrames(int count, Action<Gui> onGui)
        {
            for (var i = 0; i < count; i++)
            {
                PgHost.PollEvents();
                PgHost.RunFrame(() => onGui(PgHost.UserGui));
                PgHost.Present();
            }
        }

        public void Push(Sdl.Event e) => Assert.True(Sdl.PushEvent(ref e), Sdl.GetError());

        public void Click(PgRect rect)
        {
            var (x, y) = (rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            var motion = new Sdl.Event { Type = (uint)Sdl.EventType.MouseMotion };
            motion.Motion.WindowID = WindowId;
            motion.Motion.X = x;
            motion.Motion.Y = y;
            Push(motion);
            foreach (var type in new[] { Sdl.EventType.MouseButtonDown, Sdl.EventType.MouseButtonUp })
            {
                var button = new Sdl.Event { Type = (uint)type };
                button.Button.WindowID = WindowId;
                button.Button.Button = 1;
                button.Button.X = x;
                button.Button.Y = y;
                Push(button);
            }
        }

        public void Dispose()
        {
            PgHost.Dispose();
            Window.Dispose();
        }
    }

    [Fact]
    public void FramesOfAGuiWithAButtonRunInAWindow()
    {
        using var host = new Host();
        var frames = 0;
        LayoutNode node = default;
        host.RunFrames(3, gui =>
        {
            frames++;
            node = gui.Node(Size.Pixels(120), Size.Pixels(40));
            using (node.Enter())
                gui.Button("OK");
        });

        // A frame runs its gui once a layout pass, and the first frame takes a second pass.
        Assert.Equal(3ul, host.PgHost.UserGui.State.CompletedFrameCount);
        Assert.True(frames >= 3);
        Assert.Equal(120, node.Rect.Width);
        Assert.False(host.PgHost.QuitRequested);
    }

    [Fact]
    public void AMouseClickPushedAsAnSdlEventReachesTheButton()
    {
        using var host = new Host();
        var clicks = 0;
        LayoutNode node = default;
        void OnGui(Gui gui)
        {
            node = gui.Node(Size.Pixels(120), Size.Pixels(40));
            using (node.Enter())
                if (gui.Button("OK"))
                    clicks++;
        }

        host.RunFrames(2, OnGui);
        Assert.Equal(0, clicks);
        host.Click(node.Rect);
        host.RunFrames(3, OnGui);

        Assert.Equal(1, clicks);
    }

    [Fact]
    public void AKeyPressTypesIntoTheFocusedTextBox()
    {
        using var host = new Host();
        var text = "";
        LayoutNode node = default;
        void OnGui(Gui gui)
        {
            using (gui.Node(Size.Pixels(200), Size.Pixels(40)).Enter())
            {
                var box = gui.TextInput(text);
                text = box.Value;
                node = box.LayoutNode; // the box fits its text, so it is clicked on its own rect
            }
        }

        host.RunFrames(2, OnGui);
        host.Click(node.Rect);
        host.RunFrames(2, OnGui);

        // A key press as SDL reports it: the key, then the text it types.
        var key = new Sdl.Event { Type = (uint)Sdl.EventType.KeyDown };
        key.Key.WindowID = host.WindowId;
        key.Key.Key = Sdl.Keycode.A;
        host.Push(key);
        var typed = Marshal.StringToCoTaskMemUTF8("a");
        try
        {
            var input = new Sdl.Event { Type = (uint)Sdl.EventType.TextInput };
            input.Text.WindowID = host.WindowId;
            input.Text.Text = typed;
            host.Push(input);
            host.RunFrames(3, OnGui);
        }
        finally
        {
            Marshal.FreeCoTaskMem(typed);
        }

        Assert.Equal("a", text);
    }
}
