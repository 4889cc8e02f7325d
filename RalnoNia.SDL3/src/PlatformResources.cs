/*
 * Keeps a global list of platform resources in an arena list on the global allocation context.
 * Init must run before Add or Remove, because it creates the list. Add and Remove take the same
 * lock, so they do not interleave with each other.
 */
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using RalnoNia.PlatformLayer.Optional;
using RalnoNia.PlatformLayer.Optional.Debugger;

namespace RalnoNia.SDL3;

public static class PlatformResources
{
    public static ArenaList<Resource> AllResources;

    private static readonly object Lock = new();

    public static void Init()
    {
        AllResources = ArenaList<Resource>.Create(AllocationContext.GlobalContext, 512);
    }

    public static unsafe void Add(Resource resource)
    {
        lock (Lock)
        {
            AllResources.Add(resource);
        }
    }

    public static void Remove(ResourceType type, ResourceHandle handle)
    {
        lock (Lock)
        {
            for (int i = 0; i < AllResources.Count; i++)
            {
                var resource = AllResources[i];
                if (resource.Type == type && resource.Handle == handle)
                {
                    // Only the first entry with the same type and handle is removed; stopping here
                    // also avoids reading past the shifted list.
                    AllResources.RemoveAt(i);
                    break;
                }
            }
        }
    }
}
