namespace RalnoNia.SDL3;

/// <summary>
/// Vendored precompiled shader blobs.
/// </summary>
public static partial class CompiledShaders
{
    private static byte[] Msl_EffectChromaticAberrationFragment() =>
        System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String("")));
}
