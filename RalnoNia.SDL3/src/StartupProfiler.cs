using System;
using System.Runtime.CompilerServices;
using RalnoNia.Debugging;
using RalnoNia.PlatformLayer.Optional.Debugger;

namespace RalnoNia.SDL3;

// Startup profiler stub: profiling is disabled, so every call is a no-op.
public class StartupProfiler : IDisposable
{
    private static readonly StartupProfiler disabled = new StartupProfiler();
    
    public static StartupProfiler Begin([CallerMemberName] string? name = null)
    {
        return disabled;
    }
    
    public void Dispose()
    {
        End();
    }

    public void End()
    {
    }
    
    public static void LogTimings()
    {
    }
}
