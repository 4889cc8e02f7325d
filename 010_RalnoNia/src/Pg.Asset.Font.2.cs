/*
 * What a font answers through the platform: its name, whether it is still loaded, its glyphs and
 * its vertical metrics at a pixel size.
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

    public void Dispose()
    {
        if (IsAlive) Platform.Spec.Font_FreeFont(Handle);
        Handle = default;
    }
}
