using System.Text.Json;

namespace IXDATOR.Ui.Host;

/// <summary>
/// The one set of serializer options for settings JSON, shared by every
/// consumer so a saved value reads back the same way everywhere.
/// </summary>
internal static class JsonOptions
{
    /// <summary>
    /// Unindented output; public fields are included.
    /// </summary>
    internal static readonly JsonSerializerOptions Compact =
        new() { WriteIndented = false, IncludeFields = true };
}
