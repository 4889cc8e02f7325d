using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using IXDATOR.Core.Rpc;
using IXDATOR.Server;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace IXDATOR.Tests;

public class ServerTests : IAsyncLifetime
{
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "ixdator-server-" + Guid.NewGuid());
    private WebApplication _app = null!;
    private Uri _address = null!;

    public async Task InitializeAsync()
    {
        _app = ServerApp.Create(["--urls", "http://127.0.0.1:0", "--DataDir", _dataDir]);
        await _app.StartAsync();
        _address = new Uri(_app.Urls.First().TrimEnd('/') + "/");
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(_dataDir, true);
    }

    private HttpClient Client(string? token = null)
    {
        var client = new HttpClient { BaseAddress = _address };
        if (token != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    private async Task<LoginResponse> SignUp(string name)
    {
        var client = Client();
        (await client.PostAsJsonAsync(DirectoryPaths.Accounts, new CreateAccountRequest(name, name + "-pw"))).EnsureSuccessStatusCode();
        var login = await client.PostAsJsonAsync(DirectoryPaths.Login, new LoginRequest(name, name + "-pw"));
        return (await login.Content.ReadFromJsonAsync<LoginResponse>())!;
    }

    [Fact]
    public async Task CreatedAccountSignsInAndLogsOut()
    {
        var login = await SignUp("ann");
        var me = await Client(login.Token).GetFromJsonAsync<AccountInfo>(DirectoryPaths.Me);
        Assert.Equal(new AccountInfo(login.AccountId, "ann"), me);

        (await Client(login.Token).PostAsync(DirectoryPaths.Logout, null)).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client(login.Token).GetAsync(DirectoryPaths.Me)).StatusCode);
    }

    [Fact]
    public async Task WrongPasswordAndTakenNameAreRefused()
    {
        await SignUp("ann");
        var client = Client();
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await client.PostAsJsonAsync(DirectoryPaths.Login, new LoginRequest("ann", "wrong"))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict,
            (await client.PostAsJsonAsync(DirectoryPaths.Accounts, new CreateAccountRequest("ANN", "x"))).StatusCode);
    }

    [Fact]
    public async Task ProjectsListShowsOwnAndSharedProjectsWithTheServerAddress()
    {
        var ann = await SignUp("ann");
        var bob = await SignUp("bob");
        var created = await (await Client(ann.Token).PostAsJsonAsync(DirectoryPaths.Projects, new CreateProjectRequest("Plan")))
            .Content.ReadFromJsonAsync<ProjectInfo>();
        Assert.Equal(new ProjectInfo(created!.Id, "Plan", _address.ToString(), ProjectRole.Owner), created);
        Assert.Empty((await Client(bob.Token).GetFromJsonAsync<ProjectInfo[]>(DirectoryPaths.Projects))!);

        (await Client(ann.Token).PostAsJsonAsync(DirectoryPaths.Members(created.Id), new AddMemberRequest("bob", ProjectRole.Member)))
            .EnsureSuccessStatusCode();
        var bobs = await Client(bob.Token).GetFromJsonAsync<ProjectInfo[]>(DirectoryPaths.Projects);
        Assert.Equal([created with { Role = ProjectRole.Member }], bobs!);
    }

    [Fact]
    public async Task OnlyOwnersChangeMembersAndOnlyMembersGetTickets()
    {
        var ann = await SignUp("ann");
        var bob = await SignUp("bob");
        await SignUp("cy");
        var project = await (await Client(ann.Token).PostAsJsonAsync(DirectoryPaths.Projects, new CreateProjectRequest("Plan")))
            .Content.ReadFromJsonAsync<ProjectInfo>();

        Assert.Equal(HttpStatusCode.Forbidden, (await Client(bob.Token).PostAsync(DirectoryPaths.Ticket(project!.Id), null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client(bob.Token).PostAsync(DirectoryPaths.Ticket(Guid.NewGuid()), null)).StatusCode);
        (await Client(ann.Token).PostAsJsonAsync(DirectoryPaths.Members(project.Id), new AddMemberRequest("bob", ProjectRole.Member)))
            .EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Forbidden,
            (await Client(bob.Token).PostAsJsonAsync(DirectoryPaths.Members(project.Id), new AddMemberRequest("cy", ProjectRole.Member))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden,
            (await Client(bob.Token).DeleteAsync(DirectoryPaths.Member(project.Id, ann.AccountId))).StatusCode);

        (await Client(ann.Token).DeleteAsync(DirectoryPaths.Member(project.Id, bob.AccountId))).EnsureSuccessStatusCode();
        var members = await Client(ann.Token).GetFromJsonAsync<MemberInfo[]>(DirectoryPaths.Members(project.Id));
        Assert.Equal([new MemberInfo(ann.AccountId, "ann", ProjectRole.Owner)], members!);
    }

    [Fact]
    public async Task ConnectTakesATicketOnce()
    {
        var ann = await SignUp("ann");
        var project = await (await Client(ann.Token).PostAsJsonAsync(DirectoryPaths.Projects, new CreateProjectRequest("Plan")))
            .Content.ReadFromJsonAsync<ProjectInfo>();
        var ticket = await (await Client(ann.Token).PostAsync(DirectoryPaths.Ticket(project!.Id), null))
            .Content.ReadFromJsonAsync<ProjectTicketResponse>();
        var connect = new UriBuilder(new Uri(_address, DirectoryPaths.Connect(project.Id)))
            { Scheme = "ws", Query = DirectoryPaths.TicketQueryParameter + "=" + ticket!.Ticket }.Uri;

        using (var socket = new ClientWebSocket())
            await socket.ConnectAsync(connect, CancellationToken.None);
        using var again = new ClientWebSocket();
        await Assert.ThrowsAsync<WebSocketException>(() => again.ConnectAsync(connect, CancellationToken.None));
    }
}
