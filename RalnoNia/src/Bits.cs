namespace RalnoNia;

/// <summary>Single-bit masks by bit index.</summary>
public static class Bits
{
    /// <summary>The mask with only bit <paramref name="index"/> set: 0 gives 1, 2 gives 4.</summary>
    public static uint BitAt(int index) => 1u << index;
}
