/*
 * Records one allocation: its size, a name and a call stack held as strings.
 */
namespace RalnoNia.Internal;

public struct Allocation
{
    public long     Size;
    public string   Name;
    public string[] Callstack;
}
