/*
 * Every comparison path, typed, boxed and operators, compares only Value, so ids with the same
 * number are interchangeable as keys.
 */
using System;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public readonly struct PgDebuggerTabId : IEquatable<PgDebuggerTabId>
{
    public readonly uint Value;

    public PgDebuggerTabId(uint value) => Value = value;

    /// <summary>
    /// A default-constructed id holds zero, so an unset id reports invalid.
    /// </summary>
    public bool IsValid() => Value != 0;

    public bool Equals(PgDebuggerTabId other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is PgDebuggerTabId other && Equals(other);

    /// <summary>
    /// Values above int.MaxValue wrap to negatives; for example, 4294967295 hashes to -1.
    /// </summary>
    public override int GetHashCode() => (int)Value;

    public static bool operator ==(PgDebuggerTabId left, PgDebuggerTabId right) => left.Value == right.Value;

    public static bool operator !=(PgDebuggerTabId left, PgDebuggerTabId right) => left.Value != right.Value;
}
