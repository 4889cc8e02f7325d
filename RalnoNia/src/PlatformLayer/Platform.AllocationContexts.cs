using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer
{
    public static partial class Platform
    {
        public static partial class DefaultMallocArenaPlatformImplementation
        {
            /// <summary>Every context made by AllocationContext.CreateAllocationContext, for the memory debugger.</summary>
            public static readonly List<AllocationContext> AllAllocationContexts = new();
        }
    }
}
