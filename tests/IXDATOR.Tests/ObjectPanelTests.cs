/*
 * Drives the whole client through a test harness, as a person would: each test opens a fresh
 * workspace, works the panels with palette commands, clicks, typed text and key chords, and then
 * checks what the screen shows or what the sessions hold. Saves and redraws finish over later
 * frames, so checks wait through Until, Find and Frames. Every test ends by asserting that the
 * harness gathered no errors. The AppHarness methods at the end seed saved plants, a bed with a
 * list of plants, and a full text search for these tests.
 */
using System.Numerics;
using IXDATOR.BaseModel.Values;
using IXDATOR.Client.Diagnostics;
using IXDATOR.Client.Session;
using IXDATOR.Data.Model;
using RalnoNia;
using Xunit;
using File = IXDATOR.BaseModel.Entities.File;

namespace IXDATOR.Tests;

/// <summary>Objects through the panels and commands, as a person works with them: create, search, open, edit, the table.</summary>
public class ObjectPanelTests
{
    [Fact]
    public void ACreatedObjectIsSavedFoundBySearchOpenedAndEdited()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        // The palette's Create object asks for a type; typing Folder and pressing Enter picks it.
        app.OpenFromPalette("Create object");
        app.Type("Folder");
        app.Press(Key.Enter);
        app.TypeInto("Name", "Tools");
        app.Click("Save");
        app.Find("Save successful");

        app.SearchObjects("Tools");
        app.Find("1 result");
        var found = app.FindExact("Tools", under: "1 result");
        app.Click(found.Rect);
        app.Click(found.Rect);
        // Only nodes whose text is exactly Tools are counted; more than two of them is taken as
        // the folder's detail being open.
        app.Until(() => UiQuery.Find(app.Test.Gui, "Tools").Count(x => x.Text == "Tools") > 2, "the folder's detail");

        // A search with no match empties the results, which the Ctrl+Enter check below relies on.
        app.SearchObjects("2");
        app.Find("0 results");
        // The selected result went with the results: Ctrl+Enter opens nothing.
        var tabs = app.TabTitles().Length;
        app.PressHolding(Key.LeftControl, Key.Enter);
        // Five frames give the chord time to act before the tab count is compared.
        app.Frames(5);
        Assert.Equal(tabs, app.TabTitles().Length);

        app.Click(app.FindExact("Tools").Rect);
        app.TypeInto("Name", "2");
        app.PressHolding(Key.LeftControl, Key.S);
        // The save is done once the project's base session holds no more changes.
        app.Until(() => !app.App.Project!.BaseSession.HasChanges(), "the edit saved");
        // The empty search is expected to show exactly one result, the edited folder, so the edit
        // made no second object.
        app.SearchObjects("");
        app.Find("1 result");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AFileIsMadeFromTheListOfTheCreateForm()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        app.OpenFromPalette("Create object");
        app.Type("Folder");
        app.Press(Key.Enter);
        app.TypeInto("Name", "Tools");
        // The list's menu in the form's tree: a new File, named in place.
        app.RightClick(app.ChildrenTree().Rect);
        app.Click("New File");
        // The file's name is typed in place and Enter commits it.
        app.Type("report.txt");
        app.Press(Key.Enter);
        // One Save stores both the folder and the file made in its form.
        app.Click("Save");
        app.Find("Save successful");
        // Single fails the test if the save made no File or more than one.
        var file = state.BaseSession.EnumerateObjs().Single(x => x.TypId == File.TypId).ObjId;
        Assert.Equal("report.txt", state.BaseSession.GetObjFromGuid<File>(file)!.Value.Name);
        // The parent's name shows the file was placed under the folder from the same form.
        Assert.Equal("Tools", state.BaseSession.GetObjFromGuid<File>(file)!.Value.Parent?.Name);
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AnEditedObjectShowsWhenItWasCreatedAndUpdatedAndByWhom()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        // SavedFolder returns the new folder's id, which the obj link opens.
        var folder = app.SavedFolder("Seeds");
        app.OpenFromPalette("ixdator://obj/" + folder);
        // Today's UTC date in the format the Created and Modified lines show.
        var today = DateTime.UtcNow.ToString("dd MMM yyyy");
        app.FindExact(today, under: "Created ");
        app.TypeInto("Name", "2");
        app.PressHolding(Key.LeftControl, Key.S);
        // After the save, the Modified line adds the editing user's name after the date.
        app.FindExact(today + " by anna", under: "Modified ");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void APlantMadeInItsDialogFromABedsListTakesTheLabelTypedAsATab()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        // The bed is saved with an empty list; Basil exists but is not in it.
        var (bed, plants) = app.BedWithAListOfPlants(state);
        app.OpenFromPalette("ixdator://obj/" + bed);
        // The last child beside the Plant caption is clicked to reach the New Plant... entry.
        app.Click(app.FindExact("Plant").Parent!.Children[^1].Rect);
        app.Click("New Plant...");
        app.Click("As tab");
        app.TypeInto("Label", "Sage");
        app.Click("Save");
        var s = state.BaseSession;
        // Done when the bed's list holds one plant and nothing is left unsaved, so the read below
        // sees the stored label.
        app.Until(() => s.GetAsoValues(bed, plants.Id, s.Arena).Length == 1 && !s.HasChanges(), "the plant's save");
        var sage = s.GetAsoValues(bed, plants.Id, s.Arena)[0];
        // The Label field is looked up on the reference's other entity, the plant.
        Assert.Equal("Sage", s.GetStringFldValue(sage, plants.OtherEntity.GetFieldWithKey("Label").Id));
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ATableOfAnEntityWithEveryKindOfFieldOpensAndSavesItsEditedCells()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        // The model is changed through the workspace's draft, which takes effect only after Save.
        var draft = state.ModelDraft;
        var note = draft.CreateEntity("Note");
        // Note() reads the entity from the collection on each call instead of holding one instance
        // across the draft's edits.
        EntityDefinition Note() => draft.Collection.GetById<EntityDefinition>(note);
        // One field of each kind, found by its BaseModel key: fields[0] is Title (String) and
        // fields[3] is Count (Integer).
        var fields = new[] { ("Title", "String"), ("Photo", "Image"), ("Payload", "Blob"), ("Count", "Integer") }
            .Select(x => draft.CreateField(Note(), x.Item1, draft.Collection.GetByKey<FieldType>("BaseModel." + x.Item2)!)).ToArray();
        // Title is mandatory, so the seeded object is given First before its save.
        draft.SetFieldMandatory(fields[0], true);
        // A reference to File gives the table a reference column as well.
        draft.CreateReference(Note(), draft.Collection.GetByKey<EntityDefinition>("BaseModel.File")!);
        draft.Save();
        app.Until(() => !draft.IsDirty, "the model to save");
        var s = state.BaseSession;
        var obj = s.CreateObj(note);
        s.SetStringFldValue(obj, fields[0], "First");
        Saver.StartSave(s, state);
        app.SavedFieldEdits(state);

        app.OpenFromPalette("search by type");
        app.Type("Note");
        app.Press(Key.Enter);
        // The type search takes the entity's name; Open as Table then lists its objects in a grid.
        app.Click("Open as Table");
        // The first click picks the cell, the next one edits it; an integer cell takes numbers past 32 bits.
        foreach (var (cell, text) in new[] { ("First", "Second"), ("0", "7"), ("7", "5000000000") })
        {
            // Each cell is found by its current text: Title reads First; Count starts at 0,
            // becomes 7, and that 7 is then replaced by 5000000000.
            var node = app.FindExact(cell, under: "Count");
            app.Click(node.Rect);
            app.Click(node.Rect);
            // Ctrl+A selects the cell's text so the typing replaces it.
            app.PressHolding(Key.LeftControl, Key.A);
            app.Type(text);
        }
        app.PressHolding(Key.LeftControl, Key.S);
        app.SavedFieldEdits(state);
        Assert.Equal("Second", s.GetStringFldValue(obj, fields[0]));
        // 5000000000 is above Int32.MaxValue (2147483647), so a matching long shows the value was
        // not cut to 32 bits.
        Assert.Equal(5000000000L, s.GetIntegerFldValue(obj, fields[3]));
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ATablesHeaderSortsItsGroupedRowsAndItsColumnsAreRemovedAddedAndResized()
    {
        using var app = new AppHarness();
        // Basil and Sage share count 2 and Mint has 1, so the count-2 group comes first, holding
        // two rows to sort.
        var plant = app.SavedPlants(app.FreshWorkspace(), ("Basil", 2), ("Mint", 1), ("Sage", 2));
        // The table link carries a query that groups the plants by Count.
        app.OpenFromPalette("ixdator://table/typ(" + plant + ").GroupBy(x => x.Count)");
        // Sorted by label within the groups of equal count, in the order the groups first come: ascending, then descending.
        foreach (string[] rows in new[] { new[] { "Basil", "Sage", "Mint" }, ["Sage", "Basil", "Mint"] })
        {
            // Each click on the Label header flips the sort: the first gives ascending rows, the
            // second descending.
            app.Click(app.FindExact("Label").Rect);
            // Rows are ordered by their top edge, so the order on screen is checked, not the
            // tree's.
            app.Until(() => UiQuery.Snapshot(app.Test.Gui).Descendants().Where(x => x.Text is "Basil" or "Mint" or "Sage")
                .OrderBy(x => x.Rect.Top).Select(x => x.Text).SequenceEqual(rows), string.Join(", ", rows));
        }

        var count = app.FindExact("Count").Rect;
        // The drag goes from 5 px left of the Count header to 55 px right of its edge, 60 px in
        // all; the header must land 58 to 62 px further right.
        app.DragTab(new Vector2(count.Left - 5, count.Center.Y), new Vector2(count.Left + 55, count.Center.Y));
        Assert.InRange(app.FindExact("Count").Rect.Left - count.Left, 58, 62);

        app.RightClick(app.FindExact("Count").Rect);
        app.Click("Remove column");
        // Nothing reads Count once the column and its header are gone.
        Assert.Empty(UiQuery.Find(app.Test.Gui, "Count"));
        app.RightClick(app.FindExact("Label").Rect);
        app.Click("Add column");
        // Add column offers a field picker; choosing Count brings its header back.
        app.Click(app.FindExact("Count", under: "Choose field").Rect);
        app.FindExact("Count");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AnObjectCreatedFromATableIsSavedAndASelectedRowIsPreviewedBeside()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        // Only Basil is saved, so a Sage row can come only from the create form.
        var plant = app.SavedPlants(state, ("Basil", 2));
        app.OpenFromPalette("ixdator://table/" + plant);
        app.Click("Create New");
        // The second child beside the Label caption in the Create Plant form is used as its input.
        app.Click(app.FindExact("Label", under: "Create Plant").Parent!.Children[1].Rect);
        app.Type("Sage");
        app.Click(app.FindExact("Save", under: "Create Plant").Rect);
        var label = state.BaseSession.ModelCollection.GetById<EntityDefinition>(plant).GetFieldWithKey("Label").Id;
        // The session is polled for a Plant whose Label reads Sage, so the form's save is
        // confirmed in the data, not on screen.
        app.Until(() => state.BaseSession.EnumerateObjs().Any(x => x.TypId == plant && state.BaseSession.GetStringFldValue(x.ObjId, label) == "Sage"), "the saved plant");

        // The rows are the query's: a sort runs it again.
        app.Click(app.FindExact("Label").Rect);
        var row = app.FindExact("Sage").Ancestors().First(x => x.Children.Count == 3); // the row: its handle and two cells
        // The row's first child, its handle, selects the row; Space then previews it.
        app.Click(row.Children[0].Rect);
        app.Press(Key.Space);
        // Two Sage texts: the table's cell and the preview beside it.
        app.Until(() => UiQuery.Find(app.Test.Gui, "Sage").Count(x => x.Text == "Sage") == 2, "the row's object beside the table");
        app.FindExact("Display name");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ASpaceTypedIntoATableCellGoesIntoTheTextAndOpensNoPreview()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        app.OpenFromPalette("ixdator://table/" + app.SavedPlants(state, ("Basil", 2)));
        var cell = app.FindExact("Basil").Rect;
        // The header row's rect is kept to catch a preview that would narrow the table.
        var header = app.FindExact("Count").Parent!.Rect;
        // Two clicks put the cell into editing, as in the table edit test.
        app.Click(cell);
        app.Click(cell);
        // End moves the caret past Basil so the typing is appended.
        app.Press(Key.End);
        app.Press(Key.Space);
        app.Type(" X");
        app.FindExact("Basil X");
        // Five frames give a preview time to open before the header is compared.
        app.Frames(5);
        Assert.Equal(header, app.FindExact("Count").Parent!.Rect); // the table keeps its width: no preview beside it
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AFoldersBreadcrumbOpensItsParent()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        // Hammer is saved under a new Tools folder and opened, so Tools shows as its breadcrumb.
        app.OpenFromPalette("ixdator://obj/" + app.SavedFolder("Hammer", app.SavedFolder("Tools")));
        app.Click(app.FindExact("Tools").Rect);
        Assert.Equal("Tools", app.ActiveTitle());
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ALayoutTabAddedInEditModeWithoutAFieldShowsForEveryObjectOfTheEntity()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        app.OpenFromPalette("ixdator://obj/" + app.SavedFolder("Tools"));
        // Edit layout puts the panel's tabs and fields into editing.
        app.Click("Edit layout");
        var tab = app.FindExact("Default").Parent!;
        app.Click(tab.Parent!.Children[tab.Parent.Children.IndexOf(tab) + 1].Rect); // the tab bar's +
        app.Find("Name the new tab");
        app.Type("Extra");
        app.Press(Key.Enter);
        app.Click(app.FindExact("Created at").Parent!.Children[0].Children[1].Rect); // the field's trash button
        app.Click("Save Layout");
        // A second folder shows the saved layout belongs to the entity, not to the first object.
        app.OpenFromPalette("ixdator://obj/" + app.SavedFolder("Seeds"));
        app.Click(app.FindExact("Extra").Rect);
        // The new tab shows no fields.
        Assert.Empty(UiQuery.Find(app.Test.Gui, "Created at"));
        app.Click(app.FindExact("Default").Rect);
        // Default still shows Created at, so the trash removed it only from the new tab.
        app.FindExact("Created at");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AnObjectsTabMenuCopiesItsIdAndDeletesIt()
    {
        // The clipboard is the window system's, as the program has it.
        RalnoNia.SDL3.SDL3Platform.Options.Flags = RalnoNia.SDL3.Sdl3PlatformFlags.CpuFirstFrames;
        TestPlatform.Video();
        using var app = new AppHarness();
        app.FreshWorkspace();
        var tools = app.SavedFolder("Tools");
        app.OpenFromPalette("ixdator://obj/" + tools);
        app.Frames(20); // the new tab grows open
        // The right-click lands on the tab's title, which reads Tools.
        app.RightClick(app.FindExact("Tools").Rect);
        app.Click("Copy ID");
        // The copied id is pasted where Ctrl+P puts the focus; finding it there proves Copy ID
        // filled the clipboard.
        app.PressHolding(Key.LeftControl, Key.P);
        app.PressHolding(Key.LeftControl, Key.V);
        app.FindExact(tools.ToString());
        app.Press(Key.Escape);
        app.RightClick(app.FindExact("Tools").Rect);
        app.Click("Delete");
        // Before the delete is saved, the open tab already reports the object as gone.
        app.Find("Obj not found");
        // Ctrl+S stores the delete; the search then finds no Tools.
        app.PressHolding(Key.LeftControl, Key.S);
        app.SearchObjects("Tools");
        app.Find("0 results");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ABookmarkSavedWhileADeleteIsUnsavedLeavesTheDeleteToBeSaved()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        app.OpenFromPalette("ixdator://obj/" + app.SavedFolder("Seeds"));
        app.OpenFromPalette("ixdator://obj/" + app.SavedFolder("Tools"));
        app.Frames(20); // the new tab grows open
        app.RightClick(app.FindExact("Tools").Rect);
        app.Click("Delete");
        // The delete of Tools is now unsaved.
        app.Find("Obj not found");
        // The bookmark is saved from the config session; the delete waits in the main session.
        app.RightClick(app.FindExact("Seeds").Rect);
        app.Click(app.FindExact("Bookmark").Rect);
        // Right after the click, the bookmark waits in the config session.
        Assert.True(state.ConfigSession.HasChanges());
        app.Until(() => !state.ConfigSession.HasChanges(), "the bookmark's save");
        // Saving the config session left the base session's delete pending.
        Assert.True(state.BaseSession.HasChanges());
        app.PressHolding(Key.LeftControl, Key.S);
        app.SearchObjects("Tools");
        app.Find("0 results");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ASaveRefusedForAnEmptyMandatoryFieldSaysWhyAtTheField()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        var draft = state.ModelDraft;
        var plant = draft.CreateEntity("Plant");
        // A Plant entity with one string Label, made mandatory below.
        var label = draft.CreateField(draft.Collection.GetById<EntityDefinition>(plant), "Label", draft.Collection.GetByKey<FieldType>("BaseModel.String")!);
        draft.SetFieldMandatory(label, true);
        draft.Save();
        app.Until(() => !draft.IsDirty, "the model to save");
        var obj = state.BaseSession.CreateObj(plant);
        // A valid label first, so the object passes its first save.
        state.BaseSession.SetStringFldValue(obj, label, "Basil");
        Saver.StartSave(state.BaseSession, state);
        app.SavedFieldEdits(state);

        app.OpenFromPalette("ixdator://obj/" + obj);
        // ClickField focuses the Label input; Ctrl+A and Backspace then empty it.
        app.ClickField("Label");
        app.PressHolding(Key.LeftControl, Key.A);
        app.Press(Key.Backspace);
        app.PressHolding(Key.LeftControl, Key.S);
        // In the object's validations and, while the field has the focus, at the field.
        app.Until(() => UiQuery.Find(app.Test.Gui, "Label is mandatory").Count == 2, "the message");
        Assert.Equal("", app.Errors.ToString());
    }
}

partial class AppHarness
{
    /// <summary>Plants, an entity with a text Label and an integer Count (its first object opened in a detail panel), saved with the given values.</summary>
    public Guid SavedPlants(IXDATOR.Client.ClientState state, params (string Label, long Count)[] plants)
    {
        // ObjectWithFields builds the entity with Label and Count and returns one object of it,
        // which takes the first pair's values.
        var first = ObjectWithFields(state, "Plant", ("Label", "BaseModel.String", null, null), ("Count", "BaseModel.Integer", null, null));
        var s = state.BaseSession;
        var plant = s.GetTypId(first);
        var entity = s.ModelCollection.GetById<EntityDefinition>(plant);
        foreach (var (label, count) in plants)
        {
            // The first pair's label reuses that object and other labels get new objects: for
            // Basil, Mint and Sage, Basil fills it and two are created. With no pairs the loop
            // never reads plants[0].
            var obj = label == plants[0].Label ? first : s.CreateObj(plant);
            s.SetStringFldValue(obj, entity.GetFieldWithKey("Label").Id, label);
            s.SetIntegerFldValue(obj, entity.GetFieldWithKey("Count").Id, count);
        }
        // One save covers all the objects set above.
        Saver.StartSave(s, state);
        SavedFieldEdits(state);
        // The entity's id is returned, not an object's.
        return plant;
    }

    /// <summary>A saved bed with a list of plants (and a saved plant Basil): a plant has no primary name, so the list is a grid
    /// and makes a new plant in a form of its own. Returns the bed and its list.</summary>
    public (Guid Bed, ReferenceField Plants) BedWithAListOfPlants(IXDATOR.Client.ClientState state)
    {
        // Basil is saved first so the Plant entity exists to be referenced.
        var plant = SavedPlants(state, ("Basil", 1));
        var draft = state.ModelDraft;
        var bed = draft.CreateEntity("Bed");
        // A reference from Bed to Plant; its id finds the reference again in the session's model.
        var id = draft.CreateReference(draft.Collection.GetById<EntityDefinition>(bed), draft.Collection.GetById<EntityDefinition>(plant));
        draft.Save();
        // A clean draft is not enough: the base session's model must also hold the new reference
        // before a bed is made.
        Until(() => !draft.IsDirty && state.BaseSession.ModelCollection.References.Any(r => r.Data.Id == id), "the model to save");
        var obj = state.BaseSession.CreateObj(bed);
        Saver.StartSave(state.BaseSession, state);
        SavedFieldEdits(state);
        // The reference's Source end is the bed's list field; its OtherEntity is the plant.
        return (obj, state.BaseSession.ModelCollection.References.First(r => r.Data.Id == id).Source);
    }

    /// <summary>In the search tab, focuses the full text search (Ctrl+F), types and searches (Enter).</summary>
    public void SearchObjects(string text)
    {
        // Search is clicked first so Ctrl+F goes to the search tab.
        Click(FindExact("Search").Rect);
        PressHolding(Key.LeftControl, Key.F);
        Type(text);
        Press(Key.Enter);
    }
}
