/*
 * Runs a real project server and talks to it as clients do, over WebSockets through the generated
 * procedure proxies. Setup starts the server, signs up one user and creates a project; each test
 * opens its own connections, which DisposeAsync closes before it stops the server and deletes the
 * local folder. Change sets are built in a throwaway local database and sent to the server, which
 * pushes them to the project's other connections.
 */
using System.Net.WebSockets;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Core;
using IXDATOR.Core.Generated;
using IXDATOR.Core.Rpc;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Server;
using Xunit;

namespace IXDATOR.Tests;

public class ProjectServerTests : IAsyncLifetime
{
    /// <summary>
    /// Root for the local databases NewFolders makes, unique to each test instance.
    /// </summary>
    private readonly string _localDir = Path.Combine(Path.GetTempPath(), "ixdator-local-" + Guid.NewGuid());
    private TestServer _server = null!;
    private LoginResponse _ann;
    private ProjectInfo _project = null!;
    /// <summary>
    /// Every opened endpoint, disposed in DisposeAsync before the server stops.
    /// </summary>
    private readonly List<IAsyncDisposable> _connections = new();

    public async Task InitializeAsync()
    {
        _server = await TestServer.Start();
        _ann = await _server.SignUp("ann");
        _project = await _server.CreateProject(_ann.Token, "Plan");
    }

    public async Task DisposeAsync()
    {
        foreach (var connection in _connections)
            await connection.DisposeAsync();
        await _server.DisposeAsync();
        if (Directory.Exists(_localDir)) Directory.Delete(_localDir, true);
    }

    /// <summary>
    /// Records only change-set pushes: the first completes ChangeSet, and TrySetResult ignores
    /// later ones.
    /// </summary>
    private sealed class Pushes : IClientProcedures
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's await from resuming inline inside the
        /// dispatcher's call.
        /// </summary>
        public readonly TaskCompletionSource<NetworkChangeSetContainer> ChangeSet = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void SendChangeSet(NetworkChangeSetContainer changeSet) => ChangeSet.TrySetResult(changeSet);
        public void SendModelEdits(ModelEdit[] edits, int newModelVersion) { }
        public void SendNewHistoryCommit(HistoryCommit historyCommit) { }
    }

    /// <summary>
    /// A client connection through the generated proxy over a real WebSocket, opened as the client's load starts:
    /// the server takes a connection among the project's (to push to) after the socket opens, before its first answer.
    /// </summary>
    private async Task<(IServerProcedures Server, Pushes Pushes)> Open()
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(await _server.ConnectUri(_ann.Token, _project.Id), CancellationToken.None);
        var pushes = new Pushes();
        var endpoint = new RpcEndpoint(new WebSocketFrameTransport(socket),
            PipelineInfo.EmptyInfo(new GeneratedClientProceduresDispatcher(pushes)));
        _connections.Add(endpoint);
        // The receive loop is started and not awaited.
        _ = endpoint.RunAsync();
        var server = new GeneratedServerProcedures(endpoint);
        // Awaiting one answer means the server has taken this connection among the project's, so
        // pushes from another save can reach it.
        await server.GetCurrentUserId();
        return (server, pushes);
    }

    /// <summary>The change set of new folders, made in a local database seeded like the project's.</summary>
    private NetworkChangeSetContainer NewFolders(out Guid[] ids, params string[] names)
    {
        // A new folder for each call, so each change set starts from a freshly seeded database.
        using var local = new ProjectHost(Path.Combine(_localDir, Guid.NewGuid().ToString()));
        using var session = new DbSession(local.Environment);
        ids = names.Select(name => new Folder(session) { Name = name }.ObjId).ToArray();
        // Nothing is committed locally; the session's pending change set is converted for the
        // wire.
        return NetworkChangeSetContainer.FromChangeSet(session.Store.ChangeSet);
    }

    [Fact]
    public async Task SavedObjectReachesTheOtherConnection()
    {
        var a = await Open();
        var b = await Open();

        var saved = await a.Server.Save(NewFolders(out var ids, "Plans"));

        Assert.True(saved.Success);
        // Waits at most ten seconds for the push to reach the second connection.
        var pushed = await b.Pushes.ChangeSet.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.NotEmpty(pushed.Data);
        Assert.Contains(ids[0], await b.Server.SearchType(Folder.TypId));
    }

    [Fact]
    public async Task SaveBreakingAMandatoryFieldIsRefused()
    {
        var a = await Open();
        var model = await a.Server.GetModel();
        // Adds a mandatory string Code field to Folder in the active model.
        var code = ModelEditing.AddField(model.ActiveModelKey, new FieldData
        {
            Id = Guid.NewGuid(),
            Name = "Code",
            Key = "Code",
            IsMandatory = true,
            OwningEntityRef = new ModelItemRef<EntityDefinition>("BaseModel.Folder"),
            FieldTypeInfo = new FieldTypeInfo { Ref = new ModelItemRef<FieldType>("BaseModel.String") },
        });
        // The current model version is passed as the base the edit applies to.
        Assert.True((await a.Server.SaveModel([code], model.ModelVersion)).Success);

        var saved = await a.Server.Save(NewFolders(out var ids, "No code"));

        // The new folder has no Code, so the save is refused with one Mandatory error on it and
        // stores nothing.
        Assert.False(saved.Success);
        var error = Assert.Single(saved.Errors);
        Assert.Equal((ids[0], "BaseModel.Mandatory"), (error.ObjId, error.ValidationMessage.RuleCode));
        Assert.DoesNotContain(ids[0], await a.Server.SearchType(Folder.TypId));
    }

    [Fact]
    public async Task QueryTextReturnsTheMatchingRows()
    {
        var a = await Open();
        Assert.True((await a.Server.Save(NewFolders(out var ids, "Plans", "Notes"))).Success);

        // The query keeps only Folder objects named Plans, so Notes is left out.
        var result = await a.Server.ExecuteQueryText($"typ({Folder.TypId}).Where(x => x.Name == \"Plans\")");

        Assert.True(result.Success);
        Assert.Equal([ids[0]], result.ObjectIds);
        Assert.NotEmpty(result.Objects.Data!);
    }
}
