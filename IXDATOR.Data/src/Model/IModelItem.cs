namespace IXDATOR.Data.Model;

/// <summary>
/// An item of the model, identified by its key.
/// </summary>
public interface IModelItem
{
    string Key { get; }
}

/// <summary>
/// An item identified by an id.
/// </summary>
public interface IHasId
{
    Guid Id { get; }
}
