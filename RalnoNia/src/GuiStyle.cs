/*
 * Wraps a raw pointer to style data, converting implicitly in both directions and reading the name
 * through it; equality and hashing use only the address, so two handles to one record are equal.
 */
using System;

namespace RalnoNia;

public unsafe partial struct GuiStyle
{
    public ReadOnlySpan<char> GetName() => StylePtr->GetName();

    public static implicit operator GuiStyleData*(GuiStyle style) => style.StylePtr;

    public static implicit operator GuiStyle(GuiStyleData* ptr) => new GuiStyle { StylePtr = ptr };

    public static bool operator ==(GuiStyle left, GuiStyle right) => left.Equals(right);

    public static bool operator !=(GuiStyle left, GuiStyle right) => !(left == right);

    public override string ToString() => GetName().ToString();

    public override bool Equals(object? obj) => obj is GuiStyle a && Equals(a);

    public bool Equals(GuiStyle other) => StylePtr == other.StylePtr;

    /// <summary>
    /// Casting the address to int keeps only its low 32 bits on 64-bit pointers, so distinct styles
    /// can share a hash, while Equals still compares full addresses.
    /// </summary>
    public override int GetHashCode() => (int)StylePtr;
}
