namespace IXDATOR.Data.DatabaseLayer;

internal struct JsonDumpExportOptions
{
    public bool Indented;
    public Guid[] ExcludedFields;
}

internal struct JsonDumpImportOptions
{
    public ExistingObjectBehavior ExistingObjects;
}

internal enum ExistingObjectBehavior
{
    Skip,
    Overwrite,
}

internal enum JsonDumpIssueSeverity
{
    Warning,
    Error
}

/// <summary>
/// A problem found in a dump: the object it was found on, if any, and the property (a field's full key, or an object id).
/// </summary>
internal sealed record JsonDumpIssue(JsonDumpIssueSeverity Severity, Guid ObjId, string? Key, string Message)
{
    public override string ToString() => $"{Severity}: {(ObjId == Guid.Empty ? "" : ObjId + " ")}{(Key is null ? "" : Key + " ")}{Message}";
}
