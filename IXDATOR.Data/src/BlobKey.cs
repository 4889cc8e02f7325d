/*
 * Where a blob is stored: a bucket and a key within it.
 */
namespace IXDATOR.Data;

internal readonly record struct BlobKey(string Bucket, string Key);
