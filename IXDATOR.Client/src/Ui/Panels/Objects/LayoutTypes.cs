/*
 * Plain layout data with no behavior: LayoutData is the stored form, LayoutPlan a proposed one.
 */
using System.Text.Json.Serialization;
using IXDATOR.Data.Information;
using IXDATOR.Data.Model;

namespace IXDATOR.Client.Ui.Panels.Objects;

internal record struct LayoutControl //this struct represents the data behind each control
{
    public Guid FldId;
    public Guid ControlId;

    /// <summary>
    /// RawJsonConverter, not the default string handling, reads and writes this field.
    /// </summary>
    [JsonConverter(typeof(RawJsonConverter))]
    public string ControlData;
}

// A control's place on the layout grid, in cells; a block that can grow takes the height left over.
internal record struct LayoutBlock
{
    public Guid Id;
    public int Row;
    public int Column;
    public int Width;
    public int Height;
    public LayoutControl LayoutControl;
    public bool CanGrow;
}

// A named frame on the grid; the blocks lying wholly inside it are its members.
internal record struct LayoutGroup
{
    public Guid Id;
    public string Name;
    public int Row;
    public int Column;
    public int Width;
    public int Height;
}

internal class LayoutData
{
    public List<LayoutBlock> Blocks = [];
    public List<LayoutGroup> Groups = [];
}

/// <summary>
/// Record equality compares these lists by reference, not by their contents.
/// </summary>
internal readonly record struct LayoutPlan(
    List<LayoutBlock> Blocks,
    List<LayoutGroup> Groups,
    LayoutBlock Dragged);

internal readonly record struct Seam(int Row, int Column, int Width);

internal readonly record struct Gap(int Row, int Column, int Width);
