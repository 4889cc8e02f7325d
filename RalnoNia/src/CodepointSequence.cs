/*
 * Holds text as a view of codepoints allocated from a scratch arena. The sequence is built from
 * UTF-16 by merging surrogate pairs into single codepoints. Insert and Delete copy the result into
 * a newly pushed arena array and return it, leaving the source view's elements unchanged. Delete
 * returns this unchanged when nothing is removed, and an empty result comes back as default.
 * ToString turns the codepoints back into UTF-16.
 */
using System.Text;
using RalnoNia.Memory;

namespace RalnoNia;

public struct CodepointSequence {
    public View<Codepoint> Codepoints;

    public CodepointSequence( View<Codepoint> codepoints ) => this.Codepoints = codepoints;

    public static CodepointSequence FromUtf16View( ScratchArena scratch, View<Char> utf16 ) {
        if ( utf16.Count == 0 )
            return default;
        // One slot per UTF-16 unit is an upper bound, because a surrogate pair only ever yields
        // one codepoint.
        var sequence = new CodepointSequence {
            Codepoints = scratch.PushArray<Codepoint>( utf16.Count )
        };
        var index = 0;
        for (var i = 0; i < utf16.Count; i += 1) {
            if ( Codepoint.IsSurrogatePair( utf16, i ) ) {
                sequence.Codepoints[index++] = Codepoint.FromUtf16Pair( utf16[i], utf16[i + 1] );
                // Skips the low surrogate that was just merged; a lone surrogate falls through to
                // the else branch and is stored as its own value.
                i += 1;
            } else {
                sequence.Codepoints[index++] = (Codepoint)utf16[i];
            }
        }
        // Shrinks the view to the codepoints actually written; for example "a" followed by one
        // surrogate pair is 3 chars but 2 codepoints.
        sequence.Codepoints.Count = index;
        return sequence;
    }

    public static CodepointSequence FromUtf16String( ScratchArena scratch, ReadOnlySpan<Char> text ) {
        if ( text.Length == 0 )
            return default;
        var sequence = new CodepointSequence {
            Codepoints = scratch.PushArray<Codepoint>( text.Length )
        };
        var index = 0;
        for (var i = 0; i < text.Length; i += 1) {
            if ( Codepoint.IsSurrogatePair( text, i ) ) {
                sequence.Codepoints[index++] = Codepoint.FromUtf16Pair( text[i], text[i + 1] );
                i += 1;
            } else {
                sequence.Codepoints[index++] = (Codepoint)text[i];
            }
        }
        sequence.Codepoints.Count = index;
        return sequence;
    }

    public long Count => Codepoints.Count;

    /// <summary>
    /// Yields a pointer into the view's storage rather than a copied value.
    /// </summary>
    public unsafe Codepoint* this[long index] => Codepoints.GetPtr( index );

    public CodepointSequence Slice( long start, long length ) =>
        new( Codepoints.Slice( start, length ) );

    public CodepointSequence Insert( ScratchArena scratch, long index, CodepointSequence text ) =>
        Insert( scratch, index, text.Codepoints );

    public CodepointSequence Insert( ScratchArena scratch, long index, View<Codepoint> text ) {
        // Clamping makes a negative index prepend and an index past the end append.
        index = PgMath.Clamp( index, 0, Codepoints.Count );
        var totalCount = Codepoints.Count + text.Count;
        var buffer = scratch.PushArray<Codepoint>( totalCount );
        if ( index > 0 )
            Codepoints.Slice( 0, index ).CopyTo( buffer.Slice( 0, index ) );
        if ( text.Count > 0 )
            text.CopyTo( buffer.Slice( index, text.Count ) );
        if ( index < Codepoints.Count ) {
            // Example: with 5 codepoints, index 2 and 3 inserted, the buffer holds 8; the prefix
            // fills 0..2, the text fills 2..5, and old items 2..5 move to 5..8.
            var restDestination = buffer.Slice( index + text.Count, Codepoints.Count - index );
            Codepoints.Slice( index, Codepoints.Count - index ).CopyTo( restDestination );
        }
        return new CodepointSequence { Codepoints = buffer };
    }

    public CodepointSequence Delete( ScratchArena scratch, long index, long count ) {
        index = PgMath.Clamp( index, 0, Codepoints.Count );
        // The count is limited to what remains after index, so an oversized count deletes through
        // the end.
        count = PgMath.Clamp( count, 0, Codepoints.Count - index );

        if ( count == 0 ) return this;

        var totalCount = Codepoints.Count - count;
        // Deleting everything returns an empty sequence without allocating.
        if ( totalCount == 0 ) return default;
        var buffer = new CodepointSequence { Codepoints = scratch.PushArray<Codepoint>( totalCount ) };

        if ( index > 0 )
            Codepoints.Slice( 0, index ).CopyTo( buffer.Codepoints.Slice( 0, index ) );
        // A tail remains only when index < totalCount. Example: count 6, index 2, deleting 3 gives
        // total 3, and the single item at 5 moves to 2.
        if ( index < totalCount )
            Codepoints.Slice( index + count, Codepoints.Count - ( index + count ) )
                      .CopyTo( buffer.Codepoints.Slice( index, totalCount - index ) );
        return buffer;
    }

    public string ToString() {
        var sb = new StringBuilder();
        foreach ( var codepoint in Codepoints ) {
            // Codepoints from 0x10000 up are written as two surrogate chars and the rest as one
            // char.
            if ( codepoint.IsSurrogatePairNeeded() ) {
                codepoint.GetSurrogatePair( out var high, out var low );
                sb.Append( high );
                sb.Append( low );
            } else {
                sb.Append( (char)codepoint );
            }
        }
        return sb.ToString();
    }
}
