/*
 * Tests the client's project connection against TestServer. Before each test, InitializeAsync
 * starts the server, signs up and logs in an account, and creates the project both tests use;
 * DisposeAsync stops the server afterwards. One test reconnects the same endpoint after a
 * disconnect; the other signs out first and expects Connect to fail.
 */
using IXDATOR.Core.Client;
using IXDATOR.Core.Generated;
using IXDATOR.Core.Rpc;
using Xunit;

namespace IXDATOR.Tests;

/// <summary>The client's connection to a project: a ticket from the directory, the WebSocket, the RPC over it.</summary>
public class ConnectionTests : IAsyncLifetime
{
    private TestServer _server = null!;
    private DirectoryClient _directory = null!;
    private ProjectInfo _project = null!;

    public async Task InitializeAsync()
    {
        _server = await TestServer.Start();
        await _server.SignUp("ann");
        _directory = new DirectoryClient(_server.Address);
        // Login gives null on success.
        Assert.Null(await _directory.Login("ann", "ann-pw"));
        _project = (await _directory.CreateProject("Plan")).Value!;
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    [Fact]
    public async Task ProjectAnswersAndConnectsAgainAfterADisconnect()
    {
        var transport = new ProjectTransport(new ProjectServer(), _directory, _project);
        await using var endpoint = new RpcEndpoint(transport, PipelineInfo.NullInfo);
        var server = new GeneratedServerProcedures(endpoint);
        var account = (await _directory.RefreshAccount()).Value!;

        await transport.Connect();
        var run = endpoint.RunAsync();
        Assert.Equal(account.AccountId, await server.GetCurrentUserId());

        transport.Disconnect();
        // Disconnect ends the endpoint's run loop; WaitAsync turns a hang into a failure after ten
        // seconds.
        await run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(endpoint.IsConnected);

        await transport.Connect();
        run = endpoint.RunAsync();
        Assert.Equal(account.AccountId, await server.GetCurrentUserId());
        // The same endpoint counts this as its second connection.
        Assert.Equal(2, endpoint.ConnectionId);
        transport.Disconnect();
        await run.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task SignedOutAccountGetsNoConnection()
    {
        await _directory.Logout();

        await Assert.ThrowsAsync<IOException>(() => new ProjectServer().Connect(_directory, _project));
    }
}
