/*
 * Wraps a Unicode codepoint as an int and converts it to and from UTF-16: values from 0x10000 up
 * are split into or built from a high and low surrogate pair, and lower values map to one char.
 */
namespace RalnoNia;

public struct Codepoint {
    public int Value;

    public Codepoint( int value ) => Value = value;

    public bool IsNewline() => Value == '\n';

    public bool IsSurrogatePairNeeded() => Value >= 0x10000;

    /// <summary>
    /// Only values below 0x10000 are tested, so a codepoint that needs a surrogate pair always
    /// counts as non-whitespace.
    /// </summary>
    public bool IsWhiteSpace() =>
        !IsSurrogatePairNeeded() &&
        char.IsWhiteSpace( (char)Value );

    public override string ToString() =>
        char.ConvertFromUtf32( Value );

    public static Codepoint FromUtf16Pair( char high, char low ) =>
        char.ConvertToUtf32( high, low );

    public void GetSurrogatePair( out char high, out char low ) {
        // Example: 0x1F600 minus 0x10000 is 0xF600, which gives high 0x3D + 0xD800 = 0xD83D and
        // low 0x200 + 0xDC00 = 0xDE00.
        int tmp = Value - 0x10000;
        high = (char)( ( tmp >> 10  ) + 0xD800 );
        low  = (char)( ( tmp & 0x3FF) + 0xDC00 );
    }

    public static implicit operator Codepoint( Int32 value ) => new( value );
    public static implicit operator Int32( Codepoint codepoint ) => codepoint.Value;

    public static implicit operator Codepoint( Char c ) => new( c );
    /// <summary>
    /// The narrowing cast keeps only the low 16 bits, so it suits only values below 0x10000.
    /// </summary>
    public static implicit operator Char( Codepoint codepoint ) => (Char)codepoint.Value;

    public static bool IsHighSurrogate( char c ) => char.IsHighSurrogate( c );
    public static bool IsLowSurrogate( char c ) => char.IsLowSurrogate( c );
    public static bool IsSurrogatePair( char high, char low ) => char.IsSurrogatePair( high, low );

    /// <summary>
    /// Returns false when index is the last position, so the check never reads past the end.
    /// </summary>
    public static bool IsSurrogatePair( View<char> view, int index ) =>
        index + 1 >= view.Count ? false : IsSurrogatePair( view[index], view[index + 1] );

    public static bool IsSurrogatePair( ReadOnlySpan<char> view, int index ) =>
        index + 1 >= view.Length ? false : IsSurrogatePair( view[index], view[index + 1] );
}
