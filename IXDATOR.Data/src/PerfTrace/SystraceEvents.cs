/*
 * The kind-specific part of a trace event, as SystraceEventBase carries it: the category of a
 * duration event, the scope of an instant event, the id of an async span and the name given to a
 * thread.
 */
namespace IXDATOR.Data.PerfTrace;

internal readonly struct DurationEvent(string category)
{
    public readonly string Category = category;
}

internal readonly struct InstantEvent(char scope)
{
    /// <summary>'t' for the thread, 'p' for the process, 'g' for everything.</summary>
    public readonly char Scope = scope;
}

internal readonly struct AsyncEvent(long id)
{
    public readonly long Id = id;
}

internal readonly struct ThreadNameEvent(string threadName)
{
    public readonly string ThreadName = threadName;
}
