using System;

namespace RalnoNia.SDL3;

public static partial class CompiledShaders
{
    private static byte[] Msl_EffectBlurFragment()
    {
        return System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String("")));
    }
}
