/* Buffer events per thread and drain them on a worker thread to minimize lock contention.
 * Each instrumented thread writes into its own ring buffer; the worker drains all buffers
 * and hands the events to the active session.
 */

using System.Diagnostics;

namespace IXDATOR.Data.PerfTrace
{
    internal static class PerfTraceThread
    {
        /// <summary>
        /// Each thread gets its own buffer, so writers never share one. The buffer is created and
        /// registered on first use by InitializeThisThread.
        /// </summary>
        [ThreadStatic]
        static TraceBuffer? _traceBuffer;
        public static readonly int processId = System.Environment.ProcessId;
        public static long startTimestamp = Stopwatch.GetTimestamp();
        /// <summary>
        /// Replaced under _registerLock by a copied, longer array rather than changed in place.
        /// This lets DrainAll iterate a snapshot read with Volatile.Read without taking the
        /// registration lock.
        /// </summary>
        private static TraceBuffer[] _traceBuffers = [];
        private static readonly object _registerLock = new();

        public static void StartThread()
        {
            // Runs Loop on a background thread, so the endless loop does not keep the process
            // alive at exit.
            Thread perfTraceThread = new(Loop);
            // Set name before start for better debugging
            perfTraceThread.IsBackground = true;
            perfTraceThread.Name = "PerfTrace";
            perfTraceThread.Start();
        }

        /// <summary>
        /// Can be called repeatedly, because the buffer is registered only once per thread. A given
        /// name is passed to Systrace.SetCurrentThreadName on every call.
        /// </summary>
        public static void InitializeThisThread(string? name = null)
        {
            if (_traceBuffer == null)
            {
                _traceBuffer = new TraceBuffer(Environment.CurrentManagedThreadId);
                lock (_registerLock)
                {
                    _traceBuffers = [.. _traceBuffers, _traceBuffer];
                }
            }

            if (name != null)
            {
                Systrace.SetCurrentThreadName(name);
            }
        }

        public static void SaveEvent(SystraceEventBase baseEvent)
        {
            if (_traceBuffer == null)
            {
                InitializeThisThread();
            }

            // Never blocks. When the buffer is full the event is dropped and counted, and DrainAll
            // reports the count later.
            _traceBuffer!.TryWrite(baseEvent);
        }

        private static void Loop()
        {
            while (true)
            {
                // Sleeps 1 ms only after a pass that found no events, so a backlog is drained
                // without pauses.
                if (!DrainAll())
                    Thread.Sleep(1);
            }
        }

        private static readonly object _drainLock = new();
        /// <summary>
        /// Shared by every drain, which is why the whole pass runs under _drainLock. At most 4096
        /// events are taken from one buffer per pass.
        /// </summary>
        static SystraceEventBase[] tempBuffer = new SystraceEventBase[4096];

        public static bool DrainAll()
        {
            bool drained = false;
            lock (_drainLock)
            {
                foreach (var traceBuffer in Volatile.Read(ref _traceBuffers))
                {
                    var count = traceBuffer.Drain(tempBuffer);
                    drained |= count > 0;
                    for (int i = 0; i < count; i++)
                    {
                        Systrace.session?.ProcessEvent(tempBuffer[i], processId, traceBuffer._threadId);
                    }
                    
                    // Reading and zeroing in one step keeps drops counted by writers between a
                    // separate read and reset from being lost.
                    int dropped = Interlocked.Exchange(ref traceBuffer._droppedEvents, 0);
                    if (dropped > 0)
                    {
                        Systrace.session?.ProcessEvent(new()
                            {
                                Name = $"Dropped {dropped} events",
                                EventType = 'i',
                                Timestamp = Stopwatch.GetElapsedTime(Systrace.session.startTimeStamp).Ticks,
                                EventKind = EventKind.Instant,
                                InstantEvent = new('t')
                            },
                            processId, traceBuffer._threadId
                        );
                    }
                }
            }

            return drained;
        }
    }

    /// <summary>
    /// A single-producer, single-consumer ring of 65536 slots: only the owning thread writes, and
    /// only the drainer reads. Positions only grow and are masked with 65535 to index, and each
    /// side publishes its position with Volatile.Write after touching the slots.
    /// </summary>
    internal class TraceBuffer(int threadId)
    {
        public readonly int _threadId = threadId;

        SystraceEventBase[] _entries = new SystraceEventBase[65536];
        int _mask = 65535;
        public int _droppedEvents;
        long _writePosition;
        long _readPosition;

        public bool TryWrite(in SystraceEventBase traceEvent)
        {
            var write = _writePosition;
            var read = Volatile.Read(ref _readPosition);

            // The buffer is full when the writer is a whole ring ahead. For example, write 70000
            // and read 4464 differ by 65536, so the event is dropped instead of overwriting an
            // unread slot.
            if (int.CreateChecked(write - read) >= _entries.Length)
            {
                Interlocked.Increment(ref _droppedEvents);
                return false;
            }

            _entries[(int)write & _mask] = traceEvent;

            Volatile.Write(ref _writePosition, write + 1);
            return true;
        }

        public int Drain(Span<SystraceEventBase> destination)
        {
            var read = _readPosition;
            var write = Volatile.Read(ref _writePosition);

            var count = Math.Min(destination.Length, int.CreateChecked(write - read));

            for (int i = 0; i < count; i++)
            {
                destination[i] = _entries[(int)((read + i) & _mask)];
            }

            Volatile.Write(ref _readPosition, read + count);
            return count;
        }
    }
}
