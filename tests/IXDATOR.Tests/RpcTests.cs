/*
 * Tests the RPC layer with no network: two endpoints joined by in-memory channels, each with the
 * generated proxy for the other side's procedures and a generated dispatcher for its own. Server
 * procedures read a database in a temporary folder removed on dispose; only search and history are
 * served and the rest throw. The tests check answers and their content encoding, pushes from
 * server to client, failures carried back with their reason, the message log, and pending requests
 * failing once the connection closes.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Client.Diagnostics;
using IXDATOR.Core;
using IXDATOR.Core.Generated;
using IXDATOR.Core.Rpc;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.Querying;
using Xunit;

namespace IXDATOR.Tests;

public sealed class RpcTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, deleted with its
    /// contents in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ixdator-rpc-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>One end of an in-memory connection: what one side sends, the other receives.</summary>
    private sealed class MemoryFrameTransport(ChannelWriter<byte[]> outgoing, ChannelReader<byte[]> incoming) : IRpcFrameTransport
    {
        /// <summary>
        /// Two unbounded channels, crossed: the first transport writes a and reads b, the second
        /// writes b and reads a, so what either end sends the other receives.
        /// </summary>
        public static (MemoryFrameTransport, MemoryFrameTransport) Pair()
        {
            var a = Channel.CreateUnbounded<byte[]>();
            var b = Channel.CreateUnbounded<byte[]>();
            return (new(a.Writer, b.Reader), new(b.Writer, a.Reader));
        }

        /// <summary>The content encoding of each frame received.</summary>
        public readonly ConcurrentQueue<ContentEncoding> Received = new();

        public bool CanReconnect => false;
        public ConnectionStatus GetConnectionStatus() => ConnectionStatus.Connected;
        public Task Connect() => Task.CompletedTask;

        /// <summary>
        /// ToArray copies the frame so the channel holds its own bytes; the result is false once
        /// this end was disposed and its channel completed.
        /// </summary>
        public ValueTask<bool> SendFrameAsync(ReadOnlyMemory<byte> frame, CancellationToken cancellationToken = default)
            => ValueTask.FromResult(outgoing.TryWrite(frame.ToArray()));

        public async ValueTask<(ReadOnlyMemory<byte> Frame, bool EndOfStream)> ReceiveFrameAsync(CancellationToken cancellationToken = default)
        {
            // WaitToReadAsync is false only when the other end completed its channel and no frames
            // remain, which is reported as end of stream.
            if (!await incoming.WaitToReadAsync(cancellationToken))
                return (ReadOnlyMemory<byte>.Empty, true);
            var frame = await incoming.ReadAsync(cancellationToken);
            // The frame's first byte is recorded as its content encoding before the frame is
            // passed on.
            Received.Enqueue((ContentEncoding)frame[0]);
            return (frame, false);
        }

        public ValueTask DisposeAsync()
        {
            // Completing the outgoing channel makes the other end's receive report end of stream.
            outgoing.TryComplete();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>The project server's procedures over one database: search and history; the rest are not called here.</summary>
    private sealed class TestServerProcedures(DbEnvironment environment) : IServerProcedures
    {
        public Task<Guid[]> SearchQuery(SearchQuery searchQuery)
        {
            // Each search opens its own read-only session, disposed when the call returns.
            using var session = new DbSession(environment, readOnly: true);
            return Task.FromResult(Searcher.Search(session, searchQuery.TypId, searchQuery.SearchCriterion));
        }

        public Task<HistoryCommit[]> GetCommits(DateTime startTime, int count, Guid? onlyInvolvingObj = null)
            => Task.FromResult(History.GetCommits(environment, startTime, count, onlyInvolvingObj));

        /// <summary>
        /// This message is the reason the failing-procedure test expects to see on the client.
        /// </summary>
        public Task<ServerStatus> GetStatus(int a, int b) => throw new NotSupportedException("no status here");
        public Task<Guid> GetCurrentUserId() => throw new NotSupportedException();
        public Task<OpenProjectResult> OpenProject(Guid[] subscribeTypes) => throw new NotSupportedException();
        public Task<Guid> CreateUser(string userName) => throw new NotSupportedException();
        public Task<Guid[]> SubscribeType(Guid typId) => throw new NotSupportedException();
        public Task<QueryResult> ExecuteQueryText(string queryText) => throw new NotSupportedException();
        public Task<Guid[]> SearchType(Guid typId) => throw new NotSupportedException();
        public Task<ModelDocuments> GetModel() => throw new NotSupportedException();
        public Task<SaveResult> Save(NetworkChangeSetContainer changeSet) => throw new NotSupportedException();
        public Task<ModelSaveResult> SaveModel(ModelEdit[] edits, int baseModelVersion) => throw new NotSupportedException();
        public Task<ModelExportResult> ExportModel(string modelKey) => throw new NotSupportedException();
        public Task<EmptyResponse> GetObjData(Guid[] objs) => throw new NotSupportedException();
        public Task<CompiledPluginSet> GetPlugins() => throw new NotSupportedException();
        public Task<Guid[]> GetBreadcrumbsForObj(Guid startEntityId) => throw new NotSupportedException();
        public Task<BlobResponse> GetBlob(string bucket, string key) => throw new NotSupportedException();
        public Task<EmptyResponse> PutBlob(string bucket, string key, byte[] data, string? contentType) => throw new NotSupportedException();
    }

    /// <summary>The client's side of the pushes: hands on the commits it is sent.</summary>
    private sealed class TestClientProcedures : IClientProcedures
    {
        public readonly TaskCompletionSource<HistoryCommit> Commit = new();
        public void SendChangeSet(NetworkChangeSetContainer changeSet) => throw new NotSupportedException();
        public void SendModelEdits(ModelEdit[] edits, int newModelVersion) => throw new NotSupportedException();
        public void SendNewHistoryCommit(HistoryCommit historyCommit) => Commit.SetResult(historyCommit);
    }

    /// <summary>
    /// Server calls the server through the client endpoint, Push calls the client through the
    /// server endpoint, and ClientEnd shows which encodings the client received.
    /// </summary>
    private sealed record Connection(IServerProcedures Server, IClientProcedures Push, MemoryFrameTransport ClientEnd, RpcEndpoint Client);

    /// <summary>A client and a server endpoint, each with its generated proxy and dispatcher, as the program joins them.</summary>
    private static Connection Connect(IServerProcedures server, IClientProcedures client)
    {
        var (clientEnd, serverEnd) = MemoryFrameTransport.Pair();
        var clientRpc = new RpcEndpoint(clientEnd, PipelineInfo.EmptyInfo(new GeneratedClientProceduresDispatcher(client)));
        var serverRpc = new RpcEndpoint(serverEnd, PipelineInfo.EmptyInfo(new GeneratedServerProceduresDispatcher(server)));
        _ = clientRpc.RunAsync();
        _ = serverRpc.RunAsync();
        // The proxies wrap opposite endpoints: calls on Server leave through clientRpc, pushes on
        // Push through serverRpc.
        return new(new GeneratedServerProcedures(clientRpc), new GeneratedClientProcedures(serverRpc), clientEnd, clientRpc);
    }

    private Connection ConnectTo(DbEnvironment environment) => Connect(new TestServerProcedures(environment), new TestClientProcedures());

    /// <summary>
    /// Bounds each await to ten seconds so a lost answer fails the test instead of hanging it.
    /// </summary>
    private static Task<T> Within<T>(Task<T> task) => task.WaitAsync(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task FullTextSearchOnTheServerFindsAnObjectByAWordOfAStringField()
    {
        using var environment = BaseModelTests.OpenEnvironment(_folder);
        Guid bob;
        using (var session = new DbSession(environment))
        {
            _ = new User(session) { Name = "Ann Lee" };
            bob = new User(session) { Name = "Bob Stone" }.ObjId;
            // Committed so the search's own read-only session sees both users.
            session.Commit();
        }

        var connection = ConnectTo(environment);
        // Lowercase stone matches the second word of the second user's name, so the match ignores
        // case.
        var found = await Within(connection.Server.SearchQuery(new SearchQuery { TypId = User.TypId, SearchCriterion = new FullTextCriterion { Value = "stone" } }));
        Assert.Equal([bob], found);
        // This small answer comes back uncompressed.
        Assert.Equal(ContentEncoding.None, connection.ClientEnd.Received.Last());
        // Every word must be found.
        Assert.Empty(await Within(connection.Server.SearchQuery(new SearchQuery { TypId = User.TypId, SearchCriterion = new FullTextCriterion { Value = "bob lee" } })));
        Assert.True(connection.Client.IsConnected);
    }

    [Fact]
    public async Task CommitsComeBackGzippedNewestFirstAndPageBackwards()
    {
        using var environment = BaseModelTests.OpenEnvironment(_folder);
        User ann;
        using var session = new DbSession(environment);
        // Three commits: the first user's creation is 1, the second user's creation 2, the rename
        // 3.
        ann = new User(session) { Name = "Ann" };
        session.Commit();
        _ = new User(session) { Name = "Bob" };
        session.Commit();
        ann.Name = "Anna";
        session.Commit();

        var connection = ConnectTo(environment);
        var newest = await Within(connection.Server.GetCommits(DateTime.UtcNow, 2));
        // This answer comes back gzipped, unlike the small search answer.
        Assert.Equal(ContentEncoding.Gzip, connection.ClientEnd.Received.Last());
        // Newest first: the rename (3), then the second user's creation (2).
        Assert.Equal([3L, 2L], newest.Select(x => x.CommitId.Id));
        var renamed = Assert.Single(newest[0].EventsByObject[ann.ObjId]);
        Assert.Equal((HistoryEventType.FldChanged, "Ann", "Anna"), (renamed.Type, renamed.OldValue, renamed.NewValue));

        // Paging back from the first page's oldest timestamp, only the first user's commits:
        // commit 2 is left out by the filter, leaving 1, its creation.
        var older = await Within(connection.Server.GetCommits(newest[^1].TimestampUtc, 10, ann.ObjId));
        Assert.Equal([1L], older.Select(x => x.CommitId.Id));
        Assert.Contains(older[0].EventsByObject[ann.ObjId], x => x.Type == HistoryEventType.ObjCreated && x.TypId == User.TypId);
    }

    [Fact]
    public async Task PushedCommitReachesTheClientDispatcher()
    {
        var client = new TestClientProcedures();
        // No database is needed: this server side only pushes.
        var connection = Connect(new TestServerProcedures(null!), client);
        var objId = Guid.NewGuid();
        // Sent through the server's proxy, the commit arrives through the client's dispatcher at
        // TestClientProcedures.
        connection.Push.SendNewHistoryCommit(new HistoryCommit
        {
            CommitId = new IncrementalId(7), TimestampUtc = DateTime.UtcNow, UserId = Guid.NewGuid(),
            EventsByObject = new() { [objId] = [HistoryEvent.ObjDeleted()] },
        });
        var commit = await Within(client.Commit.Task);
        Assert.Equal(7, commit.CommitId.Id);
        Assert.Equal(HistoryEventType.ObjDeleted, Assert.Single(commit.EventsByObject[objId]).Type);
    }

    [Fact]
    public async Task UnknownOrFailingProcedureFailsTheRequestWithTheReason()
    {
        var connection = Connect(new TestServerProcedures(null!), new TestClientProcedures());
        // A method name the dispatcher does not know fails with a message naming it.
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => Within(connection.Client.SendRequest<int>("Missing", [])));
        Assert.Contains("Missing", unknown.Message);
        // The server's NotSupportedException reaches the client as an InvalidOperationException
        // with the same message.
        var failing = await Assert.ThrowsAsync<InvalidOperationException>(() => Within(connection.Server.GetStatus(1, 2)));
        Assert.Equal("no status here", failing.Message);
    }

    [Fact]
    public async Task MessageLogPairsARequestWithItsFailedAnswer()
    {
        var connection = Connect(new TestServerProcedures(null!), new TestClientProcedures());
        var log = new RpcMessageLog();
        connection.Client.Observer = log;
        await Assert.ThrowsAsync<InvalidOperationException>(() => Within(connection.Server.GetStatus(1, 2)));

        var rows = new List<RpcMessageEntry>();
        log.CopyTo(rows);
        var row = Assert.Single(rows);
        // One row covers the outgoing request and its failed answer, marked complete.
        Assert.Equal((RpcTraceKind.RequestQueued, "GetStatus", true, true), (row.Kind, row.MethodName, row.IsOutgoing, row.IsComplete));
        Assert.True(row.RequestBytes > 0 && row.ResponseBytes > 0);
    }

    [Fact]
    public async Task ClosedConnectionFailsPendingRequests()
    {
        var (clientEnd, serverEnd) = MemoryFrameTransport.Pair();
        // No endpoint runs on the server end, so the request is never answered.
        var client = new RpcEndpoint(clientEnd, PipelineInfo.EmptyInfo(NullRpcDispatcher.Instance));
        var run = client.RunAsync();
        var pending = client.SendRequest<int>("Add", []);
        // Disposing the server end completes its outgoing channel, so the client's receive sees
        // end of stream.
        await serverEnd.DisposeAsync();
        await Assert.ThrowsAsync<IOException>(() => Within(pending));
        // The receive loop then ends on its own, leaving the endpoint disconnected.
        await run;
        Assert.False(client.IsConnected);
    }
}
