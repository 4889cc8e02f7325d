/*
 * Declares per-scope state bits and a scope's cleanup settings: its flags and an idle time in
 * seconds.
 */
namespace RalnoNia.Internal;

[Flags]
public enum ScopeFlags : int
{
    None                                  = 0,
    WasEnteredSinceLastBeginPass          = 1 << 0,
    WasEnteredSinceLastBeginPass_Previous = 1 << 1,
    MarkedForCleanup                      = 1 << 2,
    ActuallyCleanedUp                     = 1 << 3,
}

public struct ScopeCleanup
{
    public ScopeCleanupFlags Flags;
    public float             CleanupAfterSecondsUnused;
}
