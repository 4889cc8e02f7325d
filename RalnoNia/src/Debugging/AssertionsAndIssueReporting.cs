/*
 * Declares issue severities and the responses to an issue, both numbered from zero.
 */
using RalnoNia.Internal;

namespace RalnoNia.Debugging;

public enum IssueKind : int
{
    Warning,
    Error,
}

public enum IssueResponse : int
{
    None,
    Panic,
    Break,
}
