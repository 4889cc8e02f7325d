using System;
using System.Text;

namespace RalnoNia.SDL3;

public static partial class CompiledShaders
{
    public static readonly string[] Names =
    [
        "Vertex",
        "Fragment",
        "EffectVertex",
        "EffectBlurFragment",
        "EffectChromaticAberrationFragment",
        "EffectColorAdjustFragment",
        "EffectCopyFragment",
        "EffectGlowCombineFragment",
        "EffectInvertFragment",
        "EffectPixelateFragment",
        "EffectShadowCombineFragment",
        "EffectSharpenFragment",
    ];

    private static byte[] Msl_EffectSharpenFragment() => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String("")));
}
