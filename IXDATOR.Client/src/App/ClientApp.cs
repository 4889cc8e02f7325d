using System;
using System.Threading;
using System.Threading.Tasks;
using IXDATOR.Core.Client;
using IXDATOR.Client.Session;
using IXDATOR.Client.Ui;
using RalnoNia;
using IXDATOR.Core.Rpc;

namespace IXDATOR.Client.App;

/// <summary>
///     The client's application boundary: the directory account plus at most one open project. Everything a
///     directory screen needs lives on the account; everything a project screen needs lives on its state. A
///     second project never coexists with the first in-process — opening one restarts the client into it.
/// </summary>
internal sealed class ClientApp {
	/// <summary>The client's main-thread synchronization context: projects attach their data to it.</summary>
	public SynchronizationContext MainThread { get; }

	private readonly Action<Guid> _restartWithProject;
	public Guid? StartProject;

	public ClientApp(
		DirectoryClient directory, IProjectServer server,
		SynchronizationContext mainThread, Action<Guid> restartWithProject, Guid? startProject = null) {
		_restartWithProject = restartWithProject;
		Directory = directory;
		Server = server;
		MainThread = mainThread;
		ThreadManager.SetMainThread();
		StartProject = startProject;
		UiScaleMultiplier = 1;
	}

	public DirectoryClient Directory { get; }
	public IProjectServer Server { get; }

	/// <summary>The open project's client state; null while only the directory screens show.</summary>
	public ClientState? Project { get; private set; }

	/// <summary>
	///     Opens a project's client state, or switches to one if a project is already open. Switching restarts the
	///     client with the project, since everything downstream of the database assumes one per process.
	/// </summary>
	public ClientState OpenProject(ProjectInfo project) {
		ShowProjectsOverview = false;
		if (project == Project?.Project)
			return Project;
		if (Project is not null) {
			_restartWithProject(project.Id);
			return Project;
		}
		Project = ProjectLoader.Start(this, project);
		return Project;
	}

	private Task<DirectoryResult<ProjectInfo[]>>? _prefetchedProjects;
	public float UiScaleMultiplier;
	public bool ProjectsRequested;
	public bool ShowProjectsOverview;

	/// <summary>
	///     Starts the account and project requests off the main thread, so they run while the main thread is busy
	///     loading a project database — and so the choose-a-project screen already has its data when it appears.
	/// </summary>
	public void PrefetchProjects() {
		if (Directory.Token is null)
			return;
		_prefetchedProjects = Task.Run(() => {
			SynchronizationContext.SetSynchronizationContext(MainThread);
			try {
				return RequestProjects();
			} finally {
				SynchronizationContext.SetSynchronizationContext(null);
			}
		});
	}

	/// <summary>The prefetched project request, or a fresh one when none was prefetched (or it was already consumed).</summary>
	public Task<DirectoryResult<ProjectInfo[]>> TakeProjectsRequest() {
		var projects = _prefetchedProjects ?? RequestProjects();
		_prefetchedProjects = null;
		return projects;
	}

	private async Task<DirectoryResult<ProjectInfo[]>> RequestProjects() {
		var account = Directory.RefreshAccount();
		var projects = await Directory.RefreshProjects();
		await account;
		return projects;
	}

	/// <summary>Deletes the session and discards the cached account and project list; the sign-in screen shows.</summary>
	public async Task Logout() {
		ShowProjectsOverview = true;
		var logout = Directory.Logout();
		Project?.Transport.Disconnect();
		await logout;
	}
}
