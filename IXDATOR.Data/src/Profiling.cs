/*
 * Times a code block by capturing a Stopwatch timestamp when Measure is called and printing the
 * elapsed milliseconds to the console on Dispose. It is meant for a using statement around the
 * measured code, so the time covers exactly that block.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace IXDATOR.Data;

/// <summary>
/// We use a struct using statement to get zero allocation metrics
/// </summary>
internal struct ProfileMeasure : IDisposable
{
    public long startTimeStamp;
    public string name;
    public void Dispose()
    {
        // GetElapsedTime measures from the stored timestamp to now, so each Dispose call prints a
        // new line with a later time.
        TimeSpan elapsedTime = Stopwatch.GetElapsedTime(startTimeStamp);
        Console.WriteLine($"{name} took {elapsedTime.TotalMilliseconds}ms");
    }
}
/// <summary>
/// A rudimentary way to measure time for a code block
/// </summary>
internal static class Profiling
{
    public static ProfileMeasure Measure(string name)
    {
        return new ProfileMeasure()
        {
            name = name,
            startTimeStamp = Stopwatch.GetTimestamp(),
        };
    }
}
