/*
 * Decodes an embedded Base64 string and returns it as UTF-8 bytes.
 */
using System;
using System.Text;

namespace RalnoNia.SDL3;

public static partial class CompiledShaders
{
    /// <summary>
    /// The string round trip replaces any invalid UTF-8 sequences with U+FFFD.
    /// </summary>
    private static byte[] Msl_EffectColorAdjustFragment() => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String("")));
}
