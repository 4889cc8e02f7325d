using System.Diagnostics;

namespace RalnoNia.Debugging
{
    /// <summary>
    /// Contains helper methods and booleans for configuring how the API identifies and logs issues such as warnings and errors
    /// </summary>
    public static partial class Issues
    {
        public const bool IsDebug =
#if DEBUG
            true;
#else
        false;
#endif
        // Issues shouldn't be broken in release, to avoid this we set the default value to be false, however it can be toggle in the release build, but consider if that is what you want.
        /// <summary>
        /// If set to True, will break into the debugger from within <see cref="LogError(string,object,Gui,int)"/>
        /// </summary>
        public static bool BreakOnErrors = false;
        /// <summary>
        /// If set to True, will break into the debugger from within <see cref="LogWarning(string, object, Gui, int)"/>
        /// </summary>
        public static bool BreakOnWarnings = false;
        public static readonly List<OldIssue> Warnings = new();
        public static readonly List<OldIssue> Errors = new();
        /// <summary>
        /// Logs a warning internally, and can optionally break on the log.
        /// </summary>
        /// <param name="message">The debugging message</param>
        /// <param name="context">Some application specific context that should be tracked along with the warning, otherwise pass in null.</param>
        /// <param name="gui">Which gui context (what RalnoNia instance you're running in) that this warning occurred in.</param>
        /// <param name="stackTraceDepth">Which level in the frame stack should be considered the true location of the log</param>
        [DebuggerStepThrough]
        public static void LogWarning(string message, object? context = null, Gui gui = default, int stackTraceDepth = 1)
        {
            var st = new StackTrace(stackTraceDepth, fNeedFileInfo: true);
            lock (Warnings)
            {
                Warnings.Add(new OldIssue
                {
                    Message = message,
                    StackTrace = st,
                    Gui = gui,
                    Context = context
                });
            }
            if (BreakOnWarnings) Debugger.Break();
        }

        /// <summary>
        /// Logs an error internally, and can optionally break on the log.
        /// </summary>
        /// <param name="message">The debugging message</param>
        /// <param name="context">Some application specific context that should be tracked along with the error, otherwise pass in null.</param>
        /// <param name="gui">Which gui context (what RalnoNia instance you're running in) that this error occurred in.</param>
        /// <param name="stackTraceDepth">Which level in the frame stack should be considered the true location of the log</param>
        [DebuggerStepThrough]
        public static void LogError(string message, object? context = null, Gui gui = default, int stackTraceDepth = 1)
        {
            var st = new StackTrace(stackTraceDepth, fNeedFileInfo: true);
            lock (Errors)
            {
                Errors.Add(new OldIssue
                {
                    Message = message,
                    StackTrace = st,
                    Gui = gui,
                    Context = context
                });
            }
            if (BreakOnErrors) Debugger.Break();
        }
    }

    /// <summary>A warning or error logged through <see cref="Issues"/>, with where it was logged from.</summary>
    public struct OldIssue
    {
        public string Message;
        public StackTrace StackTrace;
        public Gui Gui;
        public object? Context;
    }
}
