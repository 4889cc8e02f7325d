/*
 * Opens connections to a project's server: the directory gives a one-time ticket that admits the
 * signed-in account, and the project's WebSocket address carries it. Each connection is one
 * WebSocket, framed for the RPC endpoint by WebSocketFrameTransport.
 */
using System.Net.WebSockets;
using IXDATOR.Core.Rpc;

namespace IXDATOR.Core.Client;

/// <summary>Where the connections to a project come from.</summary>
internal interface IProjectServer
{
	/// <summary>A new, open connection to the project; throws when no ticket is given or the server can't be reached.</summary>
	Task<IRpcFrameTransport> Connect(DirectoryClient directory, ProjectInfo project);
}

internal sealed class ProjectServer : IProjectServer
{
	public async Task<IRpcFrameTransport> Connect(DirectoryClient directory, ProjectInfo project)
	{
		var ticket = await directory.GetTicket(project.Id);
		if (ticket.Status != DirectoryStatus.Ok)
			throw new IOException($"No ticket for the project {project.Name} ({ticket.Status}).");

		var socket = new ClientWebSocket();
		try
		{
			await socket.ConnectAsync(DirectoryClient.ConnectUri(project, ticket.Value!), CancellationToken.None);
		}
		catch
		{
			socket.Dispose();
			throw;
		}
		return new WebSocketFrameTransport(socket);
	}
}
