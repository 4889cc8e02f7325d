namespace RalnoNia.SDL3;

/// <summary>
/// The shader bytes of each driver, by name (see <see cref="Names"/>). This build holds Metal
/// sources only, and not for every name; no SPIR-V or DXIL was compiled into it.
/// </summary>
public static partial class CompiledShaders
{
    public static byte[] GetSpirV(string name) => throw NotCompiled("SPIR-V", name);

    public static byte[] GetDxil(string name) => throw NotCompiled("DXIL", name);

    public static byte[] GetMetal(string name) => name switch
    {
        "Fragment" => Msl_Fragment(),
        "EffectVertex" => Msl_EffectVertex(),
        "EffectBlurFragment" => Msl_EffectBlurFragment(),
        "EffectChromaticAberrationFragment" => Msl_EffectChromaticAberrationFragment(),
        "EffectColorAdjustFragment" => Msl_EffectColorAdjustFragment(),
        "EffectCopyFragment" => Msl_EffectCopyFragment(),
        "EffectGlowCombineFragment" => Msl_EffectGlowCombineFragment(),
        "EffectPixelateFragment" => Msl_EffectPixelateFragment(),
        "EffectShadowCombineFragment" => Msl_EffectShadowCombineFragment(),
        "EffectSharpenFragment" => Msl_EffectSharpenFragment(),
        _ => throw NotCompiled("Metal", name),
    };

    private static NotSupportedException NotCompiled(string format, string name)
        => new(Array.IndexOf(Names, name) < 0
            ? $"There is no shader named '{name}'."
            : $"No {format} shader '{name}' is compiled into this build.");
}
