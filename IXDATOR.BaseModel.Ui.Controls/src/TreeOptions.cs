using IXDATOR.Data.Model;

namespace IXDATOR.BaseModel.Ui.Controls;

/// <summary>The control data of a tree control, as JSON: the tree definition it shows.</summary>
internal sealed record TreeOptions(ModelItemRef<TreeDefinition> Tree);
