/*
 * What a font answers through the platform: loading by resource name or from bytes, its name,
 * whether it is still loaded, its glyphs and its vertical metrics at a pixel size.
 */
using RalnoNia.PlatformLayer;

namespace RalnoNia;

public unsafe partial struct PgFont
{
    public string Name => Platform.Spec.Font_GetName(Handle) ?? "(unnamed font)";
    public bool IsAlive => Handle != default && Platform.Spec.Font_IsAlive != null && Platform.Spec.Font_IsAlive(Handle);
    public ref PgFontGlyph GetGlyph(Codepoint codepoint) => ref Platform.Spec.Font_GetGlyph(Handle, codepoint);
    /// <summary>The kerning between two font glyphs, in font units.</summary>
    public float GetKerningAdjustment(int previousFontGlyphIndex, int fontGlyphIndex) => Platform.Spec.Font_GetGlyphKernAdvance(Handle, previousFontGlyphIndex, fontGlyphIndex);
    public Text.PgFontVerticalMetrics GetVerticalMetrics(float pxSize) => Platform.Spec.Font_GetFontVMetrics(Handle, pxSize);

    public static PgFont FromResource(string resourceIdentifier) =>
        new() { Handle = Platform.Spec.Font_LoadFontFromResourceIdentifier(Platform.DefaultResourceContextHandle, resourceIdentifier) };

    public static PgFont FromBytes(string name, byte[] bytes)
    {
        fixed (byte* ptr = bytes)
            return new() { Handle = Platform.Spec.Font_LoadFontFromBytes(Platform.DefaultResourceContextHandle, name, new View<byte>(ptr, bytes.Length)) };
    }

    public void Dispose()
    {
        if (IsAlive) Platform.Spec.Font_FreeFont(Handle);
        Handle = default;
    }
}
