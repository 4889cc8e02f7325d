/*
 * A range of a source text, as the path-layer syntax nodes record where they came from.
 */
namespace IXDATOR.Core.DataSource;

public readonly record struct TextView(string Source, int Start, int Length)
{
    public ReadOnlySpan<char> Span => Source.AsSpan(Start, Length);

    public override string ToString() => Source.Substring(Start, Length);
}
