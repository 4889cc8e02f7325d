/*
 * Brackets a synchronous region with duration 'B' and 'E' events, timestamped in ticks since the
 * session start. When the region begins inside an open async span, it records a nested
 * AsyncEventScope instead, and Dispose closes that child, so the work stays under the span's id.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace IXDATOR.Data.PerfTrace;

internal readonly struct BeginEventScope : IDisposable
{
    private readonly string _name;
    private readonly AsyncEventScope _asyncChild;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal BeginEventScope(string name)
    {
        // Left as default outside async spans. A default AsyncEventScope has no span, so IsActive
        // is false and Dispose takes the duration path.
        _asyncChild = default;
        _name = name;

        if (AsyncEventScope.IsInsideSpan)
        {
            _asyncChild = new AsyncEventScope(name);
            return;
        }

        var duration = new DurationEvent("Default");

        PerfTraceThread.SaveEvent(new()
        {
            EventKind = EventKind.Duration,
            Name = name,
            EventType = 'B',
            Timestamp = Stopwatch.GetElapsedTime(Systrace.session.startTimeStamp).Ticks,
            DurationEvent = duration
        });
    }

    public void Dispose()
    {
        if (Systrace.session is null)
            return;

        if (_asyncChild.IsActive)
        {
            _asyncChild.Dispose();
            return;
        }

        var duration = new DurationEvent("Default");

        PerfTraceThread.SaveEvent(new()
        {
            EventKind = EventKind.Duration,
            DurationEvent = duration,
            EventType = 'E',
            Timestamp = Stopwatch.GetElapsedTime(Systrace.session.startTimeStamp).Ticks,
            Name = _name
        });
    }
}
