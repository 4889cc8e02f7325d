/*
 * Packs one typed style value with its tag into a fixed layout where every payload field overlays
 * the same bytes, so only the field matching Type has meaning. Factory methods set Type and the
 * matching field together. Implicit tuple conversions route plain values and Size, Margin and
 * Padding measures to the right factory.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RalnoNia.Debugging;

namespace RalnoNia;

/// <summary>
/// A tagged-union carrier for a single visual style property value.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public partial struct StyleVariable
{
    [FieldOffset(0)]
    public TagId Id;
    /// <summary>
    /// Type sits at offset 8, between the tag and the payload, and a reader must check it before
    /// picking a payload field.
    /// </summary>
    [FieldOffset(8)]
    public StyleVariableDataType Type;

    /// <summary>
    /// Every payload field starts at offset 16, so writing one overwrites the others; Vector4 is
    /// the widest, which makes the payload 16 bytes.
    /// </summary>
    [FieldOffset(16)]
    public StyleSheet.Parser.ExpressionNode.Data_Constant Constant;
    [FieldOffset(16)]
    public float Float;
    [FieldOffset(16)]
    public int Int;
    [FieldOffset(16)]
    public bool Bool;
    [FieldOffset(16)]
    public PgColor Color;
    [FieldOffset(16)]
    public Vector2 Vector2;
    [FieldOffset(16)]
    public Vector3 Vector3;
    [FieldOffset(16)]
    public Vector4 Vector4;

    // Packed number types
    [FieldOffset(16)]
    public float Pixels;
    /// <summary>
    /// Pixels, Percent, Expand and Ratio are one float under different names; only Type tells which
    /// unit the number is in.
    /// </summary>
    [FieldOffset(16)]
    public float Percent;
    [FieldOffset(16)]
    public float Expand;
    [FieldOffset(16)]
    public float Ratio;
    
    /// <summary>
    /// Each factory starts from a zeroed struct, so the bytes past a small payload such as Bool or
    /// Int stay zero.
    /// </summary>
    public static StyleVariable CreateFloat(TagId id, float value) => new StyleVariable { Type = StyleVariableDataType.Float, Id = id, Float = value };
    public static StyleVariable CreateInt(TagId id, int value) => new StyleVariable { Type = StyleVariableDataType.Int, Id = id, Int = value };
    public static StyleVariable CreateBool(TagId id, bool value) => new StyleVariable { Type = StyleVariableDataType.Bool, Id = id, Bool = value };
    public static StyleVariable CreateColor(TagId id, PgColor value) => new StyleVariable { Type = StyleVariableDataType.Color, Id = id, Color = value };
    public static StyleVariable CreateVector2(TagId id, Vector2 value) => new StyleVariable { Type = StyleVariableDataType.Vector2, Id = id, Vector2 = value };
    public static StyleVariable CreateVector3(TagId id, Vector3 value) => new StyleVariable { Type = StyleVariableDataType.Vector3, Id = id, Vector3 = value };
    public static StyleVariable CreateVector4(TagId id, Vector4 value) => new StyleVariable { Type = StyleVariableDataType.Vector4, Id = id, Vector4 = value };
    public static StyleVariable CreatePixels(TagId id, float value) => new StyleVariable { Type = StyleVariableDataType.Pixels, Id = id, Pixels = value };
    public static StyleVariable CreatePercent(TagId id, float value) => new StyleVariable { Type = StyleVariableDataType.Percent, Id = id, Percent = value };
    public static StyleVariable CreateExpand(TagId id, float value) => new StyleVariable { Type = StyleVariableDataType.Expand, Id = id, Expand = value };
    public static StyleVariable CreateRatio(TagId id, float value) => new StyleVariable { Type = StyleVariableDataType.Ratio, Id = id, Ratio = value };
    
    /// <summary>
    /// Tuple conversions let callers write (id, value) wherever a StyleVariable is expected; the
    /// static type of the value picks the factory, so an int gives Int and not Float.
    /// </summary>
    public static implicit operator StyleVariable((TagId id, float value) tuple) => CreateFloat(tuple.id, tuple.value);
    public static implicit operator StyleVariable((TagId id, int value) tuple) => CreateInt(tuple.id, tuple.value);
    public static implicit operator StyleVariable((TagId id, bool value) tuple) => CreateBool(tuple.id, tuple.value);
    public static implicit operator StyleVariable((TagId id, PgColor value) tuple) => CreateColor(tuple.id, tuple.value);
    public static implicit operator StyleVariable((TagId id, Vector2 value) tuple) => CreateVector2(tuple.id, tuple.value);
    public static implicit operator StyleVariable((TagId id, Vector3 value) tuple) => CreateVector3(tuple.id, tuple.value);
    public static implicit operator StyleVariable((TagId id, Vector4 value) tuple) => CreateVector4(tuple.id, tuple.value);
    /// <summary>
    /// A Size maps its mode to the matching packed type. For example, a Percentage of 50 becomes
    /// Type Percent with Percent 50. Any other mode throws ArgumentOutOfRangeException.
    /// </summary>
    public static implicit operator StyleVariable((TagId id, Size value) tuple) => tuple.value.Type switch {
        SizeMode.Pixels => CreatePixels(tuple.id, tuple.value.Value),
        SizeMode.Percentage => CreatePercent(tuple.id, tuple.value.Value),
        SizeMode.Expand => CreateExpand(tuple.id, tuple.value.Value),
        SizeMode.Ratio => CreateRatio(tuple.id, tuple.value.Value),
        _ => throw new ArgumentOutOfRangeException()
    };
    /// <summary>
    /// Margin accepts only the Pixels and Percentage modes; every other mode throws.
    /// </summary>
    public static implicit operator StyleVariable((TagId id, Margin value) tuple) => tuple.value.Type switch {
        MarginMode.Pixels => CreatePixels(tuple.id, tuple.value.Value),
        MarginMode.Percentage => CreatePercent(tuple.id, tuple.value.Value),
        _ => throw new ArgumentOutOfRangeException()
    };
    /// <summary>
    /// Padding follows the same two-mode rule as Margin.
    /// </summary>
    public static implicit operator StyleVariable((TagId id, Padding value) tuple) => tuple.value.Type switch {
        PaddingMode.Pixels => CreatePixels(tuple.id, tuple.value.Value),
        PaddingMode.Percentage => CreatePercent(tuple.id, tuple.value.Value),
        _ => throw new ArgumentOutOfRangeException()
    };
}
