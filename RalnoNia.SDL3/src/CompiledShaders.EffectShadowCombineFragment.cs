using System.Text;

namespace RalnoNia.SDL3;

/// <summary>
/// Pre-compiled platform shaders.
/// </summary>
public static partial class CompiledShaders
{
    private static byte[] Msl_EffectShadowCombineFragment()
    {
        return Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(System.Convert.FromBase64String("")));
    }
}
