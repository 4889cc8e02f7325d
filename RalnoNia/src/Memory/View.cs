namespace RalnoNia.Memory;

/// <summary>
/// The name some files import as an alias beside the generic RalnoNia.View&lt;T&gt;; nothing is read
/// from it.
/// </summary>
public static class View
{
}
