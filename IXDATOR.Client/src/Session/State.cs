namespace IXDATOR.Client.Session;

/// <summary>Where an object the client asked for stands: here, on its way from the server, or not on the server.</summary>
internal enum State
{
	Found,
	Loading,
	NotFound,
}
