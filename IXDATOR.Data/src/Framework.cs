/*
 * Shared flags, constants and public enums for the data library: log categories, the identity of a
 * domain object, and options for string matching, range comparison and reference cardinality.
 */
using System.Runtime.CompilerServices;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.PluginInterfaces;

namespace IXDATOR.Data;

[Flags]
internal enum LogFlags
{
    None = 0,
    Info = 1 << 0,
    Performance = 1 << 1,
    Error = 1 << 2,
    Business = 1 << 3,
    Model = 1 << 4,
    Critical = 1 << 5,
    Notification = 1 << 6,
    /// <summary>
    /// All combines every single-bit flag from bit 0 through bit 6, which gives 127.
    /// </summary>
    All = Info | Performance | Error | Business | Model | Critical | Notification,
}

internal static class Metadata
{
    public const string ServiceUser = "ServiceUser";
}

/// <summary>
/// Identity of a domain object.
/// </summary>
public struct Obj
{
    public Guid ObjId;
}

public enum StringMatchType
{
    Substring,
    Exact,
    Prefix,
    Postfix,
    Fuzzy,
}

public enum RangeOperator
{
    Equal,
    Between,
    AtLeast,
    AtMost,
}

public enum RefType
{
    SingleMandatory,
    SingleOptional,
    Multiple,
}
