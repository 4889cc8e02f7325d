/*
 * The platform function table this layer hands to RalnoNiaCore.Init: every texture, font and
 * resource function of PlatformApis, and the clipboard.
 */
using RalnoNia.PlatformLayer;

namespace RalnoNia.SDL3;

public static partial class SDL3Platform
{
    /// <summary>
    /// Each entry is set to the address of a static method with the &amp; operator, which is why
    /// the method is unsafe. Every target's parameter and return types must match the function
    /// pointer type of its field, or the assignment does not compile.
    /// </summary>
    static unsafe PlatformSpec CreatePlatformSpec()
    {
        // The three clipboard entries point at methods declared in this partial class, and every
        // other entry points at the static method of the same name on PlatformApis. Adding a
        // texture, font or resource function therefore takes a PlatformApis method and a line
        // here. A field left out of this initializer keeps its default value, and each call
        // returns a new PlatformSpec value.
        return new PlatformSpec
        {
            Clipboard_ReadText = &ReadClipboardText,
            Clipboard_WriteText = &WriteClipboardText,
            Clipboard_HasText = &CheckHasClipboardText,
            Tex_CreateTexture = &PlatformApis.Tex_CreateTexture,
            Tex_LoadTextureFromResourceIdentifier = &PlatformApis.Tex_LoadTextureFromResourceIdentifier,
            Tex_LoadTextureFromEncodedBytes = &PlatformApis.Tex_LoadTextureFromEncodedBytes,
            Tex_GetFormat = &PlatformApis.Tex_GetFormat,
            Tex_GetFiltering = &PlatformApis.Tex_GetFiltering,
            Tex_SetFiltering = &PlatformApis.Tex_SetFiltering,
            Tex_GetWidth = &PlatformApis.Tex_GetWidth,
            Tex_GetHeight = &PlatformApis.Tex_GetHeight,
            Tex_GetMsaaSamples = &PlatformApis.Tex_GetMsaaSamples,
            Tex_GetName = &PlatformApis.Tex_GetName,
            Tex_SetName = &PlatformApis.Tex_SetName,
            Tex_GetByteSize = &PlatformApis.Tex_GetByteSize,
            Tex_FreeTexture = &PlatformApis.Tex_FreeTexture,
            Tex_UploadColors = &PlatformApis.Tex_UploadColors,
            Tex_UploadColorsRegion = &PlatformApis.Tex_UploadColorsRegion,
            Tex_UploadColorsWithRawBytes = &PlatformApis.Tex_UploadColorsWithRawBytes,
            Tex_UploadColorsRegionWithRawBytes = &PlatformApis.Tex_UploadColorsRegionWithRawBytes,
            Tex_DownloadColors = &PlatformApis.Tex_DownloadColors,
            Tex_DownloadColorsWithRawBytes = &PlatformApis.Tex_DownloadColorsWithRawBytes,
            Tex_GetAllLoadedTextures = &PlatformApis.Tex_GetAllLoadedTextures,
            Font_GetDefaultFont = &PlatformApis.Font_GetDefaultFont,
            Font_LoadFontFromResourceIdentifier = &PlatformApis.Font_LoadFontFromResourceIdentifier,
            Font_LoadFontFromBytes = &PlatformApis.Font_LoadFontFromBytes,
            Font_FreeFont = &PlatformApis.Font_FreeFont,
            Font_GetName = &PlatformApis.Font_GetName,
            Font_IsAlive = &PlatformApis.Font_IsAlive,
            Font_GetFontData = &PlatformApis.Font_GetFontData,
            Font_GetGlyphKernAdvance = &PlatformApis.Font_GetGlyphKernAdvance,
            Font_GetGlyph = &PlatformApis.Font_GetGlyph,
            Font_GetFontGlyphIndexByCodepoint = &PlatformApis.Font_GetFontGlyphIndexByCodepoint,
            Font_GetGlyphByFontIndex = &PlatformApis.Font_GetGlyphByFontIndex,
            Font_GetFontVMetrics = &PlatformApis.Font_GetFontVMetrics,
            Resource_TryLoadBytesFromResourceIdentifier = &PlatformApis.Resource_TryLoadBytesFromResourceIdentifier,
            Resource_TryLoadStringFromResourceIdentifier = &PlatformApis.Resource_TryLoadStringFromResourceIdentifier,
        };
    }
}
