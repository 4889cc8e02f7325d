/*
 * Defines a 24-byte value key that pairs a resource kind with a handle, whose bytes can also be
 * read as a font or a texture. Equality and hashing use only Type and Handle. ToString shows the
 * name of whichever view matches Type, and a fixed text for invalid keys.
 */
using System.Runtime.InteropServices;
using RalnoNia.Internal;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

/// <summary>
/// Debugger-facing resource key.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct Resource(ResourceType type, ResourceHandle handle) : IEquatable<Resource>
{
    [FieldOffset(0)] public ResourceType Type = type;
    [FieldOffset(8)] public ResourceHandle Handle = handle;
        
    /// <summary>
    /// Font and Texture take up the same bytes as Handle, so they are other views of one stored
    /// value, not separate data.
    /// </summary>
    [FieldOffset(8)] public PgFont Font;
    [FieldOffset(8)] public PgTexture Texture;

    public static Resource Invalid => new Resource(ResourceType.Invalid, default);

    /// <summary>
    /// Whether this key has a valid type and a non-zero handle.
    /// </summary>
    public bool IsValid => Type != ResourceType.Invalid && Handle.IsNotZero();

    /// <summary>
    /// Two keys are equal only when both Type and Handle match.
    /// </summary>
    public static bool operator ==(Resource lhs, Resource rhs) => lhs is { Handle: var handle, Type: var type } && handle == rhs.Handle && type == rhs.Type;
    public static bool operator !=(Resource lhs, Resource rhs) => !(lhs == rhs);
        
    public bool Equals(Resource other) => this == other;

    public override bool Equals(object? obj)
    {
        return obj is Resource key && Equals(key);
    }

    public override int GetHashCode() => HashCode.Combine(Type, Handle);

    public override string ToString()
    {
        if (!IsValid) return "Invalid Resource";
        var dataString = Type switch
        {
            ResourceType.Font => Font.Name,
            ResourceType.Texture => Texture.GetName(),
            _ => "Invalid Resource"
        };
        return dataString;
    }
}
