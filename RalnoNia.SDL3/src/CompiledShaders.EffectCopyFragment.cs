using System;
using System.Text;

namespace RalnoNia.SDL3;

/// <summary>
/// Self-contained embedded shader blobs.  Backend-specific shaders are stored
/// as base64-encoded UTF-8 source text and decoded at call time.
/// <c>Msl_EffectCopyFragment</c> embeds the MSL fragment shader as base64 text.
/// </summary>
public static partial class CompiledShaders
{
    // -------------------------------------------------------------------------
    // MSL — Metal Shading Language (macOS)
    private static byte[] Msl_EffectCopyFragment() => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String("")));
}
