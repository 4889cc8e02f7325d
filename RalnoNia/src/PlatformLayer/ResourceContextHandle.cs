/*
 * Wraps a resource context id as a ulong, with implicit conversions to and from ulong and nint.
 */
using System;
using System.Runtime.CompilerServices;

namespace RalnoNia.PlatformLayer
{
    public struct ResourceContextHandle
    {
        public ulong Value;
        public static implicit operator ResourceContextHandle(ulong value) => new ResourceContextHandle { Value = value };
        /// <summary>
        /// In an unchecked context, nint -1 becomes ulong.MaxValue.
        /// </summary>
        public static implicit operator ResourceContextHandle(nint value) => new ResourceContextHandle { Value = (ulong)value };
        public static implicit operator ulong(ResourceContextHandle handle) => handle.Value;
        public static implicit operator nint(ResourceContextHandle handle) => (nint)handle.Value;
    }
}
