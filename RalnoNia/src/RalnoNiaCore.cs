/*
 * Holds process-wide state shared by the whole toolkit: an initialization flag read with an atomic
 * compare, and a counter that hands out GuiId values with an atomic increment, so calls from
 * several threads never receive the same id.
 */
using System.Numerics;
using System.Threading;
using RalnoNia.Debugging;

namespace RalnoNia;

public static partial class RalnoNiaCore
{
    public static int isInitialized = 0;
    public static long nextGuiId;

    public static bool IsInitialized()
    {
        return isInitialized == 1;
    }


    public static GuiId CreateGuiId()
    {
        // With the counter starting at zero, the first id issued is 1.
        return new GuiId { Value = (ulong)Interlocked.Increment(ref nextGuiId) };
    }

    public static void PanicIfNotInitialized()
    {
        // A compare-exchange that writes back the same value acts as an atomic read of the flag.
        if (Interlocked.CompareExchange(ref isInitialized, 0, 0) == 0)
            PgDebug.Panic($"Platform layer has not been fully initialized. Please call RalnoNiaCore.Init() before using RalnoNia.");
    }
}
