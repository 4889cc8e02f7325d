namespace RalnoNia.PlatformLayer.Optional.Debugger;

/// <summary>
/// Scope for popup layer content. Handles StateTransactionScope internally.
/// </summary>
public partial struct DebuggerPopupScope : IDisposable
{
    public void Dispose()
    {
        NodeScope.Dispose();
        StateScope.Dispose();
    }
}
