/*
 * Packs a session's changeset into the network form, one record per changeset entry.
 */
using IXDATOR.Data.DatabaseLayer;

namespace IXDATOR.Data;

internal partial struct NetworkChangeSetContainer
{
    public static NetworkChangeSetContainer FromChangeSet(ChangeSet? changeSet)
    {
        // A null changeset packs as Empty, whose Data is a zero-length array, not null.
        if (changeSet == null)
            return Empty;

        using var stream = new MemoryStream();
        // The writer is disposed, and so flushed, before ToArray reads the stream; leaveOpen
        // leaves the stream to its own using.
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
        {
            var cursor = changeSet.CreateCursor();
            // SetRange to the single byte 0x00 puts the cursor on the first key at or after it; an
            // empty changeset writes nothing.
            if (cursor.SetRange([0x00]) == ResultCode.Success)
            {
                do
                {
                    var (result, flaggedKey, value) = cursor.GetCurrent();
                    if (result != ResultCode.Success)
                        break;
                    writer.Write7BitEncodedInt(flaggedKey.Length);
                    writer.Write(flaggedKey);
                    writer.Write7BitEncodedInt(value.Length);
                    writer.Write(value);
                } while (cursor.Next().ResultCode == ResultCode.Success);
            }
        }

        return new NetworkChangeSetContainer { Data = stream.ToArray() };
    }
}
