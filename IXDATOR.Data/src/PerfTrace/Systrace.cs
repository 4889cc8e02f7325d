/*
 * Entry point of the tracer. While no session runs, BeginEvent returns an inactive scope and
 * nothing is recorded. A session writes each drained event as one line of the Chrome trace event
 * format (a JSON array that may be left unclosed), timestamps in microseconds since its start.
 */
using System.Diagnostics;
using System.Text.Json;

namespace IXDATOR.Data.PerfTrace;

internal static class Systrace
{
    internal static SystraceSession? session;

    public static BeginEventScope BeginEvent(string name)
    {
        return session is null ? default : new BeginEventScope(name);
    }

    public static void SetCurrentThreadName(string name)
    {
        if (session is null)
            return;

        PerfTraceThread.SaveEvent(new()
        {
            EventKind = EventKind.SetThreadName,
            Name = "thread_name",
            EventType = 'M',
            Timestamp = Stopwatch.GetElapsedTime(session.startTimeStamp).Ticks,
            SetThreadNameEvent = new(name)
        });
    }

    /// <summary>
    /// Starts recording into the given writer, draining on the PerfTrace thread.
    /// </summary>
    public static void Start(TextWriter writer)
    {
        session = new SystraceSession(writer);
        PerfTraceThread.StartThread();
    }
}

internal sealed class SystraceSession(TextWriter writer)
{
    public readonly long startTimeStamp = Stopwatch.GetTimestamp();
    private bool _started;

    public void ProcessEvent(SystraceEventBase e, int processId, int threadId)
    {
        var json = new Dictionary<string, object>
        {
            ["name"] = e.Name ?? "",
            ["ph"] = e.EventType.ToString(),
            ["ts"] = e.Timestamp / (double)TimeSpan.TicksPerMicrosecond,
            ["pid"] = processId,
            ["tid"] = threadId,
        };
        switch (e.EventKind)
        {
            case EventKind.Duration:
                json["cat"] = e.DurationEvent.Category;
                break;
            case EventKind.Instant:
                json["s"] = e.InstantEvent.Scope.ToString();
                break;
            case EventKind.Async:
                json["cat"] = "async";
                json["id"] = e.AsyncEvent.Id;
                break;
            case EventKind.SetThreadName:
                json["args"] = new Dictionary<string, string> { ["name"] = e.SetThreadNameEvent.ThreadName };
                break;
        }

        writer.WriteLine((_started ? "," : "[") + JsonSerializer.Serialize(json));
        writer.Flush();
        _started = true;
    }
}
