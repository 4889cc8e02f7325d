/*
 * Holds one whole model as immutable data: its name, key and version, its definitions, custom
 * field types, controls and trees, the keys of the models it imports, and its references.
 */
using System.Collections.Immutable;

namespace IXDATOR.Data.Model;

internal sealed record ModelData
{
    public required string Name
    {
        get;
        init;
    }

    public required string Key
    {
        get;
        init;
    }

    public int Version
    {
        get;
        init;
    }

    /// <summary>
    /// Each default of [] makes the array empty rather than default, so a list left unset can be
    /// enumerated without throwing.
    /// </summary>
    public ImmutableArray<EntityData> TypeDefinitions
    {
        get;
        init;
    } = [];

    public ImmutableArray<FieldData> FieldDefinitions
    {
        get;
        init;
    } = [];

    public ImmutableArray<FieldTypeData> CustomFieldTypes
    {
        get;
        init;
    } = [];

    public ImmutableArray<ControlData> CustomControls
    {
        get;
        init;
    } = [];

    public ImmutableArray<TreeData> Trees
    {
        get;
        init;
    } = [];

    public ImmutableArray<string> ImportedModelKeys
    {
        get;
        init;
    } = [];

    public ImmutableArray<ReferenceData> References
    {
        get;
        init;
    } = [];
}
