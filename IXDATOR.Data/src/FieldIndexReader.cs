/*
 * Read-side searches over the field index for a single field inside an open LightningDB
 * transaction. Each search builds a key of the field id followed by the search bytes, moves a
 * cursor there and hands each matching object id to addResult. The callback returns false to stop;
 * the search then returns false, and returns true when it ran to the end, including when nothing
 * matched. GetValue instead reads a field's stored value straight from the object database.
 */
using System;
using System.Runtime.InteropServices;
using LightningDB;

namespace IXDATOR.Data;

/// <summary>
/// Search over the field index
/// </summary>
public readonly struct FieldIndexReader
{
    private readonly LightningTransaction _transaction;
    private readonly DbEnvironment _environment;
    private readonly Guid _fieldId;

    internal FieldIndexReader(LightningTransaction transaction, DbEnvironment environment, Guid fieldId)
    {
        _transaction = transaction;
        _environment = environment;
        _fieldId = fieldId;
    }

    /// <summary>
    /// Finds object ids whose field value produced exactly key
    /// </summary>
    /// <param name="key"></param>
    /// <param name="addResult"></param>
    public bool Exact(ReadOnlySpan<byte> key, Func<Guid, bool> addResult)
    {
        Span<byte> fullKey = stackalloc byte[16 + key.Length];
        WriteFullKey(key, fullKey);

        using var cursor = _transaction.CreateCursor(_environment.FieldIndex);
        // SetKey only succeeds on an exact key, and a miss still counts as a finished search with
        // no results.
        if (cursor.SetKey(fullKey).Item1 != MDBResultCode.Success)
            return true;

        do
        {
            var value = cursor.GetCurrent().Item3;
            // Objects with the same key are stored as duplicates of that key, so NextDuplicate
            // walks every object id for it.
            if (!addResult(MemoryMarshal.Read<Guid>(value.AsSpan())))
                return false;
        } while (cursor.NextDuplicate().Item1 == MDBResultCode.Success);

        return true;
    }

    /// <summary>
    /// Finds every object id whose key for this field starts with prefix, in key order
    /// </summary>
    /// <param name="prefix"></param>
    /// <param name="addResult"></param>
    public bool Prefix(ReadOnlySpan<byte> prefix, Func<Guid, bool> addResult)
    {
        Span<byte> fullKey = stackalloc byte[16 + prefix.Length];
        WriteFullKey(prefix, fullKey);

        using var cursor = _transaction.CreateCursor(_environment.FieldIndex);
        // SetRange lands on the first key at or after fullKey, and sorted order keeps all keys
        // sharing the prefix together right after it.
        if (cursor.SetRange(fullKey) != MDBResultCode.Success)
            return true;

        do
        {
            var (_, key, value) = cursor.GetCurrent();
            // The check covers both field id and prefix, so the scan ends at the first key of
            // another prefix or another field.
            if (!key.AsSpan().StartsWith(fullKey))
                break;
            if (!addResult(MemoryMarshal.Read<Guid>(value.AsSpan())))
                return false;
        } while (cursor.Next().Item1 == MDBResultCode.Success);

        return true;
    }

    /// <summary>
    /// Finds every object id whose key lies between from and to, in key order
    /// </summary>
    /// <param name="from"></param>
    /// <param name="to"></param>
    /// <param name="addResult"></param>
    public bool Range(ReadOnlySpan<byte> from, ReadOnlySpan<byte> to, Func<Guid, bool> addResult)
    {
        Span<byte> fullFrom = stackalloc byte[16 + from.Length];
        WriteFullKey(from, fullFrom);

        using var cursor = _transaction.CreateCursor(_environment.FieldIndex);
        if (cursor.SetRange(fullFrom) != MDBResultCode.Success)
            return true;

        do
        {
            var (_, key, value) = cursor.GetCurrent();
            var keySpan = key.AsSpan();
            // Comparing only the field id part of fullFrom stops the scan at the next field; the
            // upper bound is inclusive, so a key equal to to is still reported. For example from
            // 05 and to 09 yields keys 05 through 09.
            if (!keySpan.StartsWith(fullFrom[..16])
                || keySpan[16..].SequenceCompareTo(to) > 0)
                break;
            if (!addResult(MemoryMarshal.Read<Guid>(value.AsSpan())))
                return false;
        } while (cursor.Next().Item1 == MDBResultCode.Success);

        return true;
    }

    /// <summary>
    /// Returns the stored value of this field on the object without its first byte, or nothing at all
    /// </summary>
    /// <param name="objId"></param>
    public ReadOnlySpan<byte> GetValue(Guid objId)
    {
        // Object database keys are the object id followed by the field id, 32 bytes in all.
        Span<byte> key = stackalloc byte[32];
        MemoryMarshal.Write(key, ref objId);
        MemoryMarshal.Write(key[16..], in _fieldId);

        var (result, _, value) = _transaction.Get(_environment.ObjectDb, key);
        if (result != MDBResultCode.Success)
            return ReadOnlySpan<byte>.Empty;

        // The returned span points into memory owned by the transaction, so it must be used before
        // the transaction ends.
        return value.AsSpan()[1..];
    }

    private void WriteFullKey(ReadOnlySpan<byte> key, Span<byte> destination)
    {
        MemoryMarshal.Write(destination, in _fieldId);
        key.CopyTo(destination[16..]);
    }
}
