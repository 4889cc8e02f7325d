using IXDATOR.Client.Diagnostics;
using System.Numerics;
using System.Text.Json;
using IXDATOR.BaseModel.Values;
using IXDATOR.Client.Session;
using IXDATOR.Client.Ui.Panels.Objects;
using IXDATOR.Data;
using IXDATOR.Data.Model;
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

/// <summary>Object layouts in the panels at the program's window size: what lies below the window, and blocks moved in edit-layout mode.</summary>
public class ObjectLayoutViewTests
{
    [Fact]
    public void ACreateFormTallerThanTheWindowKeepsItsSaveButtonInReachAndSaves()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        var (machine, _) = app.Machine(state);
        app.OpenFromPalette("Create object");
        app.Type("Machine");
        app.Press(Key.Enter);
        app.TypeInto("Label", "Press");
        var save = app.FindExact("Save").Rect;
        Assert.InRange(save.Bottom, 0, 800);
        app.Click(save);
        var label = state.BaseSession.ModelCollection.GetById<EntityDefinition>(machine).GetFieldWithKey("Label").Id;
        app.Until(() => state.BaseSession.EnumerateObjs().Any(x => x.TypId == machine && state.BaseSession.GetStringFldValue(x.ObjId, label) == "Press"), "the saved machine");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ADetailsLastFieldBelowTheWindowIsScrolledToAndEdited()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        var (machineType, partType) = app.Machine(state);
        var s = state.BaseSession;
        var (machine, part) = (s.CreateObj(machineType), s.CreateObj(partType));
        Saver.StartSave(s, state);
        app.SavedFieldEdits(state);
        app.OpenFromPalette("ixdator://obj/" + machine);
        app.Frames(20); // the new tab grows open
        Assert.True(app.FindExact("Main part").Rect.Top > 800);
        state.Notifications.Clear();
        var input = app.ScrollLayoutToEnd("Main part");
        var scrolled = app.FindExact("Main part").Parent!.Children[1].Rect.Y - input.Y;
        // A menu opened in the scrolled layout opens at the pointer: the list of parts' "...".
        var dots = app.FindExact("Parts").Parent!.Children[^1].Rect;
        dots.Y -= scrolled;
        app.Click(dots);
        Assert.InRange(app.Find("New Part...").Rect.Y - dots.Center.Y, 0, 40);
        app.Press(Key.Escape);
        app.Click(input);
        app.Find("Pick Part");
        app.Click("Instance of Part");
        app.SavedFieldEdits(state);
        Assert.Equal(part, s.GetSingleAsoValue(machine, s.ModelCollection.GetById<EntityDefinition>(machineType).GetAllFields().Single(x => x.Name == "Main part").Id));
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void BlocksDraggedOneAfterAnotherInEditLayoutModeLandWhereTheyWereDropped()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        var machine = state.BaseSession.CreateObj(app.Machine(state).Machine);
        app.OpenFromPalette("ixdator://obj/" + machine);
        app.Click("Edit layout");
        // Each labelled block's place: in edit mode its handle row comes first, then its label.
        Dictionary<string, Vector2> Places() => app.FindExact("Count").Parent!.Parent!.Children
            .Where(x => x.Children.Any(c => c.Text is { Length: > 0 })).ToDictionary(x => x.Children.First(c => c.Text is { Length: > 0 }).Text!, x => x.Rect.TopLeft);
        var before = Places();
        // The list of parts takes what its handle row leaves of its block, clear of the main part's block below.
        var parts = app.FindExact("Parts").Parent!.Parent!;
        Assert.InRange(parts.Rect.Bottom, parts.Parent!.Rect.Top, parts.Parent.Rect.Bottom);
        // Count, three rows down onto Maker, which takes the place Count left; then Payload, below Count's new place
        // (which Count's input reaches into), onto Price.
        var swaps = new Dictionary<string, string> { ["Count"] = "Maker", ["Payload"] = "Price" };
        foreach (var (moved, onto) in swaps)
        {
            var handle = app.FindExact(moved).Parent!.Children[0].Children[0].Rect.Center;
            app.DragTab(handle, handle + before[onto] - before[moved]);
            // The drop is taken: the add buttons, shown while no move is planned, are back.
            app.FindExact("Group");
        }
        // Saved, the layout keeps it in a newly opened tab of the object.
        app.Click("Save Layout");
        app.Until(() => !state.ConfigSession.HasChanges(), "the saved layout");
        app.PressHolding(Key.LeftControl, Key.W);
        app.OpenFromPalette("ixdator://obj/" + machine);
        app.Frames(20);
        Assert.Empty(UiQuery.Find(app.Test.Gui, "Save Layout"));
        var after = Places();
        foreach (var (moved, onto) in swaps)
            Assert.Equal((before[onto], before[moved]), (after[moved], after[onto]));
        var others = before.Keys.Except(swaps.Keys).Except(swaps.Values).ToList();
        Assert.Equal(others.Select(x => (x, before[x])), others.Select(x => (x, after[x])));
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AListTallerThanItsGrowingBlockPushesTheBlocksBelowDownAndANotGrowingBlockKeepsItsRows()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        var (machineType, partType) = app.Machine(state);
        var s = state.BaseSession;
        var machine = s.CreateObj(machineType);
        var parts = (ReferenceField)s.ModelCollection.GetById<EntityDefinition>(machineType).GetAllFields().Single(x => x.Name == "Parts");
        for (var i = 0; i < 6; i++) s.LinkAso(machine, parts.Id, s.CreateObj(partType), parts.OtherId);
        Saver.StartSave(s, state);
        app.SavedFieldEdits(state);
        app.OpenFromPalette("ixdator://obj/" + machine);
        app.Frames(20);
        // Six parts make the list taller than its four rows: the main part's block lies below it, within the scrolled rows.
        var grid = app.FindExact("Parts").Parent!.Parent!;
        var main = app.FindExact("Main part").Parent!;
        Assert.True(grid.Rect.Bottom > grid.Rect.Top + 4 * 36 + 3 * 8);
        Assert.InRange(main.Rect.Top, grid.Rect.Bottom, grid.Rect.Bottom + 8);
        Assert.InRange(UiQuery.Find(app.Test.Gui, "Instance of Part").Last().Rect.Bottom, 0, main.Parent!.Rect.Bottom);

        // Not marked Grows, the list's block keeps its rows, and the main part's block its place below them.
        app.Click("Edit layout");
        var input = app.ScrollLayoutToEnd("Main part");
        var grows = app.FindExact("Parts").Parent!.Parent!.Parent!.Children[0].Descendants().First(x => x.Text == "Grows").Parent!.Children[0].Rect;
        grows.Y -= app.FindExact("Main part").Parent!.Children[1].Rect.Y - input.Y;
        app.Click(grows);
        app.Click("Save Layout");
        app.Frames(5);
        grid = app.FindExact("Parts").Parent!.Parent!;
        Assert.Equal(grid.Parent!.Rect.Top + 4 * 36 + 4 * 8, app.FindExact("Main part").Parent!.Rect.Top);
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ACreatePopupsSaveButtonLiesBelowItsLastField()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        var machine = state.BaseSession.CreateObj(app.Machine(state).Machine);
        app.OpenFromPalette("ixdator://obj/" + machine);
        app.Frames(20);
        var input = app.ScrollLayoutToEnd("Main part");
        var dots = app.FindExact("Parts").Parent!.Children[^1].Rect;
        dots.Y -= app.FindExact("Main part").Parent!.Children[1].Rect.Y - input.Y;
        app.Click(dots);
        app.Click("New Part...");
        var save = app.FindExact("Save", under: "Create Part").Parent!.Rect;
        var lastField = UiQuery.Snapshot(app.Test.Gui).Descendants().Last(x => x.Text == "Machine").Parent!.Children[1].Rect;
        Assert.True(lastField.Bottom <= save.Top, lastField + " " + save);
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ACreatePopupTallerThanTheWindowKeepsItsSaveButtonInTheWindow()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        var (machineType, partType) = app.Machine(state);
        var draft = state.ModelDraft;
        draft.RenameReferenceField(draft.CreateReference(draft.Collection.GetById<EntityDefinition>(partType), draft.Collection.GetById<EntityDefinition>(machineType)), true, "Machines");
        draft.Save();
        app.Until(() => !draft.IsDirty && state.BaseSession.ModelCollection.GetById<EntityDefinition>(partType).GetAllFields().Any(x => x.Name == "Machines"), "the model to save");
        var part = state.BaseSession.CreateObj(partType);
        app.OpenFromPalette("ixdator://obj/" + part);
        app.Click(app.FindExact("Machines").Parent!.Children[^1].Rect);
        app.Click("New Machine...");
        Assert.InRange(app.FindExact("Save", under: "Create Machine").Rect.Bottom, 0, 800);
        Assert.Equal("", app.Errors.ToString());
    }
}

partial class AppHarness
{
    /// <summary>
    /// A machine: an entity of twelve fields, a list of parts and a main part, saved to the model. Its Notes are a text
    /// area, so its layout places the main part last, below the list of parts.
    /// </summary>
    public (Guid Machine, Guid Part) Machine(IXDATOR.Client.ClientState state)
    {
        var draft = state.ModelDraft;
        var (machine, part) = (draft.CreateEntity("Machine"), draft.CreateEntity("Part"));
        EntityDefinition Entity(Guid id) => draft.Collection.GetById<EntityDefinition>(id);
        foreach (var (name, type) in new[] { ("Label", "String"), ("Serial", "String"), ("Count", "Integer"), ("Weight", "Decimal"),
            ("Price", "Money"), ("Active", "Boolean"), ("Built", "DateTime"), ("Tags", "Tags"), ("Maker", "String"),
            ("Model", "String"), ("Payload", "Blob"), ("Notes", "String") })
        {
            var field = draft.CreateField(Entity(machine), name, draft.Collection.GetByKey<FieldType>("BaseModel." + type)!);
            if (name == "Notes") draft.SetFieldControl(draft.Collection.GetById<FieldDefinition>(field), draft.Collection.GetByKey<Control>("BaseModel.TextAreaControl")!);
        }
        draft.RenameReferenceField(draft.CreateReference(Entity(machine), Entity(part)), true, "Parts");
        var main = draft.CreateReference(Entity(machine), Entity(part));
        draft.RenameReferenceField(main, true, "Main part");
        draft.SetReferenceType(main, true, RefType.SingleOptional);
        draft.Save();
        Until(() => !draft.IsDirty && state.BaseSession.ModelCollection.TryGetById<EntityDefinition>(machine, out _), "the model to save");
        return (machine, part);
    }

    /// <summary>
    /// Scrolls the object layout holding the field to its end with the wheel, and returns where the field's input
    /// then lies: its layout rect moved up by as much as the layout's rows reach below their view.
    /// </summary>
    public PgRect ScrollLayoutToEnd(string label)
    {
        var block = FindExact(label).Parent!;
        var (rows, view) = (block.Parent!, block.Parent!.Parent!);
        _relay.Enqueue(InputEvent.CreateSetCursorPosition(view.Rect.Center));
        _relay.Enqueue(InputEvent.CreateMouseScroll(new Vector2(0, -100)));
        Frames(60);
        var rect = block.Children[1].Rect;
        rect.Y -= rows.Rect.Bottom - view.Rect.Bottom;
        return rect;
    }
}
