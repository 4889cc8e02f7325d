/*
 * The Resources tab's state: the resource list's filter and selection, the split between the list
 * and the inspector, and the texture viewer (a copy of the selected texture with the chosen channels,
 * its pixels, and the picked pixel). A resource counts as used when the inspected gui's last frame
 * drew with it: a texture of its frame's resource table, or a font of one of its text runs.
 */
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public unsafe partial struct ResourcesDebugger
{
    const float DefaultSplitRatio = 0.5f;
    const float ResourceListMinWidth = 260f;
    const float InspectorMinWidth = 280f;
    const float PixelZoomHeight = 160f;
    const float PixelZoomPixelsAcross = 9f;

    public Table ResourceTable;
    public float SplitRatio;
    public bool ShowOnlyUsedInFrame;
    public bool ShowDetails;
    public TextureMask ChannelMask;
    public Resource SelectedResource;
    public bool SelectedResourceUsedInFrame;
    public PgTexture CheckerboardTexture;
    public PgTexture ViewTexture;
    public ResourceHandle ViewTextureOriginalHandle;
    public TextureMask ViewTextureMask;
    public int ViewTextureWidth;
    public int ViewTextureHeight;
    public TextureFormat ViewTextureFormat;
    public TextureFiltering ViewTextureFiltering;
    public int ViewTextureMsaaSamples;
    public uint ViewTextureByteSize;
    public ArenaList<PgColor> ViewTexturePixels;
    public bool HasSelectedPixel;
    public PgColor SelectedPixel;
    public int SelectedPixelX;
    public int SelectedPixelY;
    public float SelectedPixelXF;
    public float SelectedPixelYF;

    private readonly partial struct PixelPickState
    {
        public readonly bool IsValid;
        public readonly int X;
        public readonly int Y;
        public readonly float U;
        public readonly float V;
        public readonly float PixelX;
        public readonly float PixelY;
    }

    private readonly partial struct PixelZoomState
    {
        public readonly bool IsVisible;
        public readonly PgRect TextureRect;
        public readonly PgRect MarkerRect;
        public readonly float Scale;
        public readonly int X;
        public readonly int Y;
    }

    private static void OnResourceRowPressed(nint userData, int rowIndex)
    {
        var context = (ResourceTableDrawContext*)userData;
        if (TryGetResourceRow(context, rowIndex, out Resource resource, out _))
            SelectResource(ref *context->Debugger, resource);
    }

    /// <summary>
    /// The textures and fonts the inspected gui's last frame drew with, each once, up to capacity.
    /// </summary>
    private static View<Resource> CollectUsedResources(Gui inspected, ScratchArena scratch, long capacity)
    {
        View<Resource> used = scratch.PushArray<Resource>(PgMath.Max(1L, capacity));
        used.Count = 0;
        if (!inspected.IsAllocated)
            return used;

        var frame = inspected.InternalData.TargetFrameDataBuffer;
        if (!frame.IsAllocated)
            return used;

        ref var textures = ref frame.Resources.Textures;
        for (long i = 0; i < textures.Count; i++)
        {
            if (textures[i].Kind == PgTextureRefKind.Texture)
                AddUnique(ref used, capacity, new Resource(ResourceType.Texture, textures[i].Texture.Handle));
        }

        for (long m = 0; m < frame.OutputMeshes.Count; m++)
        {
            UiMesh mesh = frame.OutputMeshes[m];
            for (long i = 0; i < mesh.RunLayoutProperties.Count; i++)
                AddUnique(ref used, capacity, new Resource(ResourceType.Font, mesh.RunLayoutProperties[i].Font.Handle));
        }

        return used;
    }

    private static void AddUnique(ref View<Resource> used, long capacity, Resource resource)
    {
        if (!resource.IsValid || used.Count >= capacity)
            return;
        for (long i = 0; i < used.Count; i++)
        {
            if (used[i] == resource)
                return;
        }
        used[used.Count++] = resource;
    }
}

public struct ResourceTableRow
{
    public Resource Resource;
    public bool IsUsed;
}

public unsafe struct ResourceTableDrawContext
{
    public ResourcesDebugger* Debugger;
    public View<ResourceTableRow> VisibleRows;
}

/// <summary>An open-addressing set of resources, sized from the frame's used resources.</summary>
public struct UsedResourceLookup
{
    public View<UsedResourceLookupBucket> Buckets;
}

public struct UsedResourceLookupBucket
{
    public bool HasValue;
    public Resource Resource;
}
