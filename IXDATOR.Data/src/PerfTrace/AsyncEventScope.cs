/*
 * Records async trace spans as 'b' and 'e' events under an id that flows with the logical call
 * context through AsyncLocal. A scope nested in an open span reuses the parent's id, so the whole
 * chain shares one id; otherwise a new id comes from an Interlocked counter starting at 1. Dispose
 * writes 'e', closes the span and restores the parent.
 */
using System.Diagnostics;

namespace IXDATOR.Data.PerfTrace;

internal sealed class AsyncSpan
{
    public readonly long Id;
    /// <summary>
    /// Cleared on Dispose, so flows that still see this span as current start a fresh id instead of
    /// joining a finished one.
    /// </summary>
    public bool Open;

    public AsyncSpan(long id)
    {
        Id = id;
        Open = true;
    }
}

internal readonly struct AsyncEventScope : IDisposable
{
    private static readonly AsyncLocal<AsyncSpan?> Current = new();
    private static long _nextId;

    private readonly string _name;
    private readonly AsyncSpan? _span;
    private readonly AsyncSpan? _parent;

    public static bool IsInsideSpan => Current.Value is { Open: true };
    public bool IsActive => _span is not null;

    internal AsyncEventScope(string name)
    {
        _name = name;

        _parent = Current.Value;

        _span = new AsyncSpan(_parent is { Open: true } p
            ? p.Id
            : Interlocked.Increment(ref _nextId));

        Current.Value = _span;

        Save('b');
    }

    public void Dispose()
    {
        if (_span is null || Systrace.session is null)
            return;

        Save('e');
        _span.Open = false;
        Current.Value = _parent;
    }

    private void Save(char eventType)
    {
        PerfTraceThread.SaveEvent(new()
        {
            EventKind = EventKind.Async,
            Name = _name,
            EventType = eventType,
            Timestamp = Stopwatch.GetElapsedTime(Systrace.session.startTimeStamp).Ticks,
            AsyncEvent = new(_span!.Id)
        });
    }
}
