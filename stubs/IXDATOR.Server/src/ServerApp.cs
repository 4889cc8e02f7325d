/*
 * Stand-in server, not the real product's: one small ASP.NET Core program that is both the
 * directory service (the DirectoryPaths routes: accounts, sign-in, projects, members, tickets) and
 * the project server behind projects/{id}/connect. Sign-in is plain: accounts made with
 * POST accounts and their passwords. It listens where the settings or --urls say
 * (appsettings.json: 127.0.0.1:5080) and keeps its files in DataDir.
 *
 *     dotnet run --project stubs/IXDATOR.Server -- [--urls http://127.0.0.1:5080] [--DataDir server-data]
 */
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using IXDATOR.Core.Rpc;

namespace IXDATOR.Server;

internal static class ServerApp
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        var dataDir = Path.GetFullPath(builder.Configuration["DataDir"] ?? "server-data", Environment.CurrentDirectory);
        var store = new DirectoryStore(dataDir);
        // Made by the container, so that it is disposed, closing the project databases, when the server stops.
        builder.Services.AddSingleton(_ => new ProjectConnections(Path.Combine(dataDir, "projects")));
        var app = builder.Build();
        var projects = app.Services.GetRequiredService<ProjectConnections>();
        app.UseWebSockets();

        // The address the server listens on, told to clients as each project's server.
        string ServerAddress() =>
            app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()
                .TrimEnd('/') + "/";

        AccountInfo? Caller(HttpContext http)
        {
            var header = http.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) ? store.AccountOfToken(header[7..]) : null;
        }

        IResult? Require(HttpContext http, Guid projectId, bool owner, out AccountInfo? account)
        {
            account = Caller(http);
            if (account == null) return Results.Unauthorized();
            var status = store.RoleIn(projectId, account.AccountId, out var role);
            if (status == StatusCodes.Status200OK && owner && role != ProjectRole.Owner) status = StatusCodes.Status403Forbidden;
            return status == StatusCodes.Status200OK ? null : Results.StatusCode(status);
        }

        app.MapPost(DirectoryPaths.Accounts, (CreateAccountRequest request) =>
            string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrEmpty(request.Password)
                ? Results.BadRequest()
                : store.CreateAccount(request.Username.Trim(), request.Password) is { } account
                    ? Results.Ok(account)
                    : Results.Conflict());

        app.MapPost(DirectoryPaths.Login, (LoginRequest request) =>
            store.Login(request.Username.Trim(), request.Password) is { } login ? Results.Ok(login) : Results.Unauthorized());

        app.MapPost(DirectoryPaths.Logout, (HttpContext http) =>
        {
            if (Caller(http) == null) return Results.Unauthorized();
            store.Logout(http.Request.Headers.Authorization.ToString()[7..]);
            return Results.NoContent();
        });

        app.MapGet(DirectoryPaths.Me, (HttpContext http) =>
            Caller(http) is { } account ? Results.Ok(account) : Results.Unauthorized());

        app.MapGet(DirectoryPaths.Projects, (HttpContext http) =>
            Caller(http) is { } account ? Results.Ok(store.ProjectsOf(account.AccountId, ServerAddress())) : Results.Unauthorized());

        app.MapPost(DirectoryPaths.Projects, (HttpContext http, CreateProjectRequest request) =>
            Caller(http) is not { } account ? Results.Unauthorized()
            : string.IsNullOrWhiteSpace(request.Name) ? Results.BadRequest()
            : Results.Ok(store.CreateProject(account.AccountId, request.Name.Trim(), ServerAddress())));

        app.MapPost(Route(DirectoryPaths.Ticket), (HttpContext http, Guid id) =>
            Require(http, id, false, out var account) ?? Results.Ok(new ProjectTicketResponse(store.IssueTicket(id, account!.AccountId))));

        var members = Route(DirectoryPaths.Members);
        app.MapGet(members, (HttpContext http, Guid id) =>
            Require(http, id, false, out _) ?? Results.Ok(store.Members(id)));

        app.MapPost(members, (HttpContext http, Guid id, AddMemberRequest request) =>
        {
            if (Require(http, id, true, out _) is { } refused) return refused;
            var status = store.AddMember(id, request.Username.Trim(), request.Role, out var added);
            return status == StatusCodes.Status200OK ? Results.Ok(added) : Results.StatusCode(status);
        });

        app.MapDelete(members + "/{accountId:guid}", (HttpContext http, Guid id, Guid accountId) =>
            Require(http, id, true, out _) ?? (store.RemoveMember(id, accountId) is var status && status == StatusCodes.Status200OK
                ? Results.NoContent()
                : Results.StatusCode(status)));

        app.Map(Route(DirectoryPaths.Connect), async (HttpContext http, Guid id) =>
        {
            if (!http.WebSockets.IsWebSocketRequest)
            {
                http.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            if (store.RedeemTicket(id, http.Request.Query[DirectoryPaths.TicketQueryParameter]) is not { } account)
            {
                http.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            await projects.Serve(id, account, socket, app.Lifetime.ApplicationStopping);
        });

        return app;
    }

    /// <summary>A per-project path of DirectoryPaths as a route template with the project id as {id}.</summary>
    private static string Route(Func<Guid, string> path) => path(Guid.Empty).Replace(Guid.Empty.ToString(), "{id:guid}");
}
