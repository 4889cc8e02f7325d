/*
 * Field type object for a plugin that is absent: it keeps only the key and the type name. Every
 * operation throws the same InvalidOperationException naming both. A model can therefore still
 * mention the field, but any attempt to generate, convert, serialize or compare its values fails.
 */
using IXDATOR.Data;
using IXDATOR.Data.PluginInterfaces;
using System.Text.Json;

namespace IXDATOR.Core.Plugins;

/// <summary>
/// A <see cref="IFieldType"/> whose implementation lives in a plugin this
/// client was not given.
///
/// It only describes the field; every member that would need the real
/// implementation fails loudly.
/// </summary>
public sealed class UnavailableFieldType(string fullKey, string fullyQualifiedName) : IFieldType
{
    /// <summary>The same error in every case - only the triggering call differs.</summary>
    private Exception Missing() => new InvalidOperationException(
        $"Field type '{fullKey}' is implemented by '{fullyQualifiedName}', which belongs to a plugin that " +
        "is not loaded.");

    public void GenerateProperty(SourceBuilder builder, string propertyName, bool readOnly) => throw Missing();

    public string ConvertToString(ReadOnlySpan<byte> value) => throw Missing();

    public void WriteJson(Utf8JsonWriter writer, ReadOnlySpan<byte> value) => throw Missing();

    public byte[] ReadJson(JsonElement value) => throw Missing();

    public int Compare(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) => throw Missing();
}
