/*
 * Identifies a joystick by a JoystickType and a 64-bit id. ToString formats it as "Type (Id)".
 */
using System;

namespace RalnoNia;

public readonly struct JoystickId
{
    public readonly JoystickType Type;
    public readonly UInt64 Id;

    public JoystickId(JoystickType type, UInt64 id)
    {
        Type = type;
        Id = id;
    }

    public static bool operator ==(JoystickId a, JoystickId b) => a.Type == b.Type && a.Id == b.Id;
    public static bool operator !=(JoystickId a, JoystickId b) => !(a == b);

    public override int GetHashCode() => HashCode.Combine(Type, Id);

    public override string ToString() => $"{Type} ({Id})";
}
