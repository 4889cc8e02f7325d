/*
 * Defines fixed references to the built-in field types, each addressed by a two-part path of the
 * shared base-model key and a type name. It also declares an internal contract that maps a model
 * key and fully qualified name to a runtime Type.
 */
namespace IXDATOR.Data.Model;

using IXDATOR.Data.PluginInterfaces;
using System.Collections.Immutable;
using System.Text.Json;

public static class BuiltInFieldTypeRefs
{
    public const string BaseModelKey = "BaseModel";

    public static readonly ModelItemRef<FieldType>
        String = ModelItemRef<FieldType>.Create([BaseModelKey, "String"]),

        Integer = ModelItemRef<FieldType>.Create([BaseModelKey, "Integer"]),

        Decimal = ModelItemRef<FieldType>.Create([BaseModelKey, "Decimal"]),

        DateTime = ModelItemRef<FieldType>.Create([BaseModelKey, "DateTime"]),

        Boolean = ModelItemRef<FieldType>.Create([BaseModelKey, "Boolean"]),

        Enum = ModelItemRef<FieldType>.Create([BaseModelKey, "Enum"]);
}

internal interface IFieldTypeResolver
{
    Type Resolve(string modelKey, string fullyQualifiedName);

    /// <summary>
    /// The default body returns null, so an implementer only has to supply Resolve.
    /// </summary>
    IFieldType? CreateFieldTypeStandIn(string fullKey, string fullyQualifiedName, string data) => null;
}
