/*
 * Stand-in project server: one LMDB environment per project (in its folder under the data folder,
 * seeded with the base model), and for each connection a server-side RpcEndpoint whose dispatcher
 * runs ServerProcedures on that environment. The objects a request touched ride back in the
 * response's MetaData.Objs; changes are pushed to the project's other connections.
 */
using System.Net.WebSockets;
using IXDATOR.BaseModel;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Core;
using IXDATOR.Core.Generated;
using IXDATOR.Core.Rpc;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;

namespace IXDATOR.Server;

internal sealed partial class ProjectConnections
{
    private readonly Dictionary<Guid, ProjectHost> _hosts = new();

    partial void ServeProject(Guid projectId, AccountInfo account, WebSocket socket, CancellationToken stopping, ref Task served)
    {
        ProjectHost host;
        lock (_hosts)
        {
            if (!_hosts.TryGetValue(projectId, out host!))
                _hosts[projectId] = host = new ProjectHost(Path.Combine(ProjectsDir, projectId.ToString()));
        }
        served = host.Serve(account, socket, stopping);
    }

    partial void CloseProjects()
    {
        lock (_hosts)
        {
            foreach (var host in _hosts.Values)
                host.Dispose();
            _hosts.Clear();
        }
    }
}

/// <summary>One project's database and its open connections.</summary>
internal sealed class ProjectHost : IDisposable
{
    private readonly List<ProjectConnection> _connections = new();

    /// <summary>Held by every write, so commits and model saves follow one another.</summary>
    public readonly Lock WriteLock = new();

    public ProjectHost(string dir)
    {
        Dir = dir;
        Directory.CreateDirectory(dir);
        var seed = Path.Combine(dir, "baseModel.json");
        ModelJson.SaveModel(BaseModelPlugin.ReadModelDocument(), seed);
        Environment = new DbEnvironment(new DbSetup
        {
            Path = Path.Combine(dir, "db"),
            ModelFilePaths = [seed],
            FieldTypeAssembly = BaseModelPlugin.Assembly,
        });
    }

    public string Dir { get; }
    public DbEnvironment Environment { get; }

    public async Task Serve(AccountInfo account, WebSocket socket, CancellationToken stopping)
    {
        EnsureUser(account);
        var connection = new ProjectConnection(this, account.AccountId);
        var endpoint = new RpcEndpoint(new WebSocketFrameTransport(socket), new PipelineInfo
        {
            Dispatcher = new GeneratedServerProceduresDispatcher(new ServerProcedures(connection)),
            BeforeRequest = () => { },
            AfterRequest = (ref ResponseMetaData metaData) => metaData.Objs = connection.TakeObjs(),
            OnResponse = _ => { },
        });
        connection.Client = new GeneratedClientProcedures(endpoint);
        lock (_connections) _connections.Add(connection);
        try
        {
            await endpoint.RunAsync(stopping);
        }
        finally
        {
            lock (_connections) _connections.Remove(connection);
        }
    }

    public void Dispose() => Environment.Dispose();

    /// <summary>The connections other than the given one, to push its changes to.</summary>
    public ProjectConnection[] Others(ProjectConnection connection)
    {
        lock (_connections) return _connections.Where(c => c != connection).ToArray();
    }

    public ProjectConnection[] All()
    {
        lock (_connections) return _connections.ToArray();
    }

    /// <summary>Each account is a User object with the account's id, named after it.</summary>
    private void EnsureUser(AccountInfo account)
    {
        lock (WriteLock)
        {
            using var session = new DbSession(Environment, account.AccountId);
            if (session.GetTypId(account.AccountId) != Guid.Empty) return;
            session.CreateObj(User.TypId, account.AccountId);
            var user = session.GetObjFromGuid<User>(account.AccountId)!.Value;
            user.Name = account.Name;
            session.Commit();
        }
    }
}

/// <summary>One client's connection to a project: who it is, and the objects to send with the current response.</summary>
internal sealed class ProjectConnection(ProjectHost host, Guid userId)
{
    private readonly HashSet<Guid> _objs = new();

    public ProjectHost Host => host;
    public Guid UserId => userId;
    public IClientProcedures Client = null!;

    public void SendObjs(IEnumerable<Guid> objIds)
    {
        lock (_objs) _objs.UnionWith(objIds);
    }

    /// <summary>The rows of the objects noted since the last response.</summary>
    public NetworkObjContainer TakeObjs()
    {
        Guid[] objIds;
        lock (_objs)
        {
            objIds = _objs.ToArray();
            _objs.Clear();
        }
        if (objIds.Length == 0) return new NetworkObjContainer { Data = [] };
        using var session = new DbSession(host.Environment, userId, readOnly: true);
        return Rows(session, objIds);
    }

    public static NetworkObjContainer Rows(DbSession session, IEnumerable<Guid> objIds)
    {
        var stream = new MemoryStream();
        foreach (var objId in objIds)
            session.EncodeObjRows(objId, stream);
        return new NetworkObjContainer { Data = stream.ToArray() };
    }
}
