namespace RalnoNia.SDL3;

/// <summary>Precompiled shader bytecode (MSL/DXIL/SPIR-V).</summary>
public static partial class CompiledShaders
{
    // ═══════════════════════════════════════════════════════════════════════
    // MSL FRAGMENT — Effect Glow Combine (combine bright + source)
    // ═══════════════════════════════════════════════════════════════════════

    private static byte[] Msl_EffectGlowCombineFragment() => System.Text.Encoding.UTF8.GetBytes(
        System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String("")));
}
