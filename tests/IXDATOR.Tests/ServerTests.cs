/*
 * Starts the directory server in-process for each test and drives its HTTP endpoints and its
 * WebSocket connect with real clients. TestServer creates the app through ServerApp.Create on a
 * free local port with its own temporary data folder, and reads the bound address back after
 * start. Its helpers chain the usual calls: an account is created and then logged in, a project is
 * created with the returned token, and a connect address is built from a ticket fetched with that
 * token. ServerTests implements IAsyncLifetime, so every test gets a freshly started server with
 * empty data and stops it afterwards.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using IXDATOR.Core.Rpc;
using IXDATOR.Server;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace IXDATOR.Tests;

/// <summary>The stand-in server started in-process on 127.0.0.1 with a free port and an empty data folder.</summary>
internal sealed class TestServer : IAsyncDisposable
{
    /// <summary>
    /// A new Guid per instance keeps the data of servers running side by side apart; DisposeAsync
    /// deletes the whole folder.
    /// </summary>
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "ixdator-server-" + Guid.NewGuid());
    /// <summary>
    /// Only Start assigns this, so an instance built any other way has no app to stop or dispose.
    /// </summary>
    private WebApplication _app = null!;

    public Uri Address { get; private set; } = null!;

    public static async Task<TestServer> Start()
    {
        var server = new TestServer();
        // Port 0 lets the operating system pick a free port, so the real address is only known
        // once the app has started.
        server._app = ServerApp.Create(["--urls", "http://127.0.0.1:0", "--DataDir", server._dataDir]);
        await server._app.StartAsync();
        server.Address = new Uri(server._app.Urls.First().TrimEnd('/') + "/");
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        // The app is stopped and disposed before the folder is deleted, so the recursive delete
        // does not race with files the server still has open.
        await _app.StopAsync();
        await _app.DisposeAsync();
        Directory.Delete(_dataDir, true);
    }

    /// <summary>
    /// Each call builds a separate client, so a token set here never leaks into calls made without
    /// one.
    /// </summary>
    public HttpClient Client(string? token = null)
    {
        var client = new HttpClient { BaseAddress = Address };
        if (token != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// The password is always the name plus "-pw", so other code can log in again knowing only the
    /// name; a refused account creation throws, but the login status is not checked before its body
    /// is read.
    /// </summary>
    public async Task<LoginResponse> SignUp(string name)
    {
        var client = Client();
        (await client.PostAsJsonAsync(DirectoryPaths.Accounts, new CreateAccountRequest(name, name + "-pw"))).EnsureSuccessStatusCode();
        var login = await client.PostAsJsonAsync(DirectoryPaths.Login, new LoginRequest(name, name + "-pw"));
        return (await login.Content.ReadFromJsonAsync<LoginResponse>())!;
    }

    public async Task<ProjectInfo> CreateProject(string token, string name) =>
        (await (await Client(token).PostAsJsonAsync(DirectoryPaths.Projects, new CreateProjectRequest(name)))
            .Content.ReadFromJsonAsync<ProjectInfo>())!;

    /// <summary>The project's WebSocket address with a fresh ticket.</summary>
    public async Task<Uri> ConnectUri(string token, Guid projectId)
    {
        // The ticket is requested by a POST with no body and authorised only by the bearer token.
        var ticket = await (await Client(token).PostAsync(DirectoryPaths.Ticket(projectId), null))
            .Content.ReadFromJsonAsync<ProjectTicketResponse>();
        // The HTTP address is reused with the scheme switched to ws, and the ticket is passed as
        // the query parameter the server expects.
        return new UriBuilder(new Uri(Address, DirectoryPaths.Connect(projectId)))
            { Scheme = "ws", Query = DirectoryPaths.TicketQueryParameter + "=" + ticket!.Ticket }.Uri;
    }
}

public class ServerTests : IAsyncLifetime
{
    private TestServer _server = null!;

    public async Task InitializeAsync() => _server = await TestServer.Start();

    public async Task DisposeAsync() => await _server.DisposeAsync();

    private HttpClient Client(string? token = null) => _server.Client(token);

    private Task<LoginResponse> SignUp(string name) => _server.SignUp(name);

    [Fact]
    public async Task CreatedAccountSignsInAndLogsOut()
    {
        // The account read through Me must match the id returned at login and the chosen name.
        var login = await SignUp("ann");
        var me = await Client(login.Token).GetFromJsonAsync<AccountInfo>(DirectoryPaths.Me);
        Assert.Equal(new AccountInfo(login.AccountId, "ann"), me);

        (await Client(login.Token).PostAsync(DirectoryPaths.Logout, null)).EnsureSuccessStatusCode();
        // After logout the same token must get 401, so the logout has to invalidate the token on
        // the server side.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client(login.Token).GetAsync(DirectoryPaths.Me)).StatusCode);
    }

    [Fact]
    public async Task WrongPasswordAndTakenNameAreRefused()
    {
        await SignUp("ann");
        var client = Client();
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await client.PostAsJsonAsync(DirectoryPaths.Login, new LoginRequest("ann", "wrong"))).StatusCode);
        // "ANN" conflicts with "ann", which shows that names are compared without regard to case.
        Assert.Equal(HttpStatusCode.Conflict,
            (await client.PostAsJsonAsync(DirectoryPaths.Accounts, new CreateAccountRequest("ANN", "x"))).StatusCode);
    }

    [Fact]
    public async Task ProjectsListShowsOwnAndSharedProjectsWithTheServerAddress()
    {
        var ann = await SignUp("ann");
        var bob = await SignUp("bob");
        var created = await _server.CreateProject(ann.Token, "Plan");
        // The project's address is the server address with its trailing slash, exactly as Start
        // built it.
        Assert.Equal(new ProjectInfo(created.Id, "Plan", _server.Address.ToString(), ProjectRole.Owner), created);
        Assert.Empty((await Client(bob.Token).GetFromJsonAsync<ProjectInfo[]>(DirectoryPaths.Projects))!);

        (await Client(ann.Token).PostAsJsonAsync(DirectoryPaths.Members(created.Id), new AddMemberRequest("bob", ProjectRole.Member)))
            .EnsureSuccessStatusCode();
        var bobs = await Client(bob.Token).GetFromJsonAsync<ProjectInfo[]>(DirectoryPaths.Projects);
        // Bob sees the same record, changed only in its role, because `with` copies every other
        // field.
        Assert.Equal([created with { Role = ProjectRole.Member }], bobs!);
    }

    [Fact]
    public async Task OnlyOwnersChangeMembersAndOnlyMembersGetTickets()
    {
        var ann = await SignUp("ann");
        var bob = await SignUp("bob");
        await SignUp("cy");
        var project = await _server.CreateProject(ann.Token, "Plan");

        // A project the caller is not a member of gives 403, while a project id that does not
        // exist gives 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await Client(bob.Token).PostAsync(DirectoryPaths.Ticket(project.Id), null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client(bob.Token).PostAsync(DirectoryPaths.Ticket(Guid.NewGuid()), null)).StatusCode);
        (await Client(ann.Token).PostAsJsonAsync(DirectoryPaths.Members(project.Id), new AddMemberRequest("bob", ProjectRole.Member)))
            .EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Forbidden,
            (await Client(bob.Token).PostAsJsonAsync(DirectoryPaths.Members(project.Id), new AddMemberRequest("cy", ProjectRole.Member))).StatusCode);
        // A plain member can neither add members nor remove the owner.
        Assert.Equal(HttpStatusCode.Forbidden,
            (await Client(bob.Token).DeleteAsync(DirectoryPaths.Member(project.Id, ann.AccountId))).StatusCode);

        (await Client(ann.Token).DeleteAsync(DirectoryPaths.Member(project.Id, bob.AccountId))).EnsureSuccessStatusCode();
        var members = await Client(ann.Token).GetFromJsonAsync<MemberInfo[]>(DirectoryPaths.Members(project.Id));
        // After Bob is removed, only the owner is left in the member list.
        Assert.Equal([new MemberInfo(ann.AccountId, "ann", ProjectRole.Owner)], members!);
    }

    [Fact]
    public async Task ConnectTakesATicketOnce()
    {
        var ann = await SignUp("ann");
        var project = await _server.CreateProject(ann.Token, "Plan");
        var connect = await _server.ConnectUri(ann.Token, project.Id);

        // The first connect uses up the ticket; the socket is disposed, and the second connect
        // with the same address must fail.
        using (var socket = new ClientWebSocket())
            await socket.ConnectAsync(connect, CancellationToken.None);
        using var again = new ClientWebSocket();
        await Assert.ThrowsAsync<WebSocketException>(() => again.ConnectAsync(connect, CancellationToken.None));
    }
}
