/*
 * Packs a graphics resource identifier into 16 bytes held as two 64-bit words. Handles compare,
 * hash and print by value. A handle with both words zero counts as zero.
 */
using System;
using System.Runtime.InteropServices;

namespace RalnoNia.PlatformLayer
{

    /// <summary>
    /// A handle to a graphics resource (buffer, texture, shader, etc.).
    /// Implementation details are platform-specific and opaque to the rest of the code.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = Size)]
    public struct ResourceHandle : IEquatable<ResourceHandle>
    {
        public const int Size = 16;

        /// <summary>
        /// The meaning of the words is left to the platform; this type only stores and compares
        /// them.
        /// </summary>
        [FieldOffset(0)] public ulong Data1;
        [FieldOffset(8)] public ulong Data2;

        public bool IsZero() => Data1 == 0 && Data2 == 0;
        public bool IsNotZero() => Data1 != 0 || Data2 != 0;

        public override bool Equals(object? obj)
        {
            return obj is ResourceHandle handle && Equals(handle);
        }

        public bool Equals(ResourceHandle other)
        {
            return Data1 == other.Data1 && Data2 == other.Data2;
        }

        public override int GetHashCode()
        {
            // Both words feed the hash, which keeps it consistent with Equals.
            return HashCode.Combine(Data1, Data2);
        }

        public static bool operator ==(ResourceHandle left, ResourceHandle right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ResourceHandle left, ResourceHandle right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Gives 32 uppercase hex digits, Data1 first, with zero padding so equal handles print the
        /// same text.
        /// </summary>
        public override string ToString() => $"{Data1:X16}{Data2:X16}";
    }

}
