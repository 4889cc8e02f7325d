namespace RalnoNia.PlatformLayer.Optional.Debugger
{
    public partial struct MemoryDebugger
    {
    }
}
