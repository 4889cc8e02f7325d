/*
 * Event kinds and the record for trace events; SystraceEventBase carries a shared name, timestamp
 * and event type, plus one separate payload member for each EventKind value.
 */
using System.Buffers;
using System.Runtime.CompilerServices;

namespace IXDATOR.Data.PerfTrace;

internal enum EventKind
{
    Duration,
    SetThreadName,
    Instant,
    Async,
}

internal struct SystraceEventBase
{
    public EventKind EventKind;
    public string Name;
    public long Timestamp;
    public char EventType;
    public DurationEvent DurationEvent;
    public ThreadNameEvent SetThreadNameEvent;
    public InstantEvent InstantEvent;
    public AsyncEvent AsyncEvent;
}
