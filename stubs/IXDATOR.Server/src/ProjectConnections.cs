/*
 * Stand-in server: hands each accepted project WebSocket to the project server (ProjectServer.cs),
 * which keeps one database per project under the given folder and serves the RPC over the socket.
 */
using System.Net.WebSockets;
using IXDATOR.Core.Rpc;

namespace IXDATOR.Server;

internal sealed partial class ProjectConnections(string projectsDir) : IDisposable
{
    /// <summary>The folder that holds a folder per project.</summary>
    public string ProjectsDir { get; } = projectsDir;

    /// <summary>Runs until the connection ends or the server stops.</summary>
    public async Task Serve(Guid projectId, AccountInfo account, WebSocket socket, CancellationToken stopping)
    {
        var served = Task.CompletedTask;
        ServeProject(projectId, account, socket, stopping, ref served);
        await served;
        if (socket.State == WebSocketState.Open)
            await socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "the project connection ended", CancellationToken.None);
    }

    public void Dispose() => CloseProjects();

    /// <summary>Written in ProjectServer.cs: sets served to the task that serves the connection.</summary>
    partial void ServeProject(Guid projectId, AccountInfo account, WebSocket socket, CancellationToken stopping, ref Task served);

    /// <summary>Written in ProjectServer.cs: closes each project's database.</summary>
    partial void CloseProjects();
}
