/*
 * Holds settings for how issues are captured and handled. The shared Default breaks on errors,
 * ignores warnings, captures no stack traces and leaves console output off.
 */
namespace RalnoNia.Debugging
{
    public struct IssueConfig
    {
        public static IssueConfig Default = new IssueConfig()
        {
            AutoCaptureCreationStackTrace = false,
            TryCaptureStackTraceFileInfo = false,
            OnError = IssueResponse.Break,
            OnWarning = IssueResponse.None,
        };

        public bool AutoCaptureCreationStackTrace;
        public bool TryCaptureStackTraceFileInfo;
        public bool WriteIssuesToConsole;
        public IssueResponse OnError;
        public IssueResponse OnWarning;

    }
}
