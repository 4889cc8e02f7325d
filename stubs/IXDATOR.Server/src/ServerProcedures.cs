/*
 * Stand-in project server: the server procedures of one connection, run on the project's own
 * DbSession (a fresh session per call, writes one at a time). Objects a client needs come back as
 * rows in the response (ProjectConnection.SendObjs); saves and model edits are pushed to the
 * project's other connections, new history commits to all of them.
 */
using IXDATOR.BaseModel;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Core;
using IXDATOR.Data;
using IXDATOR.Data.CoreModel;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.Querying;

namespace IXDATOR.Server;

/// <summary>
/// Queries open a read-only DbSession that is disposed when the call ends, while CreateUser, Save
/// and SaveModel hold Host.WriteLock for their whole run. Save applies the client's change set,
/// stamps the created and updated fields, and commits and pushes only when validation finds no
/// errors. SaveModel refuses edits whose base version is not the current model version, then stores
/// and adopts the edited collection under the next version number. Blobs are kept as files under
/// the host directory's blobs folder, with the content type in a sibling ".type" file.
/// </summary>
internal sealed class ServerProcedures(ProjectConnection connection) : IServerProcedures
{
    private ProjectHost Host => connection.Host;
    private DbEnvironment Environment => connection.Host.Environment;

    private DbSession Read() => new(Environment, connection.UserId, readOnly: true);

    public Task<ServerStatus> GetStatus(int a, int b) => Task.FromResult(new ServerStatus());

    public Task<Guid> GetCurrentUserId() => Task.FromResult(connection.UserId);

    public Task<OpenProjectResult> OpenProject(Guid[] subscribeTypes)
    {
        foreach (var typId in subscribeTypes)
            Subscribe(typId);
        return Task.FromResult(new OpenProjectResult());
    }

    public Task<Guid> CreateUser(string userName)
    {
        lock (Host.WriteLock)
        {
            using var session = new DbSession(Environment, connection.UserId);
            var user = new User(session) { Name = userName };
            CommitAndPush(session);
            connection.SendObjs([user.ObjId]);
            return Task.FromResult(user.ObjId);
        }
    }

    public Task<Guid[]> SubscribeType(Guid typId) => Task.FromResult(Subscribe(typId));

    private Guid[] Subscribe(Guid typId)
    {
        using var session = Read();
        var objIds = Searcher.Search(session, typId);
        connection.SendObjs(objIds);
        return objIds;
    }

    public Task<Guid[]> SearchQuery(SearchQuery searchQuery)
    {
        using var session = Read();
        var objIds = Searcher.Search(session, searchQuery.TypId, searchQuery.SearchCriterion);
        connection.SendObjs(objIds);
        return Task.FromResult(objIds);
    }

    public Task<QueryResult> ExecuteQueryText(string queryText)
    {
        using var session = Read();
        return Task.FromResult(QueryEvaluator.Execute(session, queryText));
    }

    public Task<Guid[]> SearchType(Guid typId)
    {
        using var session = Read();
        return Task.FromResult(Searcher.Search(session, typId));
    }

    public Task<ModelDocuments> GetModel() => Task.FromResult(Documents());

    private ModelDocuments Documents() => new()
    {
        Documents = Environment.ModelCollection.Sources.Select(x => ModelJson.SerializeModel(x, false)).ToArray(),
        ActiveModelKey = ModelStore.ActiveModelKeyOrDefault(Environment),
        ModelVersion = Environment.ModelVersion,
    };

    public Task<SaveResult> Save(NetworkChangeSetContainer changeSet)
    {
        lock (Host.WriteLock)
        {
            using var session = new DbSession(Environment, connection.UserId);
            var dropped = session.ApplyChangeSet(changeSet, rejectReadOnlyFields: true);
            Stamp(session);
            var errors = Validator.ValidateChangesInSession(session);
            if (errors.Count > 0)
                return Task.FromResult(new SaveResult
                {
                    Errors = errors.Values.SelectMany(x => x).ToArray(),
                    Changes = NetworkChangeSetContainer.Empty,
                    DroppedEntryCount = dropped,
                });
            return Task.FromResult(new SaveResult
            {
                Errors = [],
                Changes = CommitAndPush(session),
                DroppedEntryCount = dropped,
            });
        }
    }

    /// <summary>The read-only fields the server computes: created on new objects, updated on every saved one, by this connection's user.</summary>
    private void Stamp(DbSession session)
    {
        var now = DateTime.UtcNow;
        var user = session.GetObjFromGuid<User>(connection.UserId)!.Value;
        foreach (var objId in session.EnumerateChangedObjs().ToArray())
        {
            if (!session.TryGetObjFromGuid(objId, out RootEntity obj)) continue;
            if (session.IsNew(objId))
            {
                obj.CreatedAt = now;
                obj.CreatedBy = user;
            }
            obj.UpdatedAt = now;
            obj.UpdatedBy = user;
        }
    }

    /// <summary>Commits the session's changes, pushes them to the other connections and the new commit to all; the changes as committed.</summary>
    private NetworkChangeSetContainer CommitAndPush(DbSession session)
    {
        var changes = NetworkChangeSetContainer.FromChangeSet(session.Store.ChangeSet);
        session.Commit();
        foreach (var other in Host.Others(connection))
            other.Client.SendChangeSet(changes);
        var commit = History.GetCommits(Environment, DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc), 1).FirstOrDefault();
        if (commit != null)
            foreach (var each in Host.All())
                each.Client.SendNewHistoryCommit(commit);
        return changes;
    }

    public Task<ModelSaveResult> SaveModel(ModelEdit[] edits, int baseModelVersion)
    {
        lock (Host.WriteLock)
        {
            if (baseModelVersion != Environment.ModelVersion)
                return Task.FromResult(new ModelSaveResult { Success = false, Stale = true, ModelVersion = Environment.ModelVersion });
            ModelCollection collection;
            try
            {
                collection = Environment.ModelCollection.ApplyEdits(edits);
            }
            catch (Exception e)
            {
                return Task.FromResult(new ModelSaveResult { Success = false, Error = e.Message, ModelVersion = Environment.ModelVersion });
            }
            var version = Environment.ModelVersion + 1;
            ModelStore.Save(Environment, collection, version);
            Environment.AdoptModelCollection(collection, version);
            foreach (var other in Host.Others(connection))
                other.Client.SendModelEdits(edits, version);
            return Task.FromResult(new ModelSaveResult { Success = true, ModelVersion = version });
        }
    }

    public Task<HistoryCommit[]> GetCommits(DateTime startTime, int count, Guid? onlyInvolvingObj) =>
        Task.FromResult(History.GetCommits(Environment, startTime, count, onlyInvolvingObj));

    public Task<ModelExportResult> ExportModel(string modelKey)
    {
        var document = Environment.ModelCollection.Sources.FirstOrDefault(x => x.Key == modelKey);
        if (document == null)
            return Task.FromResult(new ModelExportResult { Success = false, Error = $"The project has no model '{modelKey}'." });
        var dir = Path.Combine(Host.Dir, "export");
        Directory.CreateDirectory(dir);
        ModelStore.ExportToFile(Environment, document, Path.Combine(dir, modelKey + ".json"));
        return Task.FromResult(new ModelExportResult { Success = true });
    }

    public Task<EmptyResponse> GetObjData(Guid[] objs)
    {
        connection.SendObjs(objs);
        return Task.FromResult(new EmptyResponse());
    }

    /// <summary>The stand-in holds no plugins: the model documents alone.</summary>
    public Task<CompiledPluginSet> GetPlugins() =>
        Task.FromResult(new CompiledPluginSet { ModelDocuments = Documents().Documents, Plugins = [] });

    /// <summary>The object's folders, outermost first, following each entry's Parent.</summary>
    public Task<Guid[]> GetBreadcrumbsForObj(Guid startEntityId)
    {
        using var session = Read();
        var crumbs = new List<Guid>();
        for (var parent = session.GetSingleAsoValue(startEntityId, FileSystemEntry.Fields.Parent);
             parent is { } id && id != startEntityId && !crumbs.Contains(id);
             parent = session.GetSingleAsoValue(id, FileSystemEntry.Fields.Parent))
            crumbs.Insert(0, id);
        connection.SendObjs(crumbs);
        return Task.FromResult(crumbs.ToArray());
    }

    public async Task<BlobResponse> GetBlob(string bucket, string key)
    {
        var file = BlobFile(bucket, key);
        if (!System.IO.File.Exists(file)) return new BlobResponse { Found = false };
        return new BlobResponse
        {
            Found = true,
            Data = await System.IO.File.ReadAllBytesAsync(file),
            ContentType = System.IO.File.Exists(file + ".type") ? await System.IO.File.ReadAllTextAsync(file + ".type") : null,
        };
    }

    public async Task<EmptyResponse> PutBlob(string bucket, string key, byte[] data, string? contentType)
    {
        var file = BlobFile(bucket, key);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await System.IO.File.WriteAllBytesAsync(file, data);
        if (contentType != null) await System.IO.File.WriteAllTextAsync(file + ".type", contentType);
        return new EmptyResponse();
    }

    private string BlobFile(string bucket, string key) =>
        Path.Combine(Host.Dir, "blobs", Path.GetFileName(bucket), Path.GetFileName(key));
}
