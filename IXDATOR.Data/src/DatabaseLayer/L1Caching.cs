using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IXDATOR.Data.DatabaseLayer;

/// <summary>
/// Caching of object values, for the duration of processing a request.
/// </summary>
///
/// <remarks>
/// The first pass over a processing collects what it needed from the database into this cache,
/// storing them in the same order they were asked for.
/// If the later passes ask for the very same values, in the very same order, they are served from the cache,
/// without a database lookup.
/// <see cref="PassEnd"/> then turns the cache into the recording of the sequence that is being requested,
/// instead of it being discarded.
/// </remarks>
internal class L1Caching {

    private readonly Arena? Arena;

    private int recordedLength;
    private int recordedVersion;

    private bool invalidated;
    private bool diverged;

    // statistics
    private int passReads;
    private int passMisses;
    private L1MissReason passFirstMiss;
    private readonly int[] passesByFirstMiss = new int[5];

    public L1Caching(bool onClient) {
        if (onClient)
            Arena = new Arena();
    }

    public bool IsEnabled => Arena is not null;

    #region Statistics

    /// <summary>
    /// How many reads were served from the recording.
    /// </summary>
    public int Hits { get; private set; }

    /// <summary>
    /// How many passes have been made, not counting ones without any read at all.
    /// </summary>
    public int MeasuredPasses { get; private set; }

    /// <summary>
    /// How many passes were fully served from the recording.
    /// </summary>
    public int FullyCachedPasses { get; private set; }

    /// <summary>
    /// The share of the measured passes that have been fully served from the recording.
    /// </summary>
    public float FullyCachedPassRatio => MeasuredPasses is 0 ? 0 : (float)FullyCachedPasses / MeasuredPasses;

    /// <summary>
    /// How many passes missed first because of this reason.
    /// </summary>
    public int PassesFirstMissedBecause(L1MissReason reason) => passesByFirstMiss[(byte)reason];

    #endregion

    /// <summary>
    /// Ends the current pass, and makes the cache the recording of the next one.
    /// </summary>
    public void PassEnd() {
        if (Arena is null)
            return;

        if (passReads > 0) {
            MeasuredPasses++;
            if (passMisses is 0)
                FullyCachedPasses++;
            else
                passesByFirstMiss[(byte)passFirstMiss]++;
        }

        passReads = 0;
        passMisses = 0;
        passFirstMiss = L1MissReason.None;

        if (invalidated) {
            recordedLength = 0; // nothing to record
        } else {
            recordedLength = Arena.Pos;
            recordedVersion = DataVersion;
        }

        Arena.Pos = 0;
        invalidated = false;
        diverged = false;
    }

    /// <summary>
    /// Increased every time data has been saved.
    /// </summary>
    public int DataVersion { get; private set; }

    /// <summary>
    /// Invalidates the cache, if something has been saved.
    /// </summary>
    public void MarkDataChanged() {
        invalidated = true;
        DataVersion++;
    }

    #region Quering

    public bool TryGetValue<TKey, TValue>(TKey key, out TValue value)
        where TKey : unmanaged
        where TValue : unmanaged {

        value = default;

        if (!TryRead(AsBytes(ref key), out var bytes))
            return false;

        if (bytes.Length != Unsafe.SizeOf<TValue>())
            return false;

        value = MemoryMarshal.Read<TValue>(bytes);
        return true;
    }

    public bool TryGetSpan<TKey>(TKey key, out ReadOnlySpan<byte> value)
        where TKey : unmanaged => TryRead(AsBytes(ref key), out value);

    #endregion

    #region Collecting

    public void Insert<TKey, TValue>(TKey key, TValue value)
        where TKey : unmanaged
        where TValue : unmanaged => Write(AsBytes(ref key), AsBytes(ref value));

    public void InsertSpan<TKey>(TKey key, ReadOnlySpan<byte> value)
        where TKey : unmanaged => Write(AsBytes(ref key), value);

    #endregion

    private bool TryRead(scoped ReadOnlySpan<byte> key, out ReadOnlySpan<byte> value) {
        value = default;
        if (Arena is null)
            return false;

        passReads++;

        if (invalidated || diverged || DataVersion != recordedVersion) {
            Miss(invalidated ? L1MissReason.DataChanged : diverged ? L1MissReason.SequenceChanged : L1MissReason.StaleVersion);
            return false;
        }

        var cursorAtRead = Arena.Pos;
        if (cursorAtRead >= recordedLength) {
            Miss(L1MissReason.NoRecording);
            Diverge(cursorAtRead);
            return false;
        }

        if (Arena.TryReadFromPos(out Slot record)
            && Arena.TryReadFromPos(record.KeyLength, out var recordedKey)
            && key.SequenceEqual(recordedKey)
            && Arena.TryReadFromPos(record.ValueLength, out var recordedValue)
            && Arena.Pos <= recordedLength
        ) {
            value = recordedValue;
            Hits++;
            return true;
        }

        Miss(L1MissReason.SequenceChanged);
        Diverge(cursorAtRead);
        return false;
    }

    private void Miss(L1MissReason reason) {
        if (passMisses is 0)
            passFirstMiss = reason;
        passMisses++;
    }

    private unsafe void Write(scoped ReadOnlySpan<byte> key, scoped ReadOnlySpan<byte> value) {
        if (Arena is null || invalidated)
            return;

        Arena.Allocate(new Slot { KeyLength = key.Length, ValueLength = value.Length });
        Arena.AllocateSlice(key);
        Arena.AllocateSlice(value);
    }

    private void Diverge(int pos) {
        Arena!.Pos = pos;
        diverged = true;
    }

    private static ReadOnlySpan<byte> AsBytes<T>(ref T value)
        where T : unmanaged => MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref value, 1));

}
