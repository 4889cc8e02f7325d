/*
 * Small array, list and sequence helpers, plus guard and lookup extensions that throw on false,
 * missing or unset values. The sequence helpers enumerate their source lazily or stop at the first
 * hit, so callers can pass unbounded or costly sequences. GetArray hands out the List's own
 * backing array through an UnsafeAccessor instead of copying it, which makes it cheap but ties the
 * caller to that list's current storage.
 */
using System.Runtime.CompilerServices;

namespace IXDATOR.Data;
/// <summary>
/// These are extensions with wide ranging purposes that may one day be moved elsewhere
/// </summary>
internal static class CollectionExtensions
{
#region Array Helpers
    /// <summary>
    /// Gets a new array with a user-defined value added, this is not immutable
    /// </summary>
    /// <param name="array"></param>
    /// <param name="item"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static T[] Add<T>(this T[] array, T item)
    {
        // Allocates one extra slot and copies every element on each call, so adding three items to
        // [1, 2] one at a time builds three new arrays; the source array is left as it was.
        var newArray = new T[array.Length + 1];
        array.AsSpan().CopyTo(newArray.AsSpan());
        newArray[^1] = item;
        return newArray;
    }

    /// <summary>
    /// Returns the value at index or a default fallback, no error checking to make sure T isn't a string
    /// </summary>
    /// <param name="arr"></param>
    /// <param name="index"></param>
    /// <param name="default"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static T GetOrDefault<T>(this T[] arr, int index, T @default = default!)
    {
        // Both bounds are checked, so on a three-element array both index -1 and index 3 return
        // the fallback.
        return arr.Length > index && index >= 0 ? arr[index] : @default;
    } 
    
    /// <summary>
    /// Returns the value at index or null, no error checking to make sure T isn't a string
    /// </summary>
    /// <param name="arr"></param>
    /// <param name="index"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static T? GetOrNull<T>(this T[] arr, int index) where T : struct
    {
        // Both bounds are checked: index -1 or index 3 on a three-element array gives null.
        return arr.Length > index && index >= 0 ? arr[index] : null;
    }

    /// <summary>
    /// Gets the internal array of a given list without allocations
    /// </summary>
    /// <param name="list"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static T[] GetArray<T>(this List<T> list) => ListAccessor<T>.GetItems(list);

    
    #endregion
/// <summary>
/// Quick way to check if a value is there and act on it
/// </summary>
    /// <param name="enumerable"></param>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public static bool TryGetFirst<T>(this IEnumerable<T> enumerable, Func<T, bool> predicate, out T value)
    {
        // Stops at the first element the predicate accepts, so later elements are never enumerated
        // or tested.
        foreach (var item in enumerable)
        {
            if (predicate(item))
            {
                value = item;
                return true;
            }
        }

        // When nothing matches, value holds default(T) and should only be read after a true
        // result.
        value = default!;
        return false;
    }
/// <summary>
/// Yields the first N number of values of a sequence, this works like LINQs Take.
/// </summary>
/// <param name="enumerable"></param>
/// <param name="count">Amount to take</param>
/// <typeparam name="T"></typeparam>
/// <returns></returns>
    public static IEnumerable<T> TakeMax<T>(this IEnumerable<T> enumerable, int count)
    {
        // The count check runs after the next item has been fetched, so for count 2 over five
        // items two are yielded and the third is pulled from the source before stopping; a count
        // of zero or less yields nothing.
        var current = 0;
        foreach (var item in enumerable)
        {
            if (current >= count)
                yield break;
            yield return item;
            current++;
        }
    }
    /// <summary>
    /// This is a more direct way to find the first index with a predicate, this walks the sequence once and returns -1 if nothing matches
    /// </summary>
    /// <param name="enumerable"></param>
    /// <param name="predicate"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static int FindIndex<T>(this IEnumerable<T> enumerable, Func<T, bool> predicate)
    {
        // The result is the zero-based position in enumeration order, for example 2 when the third
        // element is the first to match.
        var index = 0;
        foreach (var item in enumerable)
        {
            if (predicate(item))
                return index;
            index++;
        }
        return -1;
    }
/// <summary>
/// Performs a secondary order by with a custom comparer, if the comparer is not given then it becomes a secondary order by with no sorting
/// </summary>
/// <param name="source"></param>
/// <param name="comparer"></param>
/// <typeparam name="T"></typeparam>
/// <returns></returns>
    public static IOrderedEnumerable<T> Then<T>(this IOrderedEnumerable<T> source, IComparer<T>? comparer = null)
    {
        // Uses each element itself as the secondary key, ascending, so it only reorders elements
        // that tie on the earlier keys; with a null comparer CreateOrderedEnumerable falls back to
        // the default comparer for T.
        return source.CreateOrderedEnumerable(x => x, comparer, false);
    }

    /// <summary>
    /// Throws an exception if value is false
    /// </summary>
    /// <param name="b"></param>
    /// <exception cref="Exception"></exception>
    public static void AssertTrue(this bool b)
    {
        // Throws a plain Exception, not a specific type, so callers can only catch it as
        // Exception.
        if (!b)
            throw new Exception("should be true!!!");
    }

    /// <summary>
    /// Extension on nullable value types to either retrieve the value or throw an exception
    /// </summary>
    /// <param name="s"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public static T OrThrow<T>(this T? s) where T : struct
    {

        // An unset nullable throws; otherwise the wrapped value is returned.
        if (!s.HasValue)
            throw new Exception("womp :(");
        return s.Value;
    }

    /// <summary>
    /// Retrieves a required instance from the service provider, naming the missing type in the exception message.
    /// </summary>
    /// <param name="serviceProvider"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public static T GetRequiredService<T>(this IServiceProvider serviceProvider) 
    {
        // GetService returns null for an unregistered type, which becomes an exception naming T;
        // the cast that follows throws if the registered instance is not a T.
        var service = serviceProvider.GetService(typeof(T)) ;
        if (service is null)
            throw new Exception($"Missing service {typeof(T)}");
        return (T)service;
    }
    
    /// <summary>
    /// Accessor to allow us to use a reference directly on generic and non generic lists
    /// </summary>
    /// <typeparam name="T"></typeparam>
    private static class ListAccessor<T>
    {
        /// <summary>
        /// Binds to the List's private _items field; that array's length is the list's capacity, so
        /// slots past Count are not list items, and once the list grows it switches to a new array
        /// that an earlier reference does not see.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "_items")]
        public static extern ref T[] GetItems(List<T> list);  
    }
}
