/*
 * The answers of the server procedures, as MemoryPack carries them.
 */
using MemoryPack;

namespace IXDATOR.Core;

[MemoryPackable]
internal partial struct EmptyResponse
{
}

[MemoryPackable]
internal partial struct ServerStatus
{
}

[MemoryPackable]
internal partial struct OpenProjectResult
{
}

/// <summary>
/// Stale means the model moved on since the edits' base version; the edits were not applied.
/// </summary>
[MemoryPackable]
internal partial struct ModelSaveResult
{
    public bool Success;
    public bool Stale;
    public int ModelVersion;
    public string? Error;
}

[MemoryPackable]
internal partial struct ModelExportResult
{
    public bool Success;
    public string? Error;
}

/// <summary>
/// The model documents as JSON, the key of the model the project works in and the model's version.
/// </summary>
[MemoryPackable]
internal partial struct ModelDocuments
{
    public string[] Documents;
    public string ActiveModelKey;
    public int ModelVersion;
}

[MemoryPackable]
internal partial struct BlobResponse
{
    public bool Found;
    public byte[]? Data;
    public string? ContentType;
}
