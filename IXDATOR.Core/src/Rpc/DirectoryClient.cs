/*
 * Talks to the directory service over HTTP: signs in and out, and reads the account, its projects
 * and a project's connection ticket. The bearer token of the last sign-in goes with every request;
 * a request that the service refuses as unauthorized ends the session (Token goes back to null and
 * SessionExpired is set), so the sign-in screen shows again.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace IXDATOR.Core.Rpc;

/// <summary>
/// The answer of a directory request: its status, and the value when the status is Ok.
/// </summary>
internal readonly record struct DirectoryResult<T>(DirectoryStatus Status, T? Value);

internal sealed class DirectoryClient
{
	static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
	readonly HttpClient _http;

	public DirectoryClient(Uri server)
	{
		_http = new HttpClient { BaseAddress = server };
	}

	public string? Token { get; private set; }
	public bool SessionExpired { get; private set; }
	public AccountInfo? Account { get; private set; }
	public IReadOnlyList<ProjectInfo> Projects { get; private set; } = [];

	/// <summary>Signs in; returns null on success, else the message to show.</summary>
	public async Task<string?> Login(string username, string password)
	{
		var result = await Send<LoginResponse>(HttpMethod.Post, DirectoryPaths.Login, new LoginRequest(username, password));
		switch (result.Status)
		{
			case DirectoryStatus.Ok:
				Token = result.Value!.Token;
				SessionExpired = false;
				return null;
			case DirectoryStatus.Unauthorized:
				return "Wrong username or password.";
			case DirectoryStatus.Unavailable:
				return "The server could not be reached.";
			default:
				return $"Sign-in failed ({result.Status}).";
		}
	}

	/// <summary>Ends the session on the service and forgets the account and its projects.</summary>
	public async Task Logout()
	{
		if (Token is not null)
			await Send<object>(HttpMethod.Post, DirectoryPaths.Logout, null);
		Token = null;
		Account = null;
		Projects = [];
	}

	public async Task<DirectoryResult<AccountInfo>> RefreshAccount()
	{
		var result = await Send<AccountInfo>(HttpMethod.Get, DirectoryPaths.Me, null);
		if (result.Status == DirectoryStatus.Ok) Account = result.Value;
		return result;
	}

	public async Task<DirectoryResult<ProjectInfo[]>> RefreshProjects()
	{
		var result = await Send<ProjectInfo[]>(HttpMethod.Get, DirectoryPaths.Projects, null);
		if (result.Status == DirectoryStatus.Ok) Projects = result.Value!;
		return result;
	}

	public async Task<DirectoryResult<ProjectInfo>> CreateProject(string name)
	{
		var result = await Send<ProjectInfo>(HttpMethod.Post, DirectoryPaths.Projects, new CreateProjectRequest(name));
		if (result.Status == DirectoryStatus.Ok) Projects = [.. Projects, result.Value!];
		return result;
	}

	/// <summary>A one-time ticket that admits this account to the project's server.</summary>
	public async Task<DirectoryResult<string>> GetTicket(Guid projectId)
	{
		var result = await Send<ProjectTicketResponse>(HttpMethod.Post, DirectoryPaths.Ticket(projectId), null);
		return new(result.Status, result.Value?.Ticket);
	}

	/// <summary>The WebSocket address of a project on the server the directory names for it.</summary>
	public static Uri ConnectUri(ProjectInfo project, string ticket)
	{
		var server = new Uri(project.Server.EndsWith('/') ? project.Server : project.Server + "/");
		var uri = new UriBuilder(new Uri(server, DirectoryPaths.Connect(project.Id)))
		{
			Scheme = server.Scheme == "https" ? "wss" : "ws",
			Query = $"{DirectoryPaths.TicketQueryParameter}={Uri.EscapeDataString(ticket)}",
		};
		return uri.Uri;
	}

	async Task<DirectoryResult<T>> Send<T>(HttpMethod method, string path, object? body)
	{
		using var request = new HttpRequestMessage(method, path);
		if (Token is not null)
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
		if (body is not null)
			request.Content = JsonContent.Create(body, body.GetType(), options: Json);

		HttpResponseMessage response;
		try
		{
			response = await _http.SendAsync(request);
		}
		catch (HttpRequestException)
		{
			return new(DirectoryStatus.Unavailable, default);
		}

		using (response)
		{
			var status = response.StatusCode switch
			{
				>= HttpStatusCode.OK and < HttpStatusCode.Ambiguous => DirectoryStatus.Ok,
				HttpStatusCode.Unauthorized => DirectoryStatus.Unauthorized,
				HttpStatusCode.Forbidden => DirectoryStatus.Forbidden,
				HttpStatusCode.NotFound => DirectoryStatus.NotFound,
				HttpStatusCode.Conflict => DirectoryStatus.Conflict,
				HttpStatusCode.BadRequest => DirectoryStatus.Invalid,
				_ => DirectoryStatus.Unavailable,
			};
			if (status == DirectoryStatus.Unauthorized && Token is not null)
			{
				Token = null;
				SessionExpired = true;
			}
			if (status != DirectoryStatus.Ok || response.StatusCode == HttpStatusCode.NoContent || typeof(T) == typeof(object))
				return new(status, default);
			return new(status, await response.Content.ReadFromJsonAsync<T>(Json));
		}
	}
}
