/*
 * Declares where a style variable's value came from, how an entry is inserted, and Data<T>, an
 * entry header followed by an unmanaged value.
 */
namespace RalnoNia.Internal;

public enum StyleVariableSource : int
{
    /// <summary>
    /// UNINITIALIZED is 0, so a default-initialized field reads as uninitialized.
    /// </summary>
    UNINITIALIZED   = 0,
    VariableMissing = 1,
    Modifier        = 2,
    Style           = 3,
    StyleSheet      = 4,
}

public enum InsertionMode : int
{
    Set     = 0,
    Prepend = 1,
    Append  = 2,
    Before  = 3,
    After   = 4,
}

public struct Data<T> where T : unmanaged
{
    public ValueEntryHeader Header;
    public T                Value;
}

public struct ModifierData<T>
{
    public T Value;
}
