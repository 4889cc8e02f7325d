/*
 * Collects error messages per thread in a shared list that a scope marks by its current length.
 * EnterErrorScope records how many errors exist, and the scope's CollectErrors later returns only
 * those added after that point. The list is never cleared, so nested scopes overlap: an outer
 * scope also returns every error added inside an inner one.
 */
using System.Linq;

namespace IXDATOR.Data;

/// <summary>
/// Block based easy error capture for blocks of code
/// </summary>
internal class Errors
{
    /// <summary>
    /// ThreadStatic gives each thread its own list, and the list is created lazily with ??= because
    /// a field initializer would run only for the first thread.
    /// </summary>
    [ThreadStatic] public static List<string>? _errors;

    public static void AddError(string error)
    {
        _errors ??= [];
        _errors.Add(error);
    }

    public static ErrorScope EnterErrorScope()
    {
        _errors ??= [];
        // Example: with 2 errors already recorded the scope starts at 2, and if one more is then
        // added CollectErrors returns just that one.
        var i = _errors.Count;
        return new ErrorScope(){
            StartCount = i,
        };
    }
}

/// <summary>
/// A scope for error collection
/// </summary>
internal struct ErrorScope
{
    /// <summary>
    /// The starting number of errors that we are collecting past.
    /// </summary>
    public int StartCount;

    /// <summary>
    /// Collects all errors from the previous count to the current end count
    /// </summary>
    /// <returns>string[]</returns>
    public string[] CollectErrors()
    {
        var errors = Errors._errors;
        if (errors is not null)
            return errors.Skip(StartCount).ToArray();
        return Array.Empty<string>();
    }
}
