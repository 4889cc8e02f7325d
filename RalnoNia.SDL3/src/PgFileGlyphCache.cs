/*
 * Keeps glyph SDF bitmaps in memory, keyed by string, and mirrors them to an append-only file so
 * they survive restarts. The constructor loads every complete record from the file. Store adds the
 * glyph to the dictionary and appends one record. A missing or unreadable file counts as an empty
 * cache, and write failures are ignored.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using RalnoNia.PlatformLayer.Optional.Text;

namespace RalnoNia.SDL3;

public sealed class PgFileGlyphCache : IGlyphSdfCache
{
    private readonly string path;
    private readonly Dictionary<string, (int width, int height, byte[] bytes)> glyphs = new();

    public PgFileGlyphCache(string path)
    {
        this.path = path;
        byte[] data;
        try { data = System.IO.File.ReadAllBytes(path); }
        catch (System.IO.IOException) { return; }
        catch (UnauthorizedAccessException) { return; }

        ReadOnlySpan<byte> span = data;
        // Each record is a little-endian u16 key length, the UTF-8 key, a u16 width, a u16 height,
        // then width*height bytes. Reading stops at the first truncated record, and a later record
        // for the same key replaces an earlier one.
        while (span.Length >= 2)
        {
            int keyLen = BinaryPrimitives.ReadUInt16LittleEndian(span);
            if (span.Length < 2 + keyLen + 4) break;
            string key = Encoding.UTF8.GetString(span.Slice(2, keyLen));
            span = span.Slice(2 + keyLen);
            int w = BinaryPrimitives.ReadUInt16LittleEndian(span);
            int h = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(2));
            if (span.Length < 4 + w * h) break;
            glyphs[key] = (w, h, span.Slice(4, w * h).ToArray());
            span = span.Slice(4 + w * h);
        }
    }

    public bool TryGet(string key, out int width, out int height, out ReadOnlySpan<byte> bytes)
    {
        // A missing key leaves g as the default tuple, so width and height come out 0, bytes is
        // empty and the result is false.
        glyphs.TryGetValue(key, out var g);
        width = g.width;
        height = g.height;
        bytes = g.bytes;
        return g.bytes != null;
    }

    public void Store(string key, int width, int height, ReadOnlySpan<byte> bytes)
    {
        glyphs[key] = (width, height, bytes.ToArray());
        int keyLen = Encoding.UTF8.GetByteCount(key);
        // For key "a" and a 2x3 glyph the record is 2 + 1 + 4 + 6 = 13 bytes.
        var record = new byte[2 + keyLen + 4 + bytes.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(record, (ushort)keyLen);
        Encoding.UTF8.GetBytes(key.AsSpan(), record.AsSpan(2));
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(2 + keyLen), (ushort)width);
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(4 + keyLen), (ushort)height);
        bytes.CopyTo(record.AsSpan(6 + keyLen));
        try
        {
            string? directory = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                System.IO.Directory.CreateDirectory(directory);
            // Append mode keeps the earlier records, and ReadWrite sharing lets other handles keep
            // the file open.
            using var fs = new System.IO.FileStream(path, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
            fs.Write(record);
        }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
