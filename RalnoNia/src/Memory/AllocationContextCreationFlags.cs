/*
 * Bit flags chosen when an allocation context is created; combine them with bitwise or, and None
 * sets no option.
 */
namespace RalnoNia.Memory;

[Flags]
public enum AllocationContextCreationFlags
{
    None                = 0,
    EnableDebugMode     = 1 << 1,
    BoundsCheckUnder    = 1 << 2,
    BoundsCheckOver     = 1 << 3,
    MultiThreaded       = 1 << 4,
    CaptureStackTraces  = 1 << 5,
}
