/*
 * Wraps the Win32 virtual memory API behind the Memory_* functions. A region is first only
 * reserved, so callers must commit a range before touching it, which is why Memory_RequiresCommit
 * returns true. Decommitting returns the physical pages but keeps the address range reserved, and
 * Memory_FreeRegion releases the whole reservation. Each failing call ends in PgDebug.Panic with
 * the last Win32 error code and its message.
 */
using System;
using System.Runtime.InteropServices;

namespace RalnoNia.SDL3;

using Memory;
using RalnoNia.Debugging;

public static class VirtualMemory_Win32
{
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    static extern IntPtr VirtualAlloc(IntPtr lpAddress, nuint dwSize, uint flAllocationType, uint flProtect);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool VirtualFree(IntPtr lpAddress, nuint dwSize, uint dwFreeType);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool VirtualProtect(IntPtr lpAddress, nuint dwSize, uint flNewProtect, out uint lpflOldProtect);

    const uint MEM_COMMIT = 0x00001000;
    const uint MEM_RESERVE = 0x00002000;
    const uint MEM_RELEASE = 0x00008000;
    const uint MEM_DECOMMIT = 0x00004000;
    const uint PAGE_READWRITE = 0x04;
    const uint PAGE_GUARD = 0x100;

    static readonly int cachedPageSize = Environment.SystemPageSize;

    public static bool Memory_RequiresCommit() => true;
    public static bool Memory_SupportsProtectedMemory() => true;
    public static bool Memory_AllocatedRegionsArePageAligned() => true;
    public static long Memory_SystemPageSize() => cachedPageSize;

    public unsafe static void* Memory_AllocateRegion(long size)
    {
        // MEM_RESERVE only claims address space, so reading or writing these pages before
        // Memory_CommitRegion faults.
        void* newPtr = (void*)VirtualAlloc(IntPtr.Zero, (nuint)size, MEM_RESERVE, PAGE_READWRITE);
        if ((nuint)newPtr == 0)
        {
            PgDebug.Panic($"VirtualAlloc failed with error {Marshal.GetLastPInvokeError()}: {Marshal.GetLastPInvokeErrorMessage()}");
        }
        return newPtr;
    }

    public unsafe static void Memory_CommitRegion(void* ptr, long size)
    {
        // Committing backs pages with memory, so ptr and size must lie inside a range reserved by
        // Memory_AllocateRegion.
        void* result = (void*)VirtualAlloc((IntPtr)ptr, (nuint)size, MEM_COMMIT, PAGE_READWRITE);
        if ((nuint)result == 0)
        {
            PgDebug.Panic($"VirtualCommit failed with error {Marshal.GetLastPInvokeError()}: {Marshal.GetLastPInvokeErrorMessage()}");
        }
    }

    public unsafe static void Memory_DecommitRegion(void* ptr, long size)
    {
        bool ok = VirtualFree((IntPtr)ptr, (nuint)size, MEM_DECOMMIT);
        if (!ok)
        {
            PgDebug.Panic($"VirtualDecommit failed with error {Marshal.GetLastPInvokeError()}: {Marshal.GetLastPInvokeErrorMessage()}");
        }
    }

    public unsafe static void Memory_FreeRegion(void* ptr, long size)
    {
        // MEM_RELEASE needs size 0 and the exact base returned by Memory_AllocateRegion, so the
        // size parameter is ignored and the whole reservation goes at once.
        bool ok = VirtualFree((IntPtr)ptr, 0, MEM_RELEASE);
        if (!ok)
        {
            PgDebug.Panic($"VirtualFree failed with error {Marshal.GetLastPInvokeError()}: {Marshal.GetLastPInvokeErrorMessage()}");
        }
    }

    public unsafe static void Memory_ProtectRegion(void* ptr, long size)
    {
        // PAGE_GUARD raises an exception on the first access and then clears itself, leaving the
        // pages plain read-write after that.
        bool ok = VirtualProtect((IntPtr)ptr, (nuint)size, PAGE_READWRITE | PAGE_GUARD, out _);
        if (!ok)
        {
            PgDebug.Panic($"VirtualProtect failed with error {Marshal.GetLastPInvokeError()}: {Marshal.GetLastPInvokeErrorMessage()}");
        }
    }
}
