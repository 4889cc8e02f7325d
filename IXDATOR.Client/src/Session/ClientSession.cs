/*
 * Holds a client's local database state and batches object fetches from the server. ClientObjStore
 * gathers ids asked for during a frame, sends them as one GetObjData call at the start of the next
 * frame, and reports each id as found, loading or missing. ClientSession owns a database
 * environment, two sessions opened on it and helper managers built from the shared client state,
 * and disposes the database parts together.
 */
using IXDATOR.BaseModel;
using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.Ui;
using IXDATOR.BaseModel.Ui.Controls;
using IXDATOR.Core;
using IXDATOR.Core.Plugins;
using IXDATOR.Core.Rpc;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Ui.Host;
using IXDATOR.Client.Ui.Panels;
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.InteropServices;
using PerfTrace = IXDATOR.Data.PerfTrace;

namespace IXDATOR.Client.Session
{
	internal sealed class ClientObjStore
	{
		private ClientState _clientState;

		/// <summary>
		/// Ids queued since the last BeforeFirstPassOfFrame; allPendingObjs holds ids whose fetch
		/// call is in flight, and RequestObj skips those.
		/// </summary>
		private HashSet<Guid> requestedObjsThisFrame;
		private HashSet<Guid> allPendingObjs;
		// Objects this session has tried to load at least once.
		private HashSet<Guid> everRequestedObjs;

		public ClientObjStore(ClientState clientState)
		{
			_clientState = clientState;
			requestedObjsThisFrame = [];
			allPendingObjs = [];
			everRequestedObjs = [];
		}

		public void BeforeFirstPassOfFrame()
		{
			if (requestedObjsThisFrame.Count > 0)
			{
				ClientData.RunAsync(async () =>
				{
					Guid[] objs = [.. requestedObjsThisFrame];

					var task = _clientState.ServerProcedures.GetObjData(objs);

					foreach (var obj in objs)
					{
						// Ids are marked pending only after GetObjData has been called, and they
						// stay pending until its task ends.
						allPendingObjs.Add(obj);
					}

					try
					{
						await task;
					}
					finally
					{
						// Runs even if the fetch fails, so a failed id stops counting as
						// outstanding; GetObjByGuid then reports it as NotFound, because
						// everRequestedObjs still holds it and GetObjByGuid won't request it
						// again.
						foreach (var obj in objs)
						{
							allPendingObjs.Remove(obj);
						}
					}
				});
			}
			requestedObjsThisFrame.Clear();
		}

		public void RequestObj(Guid objId)
		{
			if (!allPendingObjs.Contains(objId))
			{
				requestedObjsThisFrame.Add(objId);
			}
		}

		private bool IsRequestOutstanding(Guid objId)
		{
			return allPendingObjs.Contains(objId) || requestedObjsThisFrame.Contains(objId);
		}

		/// <summary>
		/// Example: for an id missing locally, the first call queues a request and returns Loading;
		/// while the id is queued or in flight, later calls still return Loading; once the fetch
		/// ends without the object appearing in BaseSession, they return NotFound.
		/// </summary>
		public (State, RootEntity) GetObjByGuid(Guid objId)
		{
			if (_clientState.BaseSession.GetObjFromGuid<RootEntity>(objId) is { } obj)
			{
				return (State.Found, obj);
			}

			// First access to this id: request it from the server.
			if (everRequestedObjs.Add(objId))
			{
				RequestObj(objId);
				return (State.Loading, default);
			}

			// Already requested: still loading while the request is outstanding, otherwise it doesn't exist.
			return (IsRequestOutstanding(objId) ? State.Loading : State.NotFound, default);
		}
	}

	internal sealed class ClientSession : IDisposable
	{
		/// <summary>
		/// Built once, on first use, from the base plugin's model document, with field types
		/// resolved from the base model and UI control assemblies.
		/// </summary>
		private static readonly Lazy<ModelCollection> BaseCollection = new(static () => ModelCollection.Create(ImmutableCollectionsMarshal.AsImmutableArray<ModelData>([BaseModelPlugin.ReadModelDocument()]),
			new AssemblyFieldTypeResolver(ImmutableCollectionsMarshal.AsImmutableArray(new Assembly[] { BaseModelPlugin.Assembly, typeof(TextControl).Assembly }))));

		public readonly DbEnvironment Environment;
		public readonly DbSession BaseSession;
		public readonly DbSession ConfigSession;
		public readonly ModelApplier ModelApplier;
		public readonly ModelDraft ModelDraft;
		public readonly LayoutManager LayoutManager;
		public readonly SettingsManager SettingsManager;

		public readonly SortedList<DateTime, HistoryCommit> Commits = [];

		public Guid UserId;
		/// <summary>
		/// LostConnection treats 0 as no connection established yet.
		/// </summary>
		public int ConnectionId;
		public string ActiveModelKey = "";

		public bool LostConnection(RpcEndpoint endpoint)
		{
			// A set id counts as lost when the endpoint is disconnected or has reconnected under
			// another id; while ConnectionId is 0 this returns false.
			return ConnectionId != 0 && (!endpoint.IsConnected || endpoint.ConnectionId != ConnectionId);
		}

		public static ModelCollection BaseModelCollection => BaseCollection.Value;

		public ClientSession(ClientState clientState, PluginHost pluginHost)
		{
			using var _trace = PerfTrace.Systrace.BeginEvent("Create ClientSession");
			// Both sessions are opened on the same fresh environment, built from the base model
			// collection.
			Environment = BaseModelDatabase.CreateEmptyClientDb(BaseModelCollection);
			BaseSession = new DbSession(Environment);
			ConfigSession = new DbSession(Environment);
			ModelApplier = new ModelApplier(clientState, pluginHost.Resolver);
			ModelDraft = new ModelDraft(clientState);
			LayoutManager = new LayoutManager(clientState);
			SettingsManager = new SettingsManager(clientState);
		}

		public bool HasUnsavedChanges()
		{
			return BaseSession.HasChanges() || ConfigSession.HasChanges();
		}

		public void Dispose()
		{
			// The sessions are disposed before the environment they were opened on.
			BaseSession.Dispose();
			ConfigSession.Dispose();
			Environment.Dispose();
		}
	}
}
