/*
 * The program's start: reads the settings file (client.ini beside the program, or the path given
 * as the first argument), opens the window and runs the client frame by frame on the main thread
 * until the window is closed. Work that other threads post back to the main thread runs between
 * frames. Opening a second project starts the program again with --project and ends this one.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using IXDATOR.Client.App;
using IXDATOR.Client.Ui.Chrome;
using IXDATOR.Core.Client;
using IXDATOR.Core.Rpc;
using IXDATOR.Ui.Host;
using RalnoNia.SDL3;

namespace IXDATOR.Client.Desktop;

internal static class Program
{
	static int Main(string[] args)
	{
		var arguments = args.ToList();
		Guid? startProject = null;
		var projectIndex = arguments.IndexOf("--project");
		if (projectIndex >= 0 && projectIndex + 1 < arguments.Count)
		{
			startProject = Guid.Parse(arguments[projectIndex + 1]);
			arguments.RemoveRange(projectIndex, 2);
		}

		var settingsPath = arguments.Count > 0 ? arguments[0] : Path.Combine(AppContext.BaseDirectory, "client.ini");
		ClientOptions options;
		try
		{
			options = ClientOptions.Parse(File.ReadAllText(settingsPath));
		}
		catch (Exception e) when (e is FormatException or IOException)
		{
			Console.Error.WriteLine($"{settingsPath}: {e.Message}");
			return 1;
		}

		var mainThread = new MainThreadContext();
		SynchronizationContext.SetSynchronizationContext(mainThread);
		ManagedGui.UiTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();

		void RestartWithProject(Guid project)
		{
			Process.Start(Environment.ProcessPath!, [settingsPath, "--project", project.ToString()]);
			Environment.Exit(0);
		}

		var app = new ClientApp(new DirectoryClient(options.Server), new ProjectServer(), mainThread,
			RestartWithProject, startProject);

		if (OperatingSystem.IsLinux())
			SDL3Platform.Options.Flags |= Sdl3PlatformFlags.CpuFirstFrames;
		SDL3Platform.Init();
		using var window = new PgSdlWindow("IXDATOR");
		using var host = new PgSdlHost(window);
		GuiRoot.InitializeGui(host.UserGui);

		while (!host.QuitRequested)
		{
			host.PollEvents();
			mainThread.RunPending();
			host.UiScaleMultiplier = app.UiScaleMultiplier;
			host.RunFrame(() => AppRoot.OnGui(host.UserGui, app));
			GuiRoot.AfterFrame();
			host.Present();
		}

		return 0;
	}

	/// <summary>
	/// Queues what other threads post, for the main thread to run between frames.
	/// </summary>
	sealed class MainThreadContext : SynchronizationContext
	{
		readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _pending = new();

		public override void Post(SendOrPostCallback d, object? state) => _pending.Enqueue((d, state));

		public void RunPending()
		{
			while (_pending.TryDequeue(out var work))
				work.Callback(work.State);
		}
	}
}
