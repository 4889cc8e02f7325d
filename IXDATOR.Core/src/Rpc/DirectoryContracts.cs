/*
 * Defines the immutable records sent to and returned by the directory service, plus the relative
 * paths of its endpoints, where per-project routes insert Guids into fixed templates.
 */
namespace IXDATOR.Core.Rpc;

internal sealed record LoginRequest(
	string Username,
	string Password);

internal sealed record LoginResponse(
	string Token,
	Guid AccountId);

internal sealed record ProjectInfo(
	Guid Id,
	string Name,
	string Server,
	ProjectRole Role);

internal sealed record ProjectTicketResponse(
	string Ticket);

internal sealed record CreateProjectRequest(
	string Name);

internal sealed record MemberInfo(
	Guid AccountId,
	string Name,
	ProjectRole Role);

internal sealed record AddMemberRequest(
	string Username,
	ProjectRole Role);

internal sealed record CreateAccountRequest(
	string Username,
	string Password);

internal sealed record AccountInfo(
	Guid AccountId,
	string Name);

/// <summary>
/// None of these paths starts with a slash, so each resolves beneath a base address instead of
/// replacing its path.
/// </summary>
internal static class DirectoryPaths
{
	public const string Login = "auth/login";
	public const string Logout = "auth/logout";
	public const string Me = "auth/me";
	public const string Projects = "projects";
	public const string Accounts = "accounts";
	public const string TicketQueryParameter = "ticket";

	/// <summary>
	/// A Guid interpolates in its default hyphenated 36-character form.
	/// </summary>
	public static string Ticket(Guid projectId) => $"projects/{projectId}/ticket";

	public static string Members(Guid projectId) => $"projects/{projectId}/members";

	/// <summary>
	/// Extends the Members route with an account id to address one member.
	/// </summary>
	public static string Member(Guid projectId, Guid accountId) => $"projects/{projectId}/members/{accountId}";

	public static string Connect(Guid projectId) => $"projects/{projectId}/connect";
}
