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
