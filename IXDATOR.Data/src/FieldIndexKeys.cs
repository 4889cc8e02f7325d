/*
 * Writes or deletes field index entries inside a caller-owned LightningDB transaction. The caller
 * points the instance at a field and an object with Target, then each Add stores one key made of
 * the field id followed by the caller's bytes, with the object id as the value. One instance can
 * be re-targeted across many fields and objects.
 */
using System;
using System.Runtime.InteropServices;
using LightningDB;

namespace IXDATOR.Data;

/// <summary>
/// Allows you to add field index pairs into the field index
/// </summary>
public sealed class FieldIndexKeys
{
    /// <summary>
    /// Max key length. The field id is written before the key, a longer key is rejected
    /// </summary>
    public const int MaxKeyLength = 495;

    private readonly LightningTransaction _transaction;
    private readonly LightningDatabase _database;
    private Guid _fieldId;
    private Guid _objId;
    private bool _remove;

    internal FieldIndexKeys(LightningTransaction transaction, LightningDatabase database)
    {
        _transaction = transaction;
        _database = database;
    }

    /// <summary>
    /// Must be called before Add; the values stay in effect for every later Add until it is called
    /// again.
    /// </summary>
    internal void Target(Guid fieldId, Guid objId, bool remove)
    {
        _fieldId = fieldId;
        _objId = objId;
        _remove = remove;
    }

    /// <summary>
    /// Indexes the key for the targeted field, with the object id as the value
    /// </summary>
    /// <param name="key"></param>
    /// <exception cref="ArgumentException"></exception>
    public void Add(ReadOnlySpan<byte> key)
    {
        if (key.Length > MaxKeyLength)
            throw new ArgumentException(
                $"An index key is at most {MaxKeyLength} bytes, got {key.Length}.", nameof(key));

        Span<byte> fullKey = stackalloc byte[16 + key.Length];
        // The Guid is written in its in-memory layout, the same layout FieldIndexReader writes, so
        // reader and writer keys line up.
        MemoryMarshal.Write(fullKey, ref _fieldId);
        key.CopyTo(fullKey[16..]);

        // Key plus object id identifies a single entry, so removal deletes only this object's
        // entry and leaves other objects sharing the key.
        if (_remove)
            _transaction.Delete(_database, fullKey, _objId.AsSpan());
        else
            _transaction.Put(_database, fullKey, _objId.AsSpan());
    }
}
