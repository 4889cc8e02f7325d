using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;

namespace IXDATOR.Data.Model;

/// <summary>
/// A field of an entity definition.
/// </summary>
public interface IField : IModelItem, IHasId
{
    /// <summary>
    /// The name of the field
    /// </summary>
    string Name { get; }

    /// <summary>
    /// The Entity Type the field is part of
    /// </summary>
    public EntityDefinition OwningEntity { get; }

    /// <summary>
    /// The model this field is part of
    /// </summary>
    public Model Model { get; }

    /// <summary>
    /// The name of the Icon file the respective editor should show for this type of field  
    /// </summary>
    public string TypeIconName { get; }

    /// <summary>
    /// The default control choice for this field
    /// </summary>
    public ControlChoice GetDefaultControl();
}
