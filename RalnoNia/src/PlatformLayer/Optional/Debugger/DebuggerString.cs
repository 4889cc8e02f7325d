/*
 * A string held by a view that lives in unmanaged memory (the debugger's state is allocated from its
 * AllocationContext): the view keeps a GC handle to the string, and frees it when it is disposed.
 */
using System.Runtime.InteropServices;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public struct DebuggerString
{
    nint handle;

    public string? Value
    {
        readonly get => handle == 0 ? null : (string?)GCHandle.FromIntPtr(handle).Target;
        set
        {
            if (handle == 0)
            {
                handle = GCHandle.ToIntPtr(GCHandle.Alloc(value));
                return;
            }
            GCHandle existing = GCHandle.FromIntPtr(handle);
            existing.Target = value;
        }
    }

    public void Free()
    {
        if (handle != 0)
            GCHandle.FromIntPtr(handle).Free();
        handle = 0;
    }
}
