using System.Text.Json;
using IXDATOR.Client.Ui.Panels.Objects;
using IXDATOR.Ui.Host;
using RalnoNia;
using Xunit;

namespace IXDATOR.Tests;

// The object layout grid that edit-layout mode changes: placement, drag plans, resizing, and the stored form.
public class ObjectLayoutTests
{
    private static EditLayout Layout(params (int row, int column, int width)[] blocks)
    {
        var layout = new EditLayout(new LayoutData());
        foreach (var (row, column, width) in blocks)
            layout.Blocks.Add(new LayoutBlock { Id = Guid.NewGuid(), Row = row, Column = column, Width = width, Height = 1 });
        return layout;
    }

    [Fact]
    public void AutoInsert_FillsARowBeforeTheNext()
    {
        var layout = Layout();
        for (var i = 0; i < 3; i++)
            layout.AutoInsert(2, 1, new LayoutControl { FldId = Guid.NewGuid() });
        Assert.Equal([(0, 0), (0, 2), (1, 0)], layout.Blocks.Select(x => (x.Row, x.Column)));
        Assert.Equal(2, layout.RowCount());
    }

    [Fact]
    public void DraggingOntoABlock_MovesItToTheVacatedPlace()
    {
        var layout = Layout((0, 0, 2), (0, 2, 2));
        var (a, b) = (layout.Blocks[0].Id, layout.Blocks[1].Id);
        var plan = layout.Plan(a, 0, 2);
        Assert.NotNull(plan);
        layout.Commit(plan.Value);
        Assert.Equal(2, layout.Blocks.Single(x => x.Id == a).Column);
        Assert.Equal(0, layout.Blocks.Single(x => x.Id == b).Column);
    }

    [Fact]
    public void Resize_StopsAtTheNeighbour()
    {
        var layout = Layout((0, 0, 1), (0, 2, 2));
        Assert.True(layout.Resize(layout.Blocks[0].Id, Edge.Right, 4, 0, out var resized));
        Assert.Equal(2, resized.Width);
    }

    [Fact]
    public void StoredLayout_KeepsPositionsAndRawControlData()
    {
        var layout = Layout((1, 2, 2));
        layout.SetControlData(layout.Blocks[0].Id, """{"tree":"a"}""");
        var json = JsonSerializer.Serialize(layout.ToData(), JsonOptions.Compact);
        var (data, ok) = JsonSerializer2.Deserialize<LayoutData>(json, JsonOptions.Compact);
        Assert.True(ok);
        var block = Assert.Single(data.Blocks);
        Assert.Equal((1, 2, 2), (block.Row, block.Column, block.Width));
        Assert.Equal("""{"tree":"a"}""", block.LayoutControl.ControlData);
    }
}
