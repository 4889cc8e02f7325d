/*
 * A MemoryPack-serializable text filter that tests a string by substring, exact, prefix, postfix
 * or trigram-based fuzzy matching, always ignoring case with ordinal comparison.
 */
using MemoryPack;

namespace IXDATOR.Data;
/// <summary>
/// A defined search filter that can be used in the Search Index method, beneficial for inline searching, type safety, etc
/// </summary>
[MemoryPackable]
public sealed partial class StringSearchFilter
{
    /// <summary>
    /// The string that will be checked for a match
    /// </summary>
    public string Value = "";
    
    /// <summary>
    /// The type of matching that will be performed
    /// </summary>
    public StringMatchType Type;

    /// <summary>
    /// The minimum share of the value's three-character pieces that must be found in the text for a fuzzy match
    /// </summary>
    public float FuzzyCutoff = 0.5f;

    /// <summary>
    /// With an empty Value, Substring, Prefix and Postfix match any text while Exact matches only
    /// empty text.
    /// </summary>
    public bool Matches(ReadOnlySpan<char> text)
    {
        return Type switch
        {
            StringMatchType.Substring => text.Contains(Value.AsSpan(), StringComparison.OrdinalIgnoreCase),
            StringMatchType.Exact => text.Equals(Value.AsSpan(), StringComparison.OrdinalIgnoreCase),
            StringMatchType.Prefix => text.StartsWith(Value.AsSpan(), StringComparison.OrdinalIgnoreCase),
            StringMatchType.Postfix => text.EndsWith(Value.AsSpan(), StringComparison.OrdinalIgnoreCase),
            StringMatchType.Fuzzy => FuzzyMatches(text),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    private bool FuzzyMatches(ReadOnlySpan<char> text)
    {
        // Values shorter than three characters have no three-character pieces, so they fall back
        // to a substring test.
        if (Value.Length < 3)
            return text.Contains(Value.AsSpan(), StringComparison.OrdinalIgnoreCase);

        var requirement = 0;
        for (var i = 0; i + 3 <= Value.Length; i++)
        {
            if (text.Contains(Value.AsSpan(i, 3), StringComparison.OrdinalIgnoreCase))
                requirement++;
        }

        // A value of length n has n - 2 pieces; for "hello", the pieces are hel, ell and llo, and
        // text "help" contains only hel, giving 1/3, below the default 0.5, so no match.
        return ((float)requirement / (Value.Length - 2)) >= FuzzyCutoff;
    }
}
