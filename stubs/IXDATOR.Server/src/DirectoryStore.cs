/*
 * Stand-in sign-in and project directory: accounts (name and salted password hash), projects and
 * their members, kept in one JSON file in the server's data folder and rewritten after each change.
 * Bearer tokens and connect tickets live in memory only, so a restart signs everyone out.
 */
using System.Security.Cryptography;
using System.Text.Json;
using IXDATOR.Core.Rpc;

namespace IXDATOR.Server;

internal sealed class DirectoryStore
{
    internal sealed record Account(Guid Id, string Name, string Salt, string Hash);

    internal sealed record Member(Guid AccountId, ProjectRole Role);

    internal sealed record Project(Guid Id, string Name, List<Member> Members);

    private sealed record Data(List<Account> Accounts, List<Project> Projects);

    private readonly string _file;
    private readonly Data _data;
    private readonly Dictionary<string, Guid> _tokens = new();
    private readonly Dictionary<string, (Guid Project, Guid Account)> _tickets = new();
    private readonly Lock _lock = new();

    public DirectoryStore(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        _file = Path.Combine(dataDir, "directory.json");
        _data = File.Exists(_file)
            ? JsonSerializer.Deserialize<Data>(File.ReadAllText(_file))!
            : new Data([], []);
    }

    /// <summary>Null when the name is taken.</summary>
    public AccountInfo? CreateAccount(string name, string password)
    {
        lock (_lock)
        {
            if (FindAccount(name) != null) return null;
            var salt = RandomNumberGenerator.GetBytes(16);
            var account = new Account(Guid.NewGuid(), name, Convert.ToBase64String(salt), HashPassword(password, salt));
            _data.Accounts.Add(account);
            Save();
            return new AccountInfo(account.Id, account.Name);
        }
    }

    /// <summary>A fresh bearer token, or null when the name is unknown or the password wrong.</summary>
    public LoginResponse? Login(string name, string password)
    {
        lock (_lock)
        {
            var account = FindAccount(name);
            if (account == null
                || !CryptographicOperations.FixedTimeEquals(
                    Convert.FromBase64String(account.Hash),
                    Convert.FromBase64String(HashPassword(password, Convert.FromBase64String(account.Salt)))))
                return null;
            var token = NewSecret();
            _tokens[token] = account.Id;
            return new LoginResponse(token, account.Id);
        }
    }

    public void Logout(string token)
    {
        lock (_lock) _tokens.Remove(token);
    }

    public AccountInfo? AccountOfToken(string? token)
    {
        lock (_lock)
        {
            if (token == null || !_tokens.TryGetValue(token, out var id)) return null;
            var account = _data.Accounts.First(a => a.Id == id);
            return new AccountInfo(account.Id, account.Name);
        }
    }

    public ProjectInfo[] ProjectsOf(Guid accountId, string server)
    {
        lock (_lock)
            return _data.Projects
                .Select(p => (p, m: p.Members.FirstOrDefault(m => m.AccountId == accountId)))
                .Where(x => x.m != null)
                .Select(x => new ProjectInfo(x.p.Id, x.p.Name, server, x.m!.Role))
                .ToArray();
    }

    public ProjectInfo CreateProject(Guid ownerId, string name, string server)
    {
        lock (_lock)
        {
            var project = new Project(Guid.NewGuid(), name, [new Member(ownerId, ProjectRole.Owner)]);
            _data.Projects.Add(project);
            Save();
            return new ProjectInfo(project.Id, project.Name, server, ProjectRole.Owner);
        }
    }

    /// <summary>The account's role in the project; the status is 404 for an unknown project, 403 for a non-member.</summary>
    public int RoleIn(Guid projectId, Guid accountId, out ProjectRole role)
    {
        lock (_lock)
        {
            role = default;
            var project = _data.Projects.FirstOrDefault(p => p.Id == projectId);
            if (project == null) return StatusCodes.Status404NotFound;
            var member = project.Members.FirstOrDefault(m => m.AccountId == accountId);
            if (member == null) return StatusCodes.Status403Forbidden;
            role = member.Role;
            return StatusCodes.Status200OK;
        }
    }

    public MemberInfo[] Members(Guid projectId)
    {
        lock (_lock)
            return _data.Projects.First(p => p.Id == projectId).Members
                .Select(m => new MemberInfo(m.AccountId, _data.Accounts.First(a => a.Id == m.AccountId).Name, m.Role))
                .ToArray();
    }

    public int AddMember(Guid projectId, string name, ProjectRole role, out MemberInfo? added)
    {
        lock (_lock)
        {
            added = null;
            var account = FindAccount(name);
            if (account == null) return StatusCodes.Status404NotFound;
            var members = _data.Projects.First(p => p.Id == projectId).Members;
            if (members.Any(m => m.AccountId == account.Id)) return StatusCodes.Status409Conflict;
            members.Add(new Member(account.Id, role));
            Save();
            added = new MemberInfo(account.Id, account.Name, role);
            return StatusCodes.Status200OK;
        }
    }

    public int RemoveMember(Guid projectId, Guid accountId)
    {
        lock (_lock)
        {
            if (_data.Projects.First(p => p.Id == projectId).Members.RemoveAll(m => m.AccountId == accountId) == 0)
                return StatusCodes.Status404NotFound;
            Save();
            return StatusCodes.Status200OK;
        }
    }

    /// <summary>A one-time ticket that lets the account open the project's connection.</summary>
    public string IssueTicket(Guid projectId, Guid accountId)
    {
        lock (_lock)
        {
            var ticket = NewSecret();
            _tickets[ticket] = (projectId, accountId);
            return ticket;
        }
    }

    /// <summary>Uses the ticket up; the account it was issued to, or null when it is unknown or for another project.</summary>
    public AccountInfo? RedeemTicket(Guid projectId, string? ticket)
    {
        lock (_lock)
        {
            if (ticket == null || !_tickets.Remove(ticket, out var issued) || issued.Project != projectId) return null;
            var account = _data.Accounts.First(a => a.Id == issued.Account);
            return new AccountInfo(account.Id, account.Name);
        }
    }

    private Account? FindAccount(string name) =>
        _data.Accounts.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

    private void Save()
    {
        var temp = _file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_data));
        File.Move(temp, _file, true);
    }

    private static string HashPassword(string password, byte[] salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32));

    private static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
