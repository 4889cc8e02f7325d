using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.InteropServices;
using IXDATOR.Client.App;
using IXDATOR.Client.Diagnostics;
using IXDATOR.Client.Ui.Chrome;
using IXDATOR.Core.Client;
using IXDATOR.Core.Rpc;
using RalnoNia;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer.Optional;
using Xunit;

namespace IXDATOR.Tests;

/// <summary>
/// The client as Program.Main joins it, without the window: a ClientApp on the stand-in server, its
/// frames drawn by AppRoot on a test gui, input through the relay, and the main-thread queue run
/// between frames. Its members are synchronous: awaiting on the test thread would wait on the queue.
/// </summary>
sealed partial class AppHarness : IDisposable
{
    static readonly List<ClientApp> Kept = [];
    public readonly TestServer Server;
    public readonly ClientApp App;
    public readonly TestGui Test = new();
    public Guid? Restarted;
    bool _brokenFrame;
    readonly GuiInputRelay _relay;
    readonly QueueContext _mainThread = new();
    readonly SynchronizationContext? _previous = SynchronizationContext.Current;
    readonly TextWriter _previousError = Console.Error;
    /// <summary>What the client logged as errors (exceptions its panels caught, among them).</summary>
    public readonly StringWriter Errors = new();

    public AppHarness()
    {
        Server = TestServer.Start().GetAwaiter().GetResult();
        Console.SetError(Errors);
        SynchronizationContext.SetSynchronizationContext(_mainThread);
        IXDATOR.Ui.Host.ManagedGui.UiTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
        App = new ClientApp(new DirectoryClient(Server.Address), new ProjectServer(), _mainThread, id => Restarted = id);
        _relay = GuiInputRelay.Create(AllocationContext.GlobalContext, Test.Gui);
        GuiRoot.InitializeGui(Test.Gui);
        // The client's managed objects live for the process; an earlier test's may sit at this gui's storage addresses.
        GuiRoot.ManagedGui.ResetPass();
        GuiRoot.ManagedGui.ResetPass();
        GuiRoot.ManagedGui.afterFrameCallbacks.Clear();
    }

    public void Frames(int count = 1)
    {
        for (var i = 0; i < count; i++)
        {
            _mainThread.RunPending();
            _relay.DispatchEvents();
            try
            {
                Test.Frame(gui => AppRoot.OnGui(gui, App), 1280, 800);
            }
            catch
            {
                // A pass left unfinished leaves the client's frame storage behind: the test ends here, with its own error.
                _brokenFrame = true;
                throw;
            }
            GuiRoot.AfterFrame();
        }
    }

    /// <summary>Runs frames until <paramref name="done"/> holds, for at most ten seconds.</summary>
    public void Until(Func<bool> done, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what + "\n" + UiQuery.Dump(Test.Gui) + Errors);
            Frames();
            Thread.Sleep(5);
        }
    }

    public UiNode Find(string text)
    {
        UiNode? found = null;
        Until(() => (found = UiQuery.Find(Test.Gui, text).FirstOrDefault()) != null, "\"" + text + "\"");
        return found!;
    }

    /// <summary>The node whose text is exactly <paramref name="text"/>, after the node with <paramref name="under"/> if given.</summary>
    public UiNode FindExact(string text, string? under = null)
    {
        UiNode? found = null;
        Until(() => (found = UiQuery.Snapshot(Test.Gui).Descendants()
            .SkipWhile(x => under != null && x.Text?.Contains(under) != true)
            .FirstOrDefault(x => x.Text == text)) != null, "\"" + text + "\"");
        return found!;
    }

    public void Click(PgRect rect)
    {
        _relay.Enqueue(InputEvent.CreateSetCursorPosition(rect.Center));
        Frames();
        _relay.Enqueue(InputEvent.CreateMouseButtonDown(MouseButtons.Left));
        _relay.Enqueue(InputEvent.CreateMouseButtonUp(MouseButtons.Left));
        Frames(3);
    }

    public void Click(string text) => Click(Find(text).Rect);

    public void RightClick(PgRect rect)
    {
        _relay.Enqueue(InputEvent.CreateSetCursorPosition(rect.Center));
        Frames();
        _relay.Enqueue(InputEvent.CreateMouseButtonDown(MouseButtons.Right));
        _relay.Enqueue(InputEvent.CreateMouseButtonUp(MouseButtons.Right));
        Frames(3);
    }

    /// <summary>Types into the focused element, as the platform reports text.</summary>
    public unsafe void Type(string text)
    {
        var utf8 = Marshal.StringToCoTaskMemUTF8(text);
        try
        {
            _relay.Enqueue(InputEvent.CreateTextInput(StringView.FromUtf8(new ReadOnlySpan<byte>((void*)utf8, System.Text.Encoding.UTF8.GetByteCount(text)))));
            Frames(2);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8);
        }
    }

    public void Press(Key key)
    {
        _relay.Enqueue(InputEvent.CreateKeyDown(key));
        _relay.Enqueue(InputEvent.CreateKeyUp(key));
        Frames(3);
    }

    /// <summary>Types into the input under a label.</summary>
    public void TypeInto(string label, string text)
    {
        Click(FindExact(label).Parent!.Children[1].Rect);
        Type(text);
    }

    /// <summary>Signs in through the login screen with the account the stand-in server was given.</summary>
    public void SignIn(string name, string password)
    {
        if (name != "") TypeInto("Username", name);
        TypeInto("Password", password);
        Press(Key.Enter);
    }

    /// <summary>Signs in with a new account, to the projects overview.</summary>
    public void SignedIn(string name = "anna")
    {
        Task.Run(() => Server.SignUp(name)).GetAwaiter().GetResult();
        Frames(2);
        SignIn(name, name + "-pw");
        Find("New Project");
        // The account's avatar comes in with the account; a person clicks only once the screen has settled.
        Until(() => App.Directory.Account != null, "the account");
        Frames(2);
    }

    /// <summary>Signs in and opens a new project from the projects overview, to its loaded workspace.</summary>
    public IXDATOR.Client.ClientState OpenedProject(string project = "Garden")
    {
        SignedIn();
        Click("New Project");
        TypeInto("Name", project);
        Click("Next");
        Click("Create project");
        Click(project);
        Until(() => App.Project?.IsLoaded == true, "the project to load");
        return App.Project!;
    }

    public void Dispose()
    {
        if (!_brokenFrame) Frames();
        _relay.Dispose();
        Test.Dispose();
        SynchronizationContext.SetSynchronizationContext(_previous);
        Console.SetError(_previousError);
        Server.DisposeAsync().AsTask().GetAwaiter().GetResult();
        // The program's client lives as long as its process, its project's databases with it; so do the tests' (LMDB
        // fails in the finalizer of a database, transaction or cursor that was left open).
        Kept.Add(App);
    }

    sealed class QueueContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _pending = new();
        public override void Post(SendOrPostCallback d, object? state) => _pending.Enqueue((d, state));

        public void RunPending()
        {
            while (_pending.TryDequeue(out var work)) work.Callback(work.State);
        }
    }
}
