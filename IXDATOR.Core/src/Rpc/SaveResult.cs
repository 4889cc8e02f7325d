/*
 * The server's answer to a save.
 */
using IXDATOR.Data;
using MemoryPack;

namespace IXDATOR.Core;

/// <summary>
/// With no errors, Changes holds what the server committed, to be applied to the base session;
/// DroppedEntryCount counts the entries it refused.
/// </summary>
[MemoryPackable]
internal partial struct SaveResult
{
    public ValidationError[] Errors;
    public NetworkChangeSetContainer Changes;
    public int DroppedEntryCount;

    [MemoryPackIgnore]
    public bool Success => Errors is not { Length: > 0 };
}
