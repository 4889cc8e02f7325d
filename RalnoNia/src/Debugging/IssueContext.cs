/*
 * A named list of issues that a part of the toolkit (a stylesheet, a layout system) reports to.
 * Every context is registered in IssueContextInternals.AllIssueContexts, which the debugger's
 * issues tab walks under its lock; each context guards its own list with its own lock. The text
 * of an issue is copied into memory of the global allocation context and freed with the context.
 */
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia.Debugging;

/// <summary>
/// Allocated zeroed, so NextIssueId starts at 0 and the first issue added gets id 1.
/// </summary>
public unsafe struct IssueContextData
{
    public View<char> Name;
    public ArenaList<Issue> Issues;
    public SimpleSpinLock Lock;
    public int NextIssueId;
}

/// <summary>
/// A handle that holds only a pointer. Copies share the same data, so Dispose on one copy frees the
/// data for all of them.
/// </summary>
public unsafe struct IssueContext : IDisposable
{
    public IssueContextData* Ptr;

    static IssueContext global;

    /// <summary>
    /// The global context is created on the first call and kept in the static field for every later
    /// call.
    /// </summary>
    public static IssueContext GetGlobal()
    {
        if (global.Ptr == null)
            global = Create("Global issues".AsSpan());
        return global;
    }

    public static IssueContext Create(ReadOnlySpan<char> name)
    {
        var ctx = AllocationContext.GlobalContext;
        var data = (IssueContextData*)ctx.AllocZeroed(sizeof(IssueContextData));
        data->Name = CopyText(name);
        data->Issues = ArenaList<Issue>.Create(ctx, 0);
        var context = new IssueContext { Ptr = data };
        // The registry list itself is created on the first context ever made, under the same lock
        // that guards adding to it.
        IssueContextInternals.AllIssueContextsLock.Claim();
        try
        {
            if (!IssueContextInternals.AllIssueContexts.IsAllocated)
                IssueContextInternals.AllIssueContexts = ArenaList<IssueContext>.Create(ctx, 0);
            IssueContextInternals.AllIssueContexts.Add(context);
        }
        finally
        {
            IssueContextInternals.AllIssueContextsLock.Release();
        }
        return context;
    }

    /// <summary>
    /// Empty text gives a default view and allocates nothing, which is why Dispose tests Name.Ptr
    /// for null before freeing it.
    /// </summary>
    static View<char> CopyText(ReadOnlySpan<char> text)
    {
        if (text.Length == 0) return default;
        var ptr = (char*)AllocationContext.GlobalContext.Alloc(text.Length * sizeof(char));
        var view = new View<char>(ptr, text.Length);
        text.CopyTo(view.AsSpan());
        return view;
    }

    /// <summary>
    /// Records an issue and answers as the issue config asks for its kind.
    /// </summary>
    public void AddIssue(IssueKind kind, string message, out int issueId)
    {
        Ptr->Lock.Claim();
        try
        {
            // The pre-increment runs under the lock, so ids are handed out 1, 2, 3 in the order
            // issues are added and are unique within this context.
            issueId = ++Ptr->NextIssueId;
            Ptr->Issues.Add(new Issue
            {
                IssueId = issueId,
                Kind = kind,
                MessageTitle = CopyText(message),
                MessageDetails = default,
                FileName = default,
                CreationStackTrace = IssueConfig.Default.AutoCaptureCreationStackTrace
                    ? CopyText(new System.Diagnostics.StackTrace(1, IssueConfig.Default.TryCaptureStackTraceFileInfo).ToString())
                    : default,
                TimeStamp = DateTime.UtcNow.Ticks,
                FileLocation = default,
                SourceSnippet = default,
                SourceSnippetLineCount = 0,
            });
        }
        finally
        {
            Ptr->Lock.Release();
        }

        // Console output and the configured response run after the lock is released, so a panic or
        // a debugger break does not leave this context's lock held. Break only fires when a
        // debugger is attached.
        if (IssueConfig.Default.WriteIssuesToConsole)
            Console.WriteLine($"{kind}: {message}");
        // Any kind other than Error takes the warning response.
        var response = kind == IssueKind.Error ? IssueConfig.Default.OnError : IssueConfig.Default.OnWarning;
        if (response == IssueResponse.Panic)
            PgDebug.Panic(message);
        else if (response == IssueResponse.Break && System.Diagnostics.Debugger.IsAttached)
            System.Diagnostics.Debugger.Break();
    }

    /// <summary>
    /// Copies the issue with that id, its text in the scratch arena, so that it stays readable
    /// while the context goes on changing.
    /// </summary>
    public bool TryGetIssueById(int issueId, ScratchArena arena, out Issue issue)
    {
        Ptr->Lock.Claim();
        try
        {
            for (var i = 0; i < Ptr->Issues.Count; i++)
            {
                if (Ptr->Issues[i].IssueId != issueId) continue;
                issue = Ptr->Issues[i];
                issue.MessageTitle = Copy(arena, issue.MessageTitle);
                issue.MessageDetails = Copy(arena, issue.MessageDetails);
                issue.FileName = Copy(arena, issue.FileName);
                issue.CreationStackTrace = Copy(arena, issue.CreationStackTrace);
                issue.SourceSnippet = Copy(arena, issue.SourceSnippet);
                return true;
            }
        }
        finally
        {
            Ptr->Lock.Release();
        }

        issue = default;
        return false;
    }

    static View<char> Copy(ScratchArena arena, View<char> text)
    {
        // Missing or empty text stays a default view rather than pushing a zero-length array into
        // the arena.
        if (text.Ptr == null || text.Count == 0) return default;
        var copy = arena.PushArray<char>((int)text.Count);
        text.AsSpan().CopyTo(copy.AsSpan());
        return copy;
    }

    public long GetIssueCount() => Ptr->Issues.Count;
    public long GetErrorCount() => Count(IssueKind.Error);
    public long GetWarningCount() => Count(IssueKind.Warning);

    /// <summary>
    /// Scans every issue on each call, so the cost grows with the number of issues.
    /// </summary>
    long Count(IssueKind kind)
    {
        long count = 0;
        for (var i = 0; i < Ptr->Issues.Count; i++)
            if (Ptr->Issues[i].Kind == kind) count++;
        return count;
    }

    /// <summary>
    /// The context is first removed from the registry by pointer match, and only then are each
    /// issue's text, the list, the name and the data block freed. Setting Ptr to null makes a
    /// second Dispose on this same value return at the null check.
    /// </summary>
    public void Dispose()
    {
        if (Ptr == null) return;
        IssueContextInternals.AllIssueContextsLock.Claim();
        try
        {
            for (var i = 0; i < IssueContextInternals.AllIssueContexts.Count; i++)
            {
                if (IssueContextInternals.AllIssueContexts[i].Ptr != Ptr) continue;
                IssueContextInternals.AllIssueContexts.RemoveAt(i);
                break;
            }
        }
        finally
        {
            IssueContextInternals.AllIssueContextsLock.Release();
        }

        var ctx = AllocationContext.GlobalContext;
        for (var i = 0; i < Ptr->Issues.Count; i++)
            Ptr->Issues[i].Free(ctx);
        Ptr->Issues.Dispose();
        if (Ptr->Name.Ptr != null) ctx.Free(Ptr->Name.Ptr);
        ctx.Free(Ptr);
        Ptr = null;
    }
}

/// <summary>
/// The registry of live contexts: Create adds to it and Dispose removes from it, and anyone walking
/// it holds AllIssueContextsLock.
/// </summary>
public static class IssueContextInternals
{
    public static ArenaList<IssueContext> AllIssueContexts;
    public static SimpleSpinLock AllIssueContextsLock;
}
