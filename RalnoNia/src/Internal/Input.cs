/*
 * Declares key interaction and propagation flags and KeyInput, a key event that points back to an
 * earlier one through a raw pointer.
 */
using System.Numerics;

namespace RalnoNia.Internal;

[Flags]
public enum KeyPropagationSettings : int
{
    None                = 0b0000_0000,
    Down                = 0b0000_0001,
    DownRepeated        = 0b0000_0010,
    Hold                = 0b0000_0100,
    Up                  = 0b0000_1000,
    PassThrough         = 0b0001_0000,
    IgnorePropagation   = 0b0010_0000,
    /// <summary>
    /// EatAll covers only the four interaction bits and leaves PassThrough and IgnorePropagation
    /// clear; those four bits have the same values as in KeyInteractionType.
    /// </summary>
    EatAll              = Down | DownRepeated | Hold | Up
}

[Flags]
public enum KeyInteractionType : int
{
    None          = 0b0000,
    Down          = 0b0001,
    DownRepeated  = 0b0010,
    Hold          = 0b0100,
    Up            = 0b1000,
    DownWithRepeat = Down | DownRepeated,
}

public unsafe struct KeyInput
{
    public Key                    Key;
    public KeyInteractionType     Type;
    /// <summary>
    /// A raw pointer is not tracked by the garbage collector, so the KeyInput it points to must
    /// stay alive and in place while this one is read.
    /// </summary>
    public KeyInput*              Previous;
    public KeyPropagationSettings PropagationSettings;
}
