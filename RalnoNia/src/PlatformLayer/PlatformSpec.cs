/*
 * The table of platform functions that a platform layer (such as the SDL3 one) hands to
 * RalnoNiaCore.Init: textures, fonts and resource loading. The toolkit reaches the platform only
 * through Platform.Spec.
 */
using RalnoNia.Memory;
using RalnoNia.Text;

namespace RalnoNia.PlatformLayer
{
    /// <summary>
    /// A table of unmanaged function pointers that Init copies by value into Platform.Spec, grouped
    /// by prefix into texture, font, resource and clipboard functions; fields that are never
    /// assigned stay null.
    /// </summary>
    public unsafe struct PlatformSpec
    {
        /// <summary>
        /// Creating or loading a texture takes a ResourceContextHandle and yields a ResourceHandle,
        /// which is what the other Tex_ functions take to query, rename, upload to, download from
        /// or free that texture.
        /// </summary>
        public delegate*<ResourceContextHandle, PgTextureArgs, ResourceHandle> Tex_CreateTexture;
        public delegate*<ResourceContextHandle, string, ResourceHandle> Tex_LoadTextureFromResourceIdentifier;
        public delegate*<ResourceContextHandle, View<byte>, ResourceHandle> Tex_LoadTextureFromEncodedBytes;
        public delegate*<ResourceHandle, TextureFormat> Tex_GetFormat;
        public delegate*<ResourceHandle, TextureFiltering> Tex_GetFiltering;
        public delegate*<ResourceHandle, TextureFiltering, void> Tex_SetFiltering;
        public delegate*<ResourceHandle, int> Tex_GetWidth;
        public delegate*<ResourceHandle, int> Tex_GetHeight;
        public delegate*<ResourceHandle, int> Tex_GetMsaaSamples;
        public delegate*<ResourceHandle, string> Tex_GetName;
        public delegate*<ResourceHandle, string, void> Tex_SetName;
        public delegate*<ResourceHandle, uint> Tex_GetByteSize;
        public delegate*<ResourceHandle, bool> Tex_FreeTexture;
        public delegate*<ResourceHandle, View<PgColor>, void> Tex_UploadColors;
        public delegate*<ResourceHandle, View<PgColor>, int, int, int, int, void> Tex_UploadColorsRegion;
        public delegate*<ResourceHandle, View<byte>, void> Tex_UploadColorsWithRawBytes;
        public delegate*<ResourceHandle, View<byte>, int, int, int, int, void> Tex_UploadColorsRegionWithRawBytes;
        public delegate*<ResourceHandle, View<PgColor>, void> Tex_DownloadColors;
        public delegate*<ResourceHandle, View<byte>, void> Tex_DownloadColorsWithRawBytes;
        /// <summary>
        /// Unlike the other texture functions, this one takes a ScratchArena rather than a handle
        /// and returns a view of textures.
        /// </summary>
        public delegate*<ScratchArena, View<PgTexture>> Tex_GetAllLoadedTextures;

        /// <summary>
        /// The default font comes from a resource context; fonts loaded by identifier or from bytes
        /// come back as ResourceHandles, which the remaining Font_ functions take.
        /// </summary>
        public delegate*<ResourceContextHandle, PgFont> Font_GetDefaultFont;
        public delegate*<ResourceContextHandle, string, ResourceHandle> Font_LoadFontFromResourceIdentifier;
        public delegate*<ResourceContextHandle, string, View<byte>, ResourceHandle> Font_LoadFontFromBytes;
        public delegate*<ResourceHandle, bool> Font_FreeFont;
        public delegate*<ResourceHandle, string?> Font_GetName;
        public delegate*<ResourceHandle, bool> Font_IsAlive;
        public delegate*<ResourceHandle, View<byte>> Font_GetFontData;
        public delegate*<ResourceHandle, int, int, float> Font_GetGlyphKernAdvance;
        public delegate*<ResourceHandle, Codepoint, ref PgFontGlyph> Font_GetGlyph;
        public delegate*<ResourceHandle, Codepoint, int> Font_GetFontGlyphIndexByCodepoint;
        public delegate*<ResourceHandle, int, ref PgFontGlyph> Font_GetGlyphByFontIndex;
        public delegate*<ResourceHandle, float, PgFontVerticalMetrics> Font_GetFontVMetrics;

        /// <summary>
        /// The resource loaders take an AllocationContext, report success as the bool result and
        /// hand the loaded bytes or chars back through the out view.
        /// </summary>
        public delegate*<AllocationContext, string, out View<byte>, bool> Resource_TryLoadBytesFromResourceIdentifier;
        public delegate*<AllocationContext, string, out View<char>, bool> Resource_TryLoadStringFromResourceIdentifier;
        public delegate*<ScratchArena, StringView> Clipboard_ReadText;
        public delegate*<StringView, bool> Clipboard_WriteText;
        public delegate*<bool> Clipboard_HasText;
    }

    public static unsafe partial class Platform
    {
        /// <summary>
        /// The toolkit reaches the platform by calling through this field; until Init assigns it,
        /// it holds the default value, so every pointer in it is null.
        /// </summary>
        public static PlatformSpec Spec;
    }
}

namespace RalnoNia
{
    public static unsafe partial class RalnoNiaCore
    {
        /// <summary>
        /// Takes the platform's function table, then lets the platform create its resources.
        /// </summary>
        public static void Init(PlatformLayer.PlatformSpec spec, delegate*<void> initPlatformResources)
        {
            // Atomically changes isInitialized from 0 to 1, so only the first call sees 0; a later
            // call, even from another thread, reaches Panic.
            if (Interlocked.CompareExchange(ref isInitialized, 1, 0) != 0)
                Debugging.PgDebug.Panic("RalnoNiaCore.Init has already been called.");
            // Spec is assigned before the callback runs, so initPlatformResources can already call
            // through Platform.Spec.
            PlatformLayer.Platform.Spec = spec;
            // A null callback is allowed and skipped, leaving only the table stored.
            if (initPlatformResources != null)
                initPlatformResources();
        }
    }
}
