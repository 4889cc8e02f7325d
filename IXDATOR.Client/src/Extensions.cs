using System.Collections;
using System.Runtime.CompilerServices;

namespace IXDATOR.Client;

internal static class Extensions
{
    public static Guid ParseOrDefault(ReadOnlySpan<char> str) =>
        Guid.TryParse(str, out var id) ? id : Guid.Empty;

    public static T? GetOrDefault<T>(this IList<T> collection, int idx)
    {
        if (idx >= 0 && idx < collection.Count)
        {
            return collection[idx];
        }
        return default;
    }

    /// <summary>
    ///  Gets the element at the specified index in the collection, or returns the specified fallback value if the index is outside the bounds of the collection.
    /// </summary>
    /// <param name="collection">The collection of elements.</param>
    /// <param name="idx">The index to retrieve.</param>
    /// <param name="fallback">The fallback value to return if <paramref name="idx" /> is out of bounds.</param>
    /// <typeparam name="T">The type of elements in the collection.</typeparam>
    /// <returns>The element at index <paramref name="idx" />.</returns>
    public static T? GetOr<T>(this IList<T> collection, int idx, T fallback)
        where T : struct
    {
        if (idx >= 0 && idx < collection.Count)
        {
            return collection[idx];
        }
        return fallback;
    }

    public static bool ContainsIndex(this ICollection collection, int index) =>
        index >= 0 && index < collection.Count;

    public static int LastIndex(this ICollection collection) => collection.Count - 1;

    public static int GetNextIndex(this ICollection collection, int idx)
    {
        if (!collection.ContainsIndex(idx))
        {
            throw new Exception("should not happen");
        }
        var newIdx = idx + 1;
        if (!collection.ContainsIndex(newIdx))
        {
            newIdx = 0;
        }
        return newIdx;
    }

    public static int GetPrevIndex(this ICollection collection, int idx)
    {
        if (!collection.ContainsIndex(idx))
        {
            throw new Exception("should not happen");
        }
        var newIdx = idx - 1;
        if (!collection.ContainsIndex(newIdx))
        {
            newIdx = collection.LastIndex();
        }
        return newIdx;
    }
}
