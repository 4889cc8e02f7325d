/*
 * The RPC transport of an open project: Connect opens a connection through the project server
 * unless one is open, Disconnect drops it (the endpoint's RunAsync then ends), and the next Connect
 * opens a fresh one, so the same endpoint runs again over a new connection.
 */
using IXDATOR.Core.Client;

namespace IXDATOR.Core.Rpc;

internal interface IProjectTransport : IRpcFrameTransport
{
	/// <summary>Ends the current connection, if any.</summary>
	void Disconnect();
}

internal sealed class ProjectTransport(IProjectServer server, DirectoryClient directory, ProjectInfo project) : IProjectTransport
{
	private IRpcFrameTransport? _connection;

	public bool CanReconnect => true;

	public ConnectionStatus GetConnectionStatus() => _connection?.GetConnectionStatus() ?? ConnectionStatus.Idle;

	public async Task Connect()
	{
		if (GetConnectionStatus() == ConnectionStatus.Connected)
			return;
		Disconnect();
		_connection = await server.Connect(directory, project);
	}

	public ValueTask<bool> SendFrameAsync(ReadOnlyMemory<byte> frame, CancellationToken cancellationToken = default) =>
		_connection is { } connection ? connection.SendFrameAsync(frame, cancellationToken) : ValueTask.FromResult(false);

	public ValueTask<(ReadOnlyMemory<byte> Frame, bool EndOfStream)> ReceiveFrameAsync(CancellationToken cancellationToken = default) =>
		_connection is { } connection
			? connection.ReceiveFrameAsync(cancellationToken)
			: ValueTask.FromResult((ReadOnlyMemory<byte>.Empty, true));

	public void Disconnect()
	{
		if (Interlocked.Exchange(ref _connection, null) is { } connection)
			_ = connection.DisposeAsync();
	}

	public ValueTask DisposeAsync()
	{
		Disconnect();
		return ValueTask.CompletedTask;
	}
}
