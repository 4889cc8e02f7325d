namespace IXDATOR.Ui.Host;

/// <summary>Where a blob's bytes are; see <see cref="BlobService.GetBlob"/>.</summary>
public enum BlobState
{
    Loading,
    Loaded,
    Missing,
}
