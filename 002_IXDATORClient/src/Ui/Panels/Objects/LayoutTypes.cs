/*
 * Plain layout data with no behavior: LayoutData is the stored form, LayoutPlan a proposed one.
 */
using System.Text.Json.Serialization;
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
