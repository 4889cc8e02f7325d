namespace RalnoNia.PlatformLayer.Optional.Debugger;

/// <summary>
/// A styled tooltip component with state transaction support.
/// Use with a <c>using</c> statement to render tooltip content.
/// </summary>
public static partial class DebuggerTooltip
{
    /// <summary>
    /// Scope for tooltip content. Dispose ends the node scope and the state scope.
    /// </summary>
    public partial struct Scope : IDisposable
    {
        public void Dispose()
        {
            NodeScope.Dispose();
            StateScope.Dispose();
        }
    }
}
