using System;
using System.Runtime.InteropServices;
using RalnoNia.Debugging;

namespace RalnoNia.SDL3;

using Memory;

public static class VirtualMemory_Unix
{
    // --- Common POSIX ---
    const int PROT_NONE   = 0x0;
    const int PROT_READ   = 0x1;
    const int PROT_WRITE  = 0x2;

    const int MAP_PRIVATE = 0x02;
    const int MADV_DONTNEED = 4;

    const int _SC_PAGESIZE = 29; // Linux value used by glibc; OK to rely on Environment.SystemPageSize in most flows.

    static int MAP_ANONYMOUS; // OSX: 0x1000, Linux: 0x20
    
    static readonly int cachedPageSize;
    
    [DllImport("libc", SetLastError = true)]
    static extern IntPtr mmap(IntPtr addr, nuint length, int prot, int flags, int fd, IntPtr offset);

    [DllImport("libc", SetLastError = true)]
    static extern int munmap(IntPtr addr, nuint length);

    [DllImport("libc", SetLastError = true)]
    static extern int mprotect(IntPtr addr, nuint len, int prot);

    [DllImport("libc", SetLastError = true)]
    static extern int madvise(IntPtr addr, nuint length, int advice);

    [DllImport("libc", SetLastError = true)]
    static extern long sysconf(int name);

    static VirtualMemory_Unix()
    {
        cachedPageSize = Environment.SystemPageSize; // ~ 16 KB on Apple Silicon OSX.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            MAP_ANONYMOUS = 0x1000;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            MAP_ANONYMOUS = 0x20;
        }
    }
    
    public static bool Memory_RequiresCommit() => false; // We don't *have* to commit on POSIX
    public static bool Memory_SupportsProtectedMemory() => true;
    public static bool Memory_AllocatedRegionsArePageAligned() => true;
    public static long Memory_SystemPageSize() => cachedPageSize;

    public unsafe static void* Memory_AllocateRegion(long size)
    {
        var newPtr = mmap(
            IntPtr.Zero,
            (nuint)size,
            PROT_READ | PROT_WRITE,
            MAP_PRIVATE | MAP_ANONYMOUS,
            -1,
            IntPtr.Zero);

        if (newPtr == -1)
        {
            PanicForAPI(nameof(mmap));
        }

        return (void*)newPtr;
    }
    
    public unsafe static void Memory_CommitRegion(void* ptr, long size)
    {
        // On POSIX, mmap already gives committed pages for the requested length.
        // Keep a commit function so platform-agnostic users can call it.
    }

    public unsafe static void Memory_DecommitRegion(void* ptr, long size)
    {
        if (ptr == null) return;
        // Return physical pages but keep the mapping (keeps reserved).
        if (madvise((IntPtr)ptr, (nuint)size, MADV_DONTNEED) != 0)
        {
            PanicForAPI(nameof(madvise) + "(MADV_DONTNEED)");
        }
    }

    public unsafe static void Memory_FreeRegion(void* ptr, long size)
    {
        if (ptr == null) throw new ArgumentNullException(nameof(ptr));
        if (munmap((IntPtr)ptr, (nuint)size) != 0)
        {
            PanicForAPI(nameof(munmap));
        }
    }

    public unsafe static void Memory_ProtectRegion(void* ptr, long size)
    {
        if (mprotect((IntPtr)ptr, (nuint)size, PROT_NONE) != 0)
        {
            PanicForAPI(nameof(mprotect) + "(PROT_NONE)");
        }
    }

    // Helper to reliably capture errno immediately after call (caller should invoke before any other PInvoke).
    static void PanicForAPI(string api)
    {
        int errno = Marshal.GetLastPInvokeError();
        PgDebug.Panic($"{api} failed with errno={errno}: {Marshal.GetLastPInvokeErrorMessage()}");
    }
}
