/*
 * Splits a change stream into per-object byte ranges and copies selected ranges into a smaller
 * stream. Each record is a 7-bit length-prefixed change set (a 16-byte object id, then payload)
 * followed by a 7-bit length-prefixed value. Parse groups back-to-back records for one object into
 * a single Entry. BuildFor calls knowsObject twice per entry, once to size the output and once to
 * copy, so both answers must match. The chosen ranges keep their original order.
 */
using System.Runtime.InteropServices;

namespace IXDATOR.Data;

internal static class ChangeSetByObject
{
    public struct Entry
    {
        public Guid objId;
        public int changeSetStart;
        public int changeSetLength;

        public Guid CreatedTypId;
    }

    public static Entry[] Parse(NetworkChangeSetContainer container)
    {
        var data = container.Data;

        var entries = new List<Entry>();
        int pos = 0;
        int validPos = 0;
        while (pos < data.Length)
        {
            int entryStart = pos;
            // A change set shorter than 17 bytes cannot hold the object id plus the byte tested
            // below.
            if (!ChangeSetFormat.TryRead7BitEncodedInt(data, ref pos, out int changeSetLen) ||
                changeSetLen < 17 || pos + changeSetLen > data.Length)
            {
                break; // truncated / malformed tail
            }

            var objId = MemoryMarshal.Read<Guid>(data.AsSpan(pos, 16));
            // A create is a change set of exactly 17 bytes whose byte after the id is 0.
            bool isCreate = changeSetLen == 17 && data[pos + 16] == 0;
            pos += changeSetLen;

            if (!ChangeSetFormat.TryRead7BitEncodedInt(data, ref pos, out int len) || len < 0 || pos + len > data.Length)
            {
                break;
            }

            int valueStart = pos;
            pos += len;

            // Only adjacent records merge. If an object reappears after another object, it gets a
            // second Entry.
            if (entries.Count == 0 || entries[^1].objId != objId)
            {
                if (entries.Count != 0)
                {
                    var e = entries[^1];
                    // The previous entry ends where this record's length prefix begins.
                    entries[^1] = e with { changeSetLength = entryStart - e.changeSetStart };
                }
                entries.Add(new Entry
                {
                    objId = objId,
                    changeSetStart = entryStart,
                    changeSetLength = 0,
                });
            }

            if (isCreate && len >= 17)
            {
                // The type id is read from value bytes 1 to 16, skipping the first byte. This is
                // why len must be at least 17.
                entries[^1] = entries[^1] with { CreatedTypId = MemoryMarshal.Read<Guid>(data.AsSpan(valueStart + 1, 16)) };
            }

            // validPos marks the end of the last complete record, so a malformed tail is left out.
            // For example, with records spanning 0–40 and 40–60 followed by garbage, the last
            // entry ends at 60.
            validPos = pos;
        }

        if (entries.Count != 0)
        {
            var e = entries[^1];
            entries[^1] = e with { changeSetLength = validPos - e.changeSetStart };
        }

        return entries.ToArray();
    }

    public static NetworkChangeSetContainer BuildFor(
        NetworkChangeSetContainer container,
        Entry[] objs,
        Func<Guid, bool> knowsObject) //should return true if the object is intentionally unknown or can receive the changeset
    {
        if (objs.Length == 0)
        {
            return NetworkChangeSetContainer.Empty;
        }

        int filteredLen = 0;
        foreach (var e in objs)
        {
            if (knowsObject(e.objId))
            {
                filteredLen += e.changeSetLength;
            }
        }

        if (filteredLen == 0)
        {
            return NetworkChangeSetContainer.Empty;
        }

        var filtered = new byte[filteredLen];
        int writePos = 0;
        foreach (var e in objs)
        {
            if (knowsObject(e.objId))
            {
                var slice = container.Data.AsSpan(e.changeSetStart, e.changeSetLength);
                slice.CopyTo(filtered.AsSpan(writePos));
                writePos += e.changeSetLength;
            }
        }

        return new NetworkChangeSetContainer() { Data = filtered };
    }
}

internal static class ChangeSetFormat
{
    /// <summary>
    /// Same 7-bit encoding as <see cref="System.IO.BinaryReader.Read7BitEncodedInt"/> but usable
    /// over a plain byte array without constructing a stream.
    /// </summary>
    public static bool TryRead7BitEncodedInt(byte[] data, ref int position, out int value)
    {
        value = 0;
        // At most five bytes are read. If all five have the high bit set, the read fails.
        for (int shift = 0; shift < 35; shift += 7)
        {
            if (position >= data.Length)
            {
                return false;
            }

            byte b = data[position++];
            value |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                return true;
            }
        }

        return false;
    }
}
