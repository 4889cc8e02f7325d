/*
 * What an IObjectStorage hands back: a stored object's content, and an entry of a listing.
 */
namespace IXDATOR.Data;

internal sealed record ObjectResult(Stream Data, string? ContentType);

internal sealed record ObjectInfo(string Key, long Size);
