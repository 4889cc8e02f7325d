/*
 * The process-wide log: a message is written to the console, errors to its error stream, when its
 * flags overlap the enabled LogFlags.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace IXDATOR.Data;

internal static class Logging
{
    /// <summary>
    /// The enabled flags; a message is written when it shares any bit with them.
    /// </summary>
    public static LogFlags LogFlags = LogFlags.All;

    public static void Log(LogFlags flags, string message)
    {
        if ((LogFlags & flags) != 0)
        {
            Write(flags, message);
        }
    }

    public static void Log(LogFlags flags, [InterpolatedStringHandlerArgument("flags")] ref LogInterpolatedStringHandler message)
    {
        if ((LogFlags & flags) != 0)
        {
            Write(flags, message.GetFormattedText());
        }
    }

    public static void LogException(Exception exception)
    {
        Log(LogFlags.Error, exception.ToString());
    }

    /// <summary>
    /// Marks a state that should never occur: stops in an attached debugger, and is otherwise
    /// logged as an error.
    /// </summary>
    public static void WaitForDebugger()
    {
        if (Debugger.IsAttached)
        {
            Debugger.Break();
            return;
        }

        Log(LogFlags.Error, $"Unexpected state at {new StackTrace(1)}");
    }

    private static void Write(LogFlags flags, string message)
    {
        var writer = (flags & (LogFlags.Error | LogFlags.Critical)) != 0 ? Console.Error : Console.Out;
        writer.WriteLine($"[{flags}] {message}");
    }
}
