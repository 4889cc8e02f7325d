/*
 * AppHarness helpers build entities, fields, references and a tree model through the project's
 * model draft, wait for saves, and drive the detail panel's inputs, the palette and the folder
 * tree. The tests then edit, link, rename, remove and drag objects through the BaseModel field,
 * reference and list controls, and read the saved values back from the base session. Most steps
 * wait with Until for the draft or session to settle, and each test ends by asserting that the
 * harness recorded no errors.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.FieldTypes;
using IXDATOR.BaseModel.Values;
using IXDATOR.Client;
using IXDATOR.Client.Diagnostics;
using IXDATOR.Client.Session;
using IXDATOR.Data.Model;
using RalnoNia;
using RalnoNia.PlatformLayer.Optional;
using Xunit;

namespace IXDATOR.Tests;

partial class AppHarness
{
    /// <summary>
    /// Adds an entity with the given fields (name, field type key, control key or null) to the project's
    /// model through its draft, saves it, and opens a new object of it in a detail panel.
    /// </summary>
    public Guid ObjectWithFields(ClientState state, string entity, params (string Name, string Type, string? Control, string? Data)[] fields)
    {
        var draft = state.ModelDraft;
        var entityId = draft.CreateEntity(entity);
        foreach (var (name, type, control, data) in fields)
        {
            // The entity is fetched again by id from the draft's collection for each field rather
            // than kept across CreateField calls.
            var owner = draft.Collection.GetById<EntityDefinition>(entityId);
            var fieldId = draft.CreateField(owner, name, draft.Collection.GetByKey<FieldType>(type)!);
            // Field type data, such as an enum's serialized options, is set before the control.
            if (data != null) draft.SetFieldTypeData(fieldId, data);
            if (control != null) draft.SetFieldControl(draft.Collection.GetById<FieldDefinition>(fieldId), draft.Collection.GetByKey<Control>(control)!);
        }
        draft.Save();
        // The session's model must hold the entity before CreateObj can make an object of it, so
        // this waits both for the draft's save and for the entity to reach the base session.
        Until(() => !draft.IsDirty && state.BaseSession.ModelCollection.TryGetById<EntityDefinition>(entityId, out _), "the model to save");
        var objId = state.BaseSession.CreateObj(entityId);
        state.Workspace.Open(state.BaseSession.GetObjFromGuid<RootEntity>(objId)!.Value);
        // Finding the panel's "Edit layout" text confirms that the detail panel is drawn before
        // the id is returned.
        Find("Edit layout");
        return objId;
    }

    /// <summary>The input under a field's label, clicked with the save notices dismissed, as they may cover it.</summary>
    public void ClickField(string label, int child = 1)
    {
        // Clearing the notices and running a frame takes them off the screen before the click.
        App.Project!.Notifications.Clear();
        Frames();
        // The label's parent holds the label and its input; child 1, the default, is the node
        // right after the label.
        Click(FindExact(label).Parent!.Children[child].Rect);
    }

    /// <summary>Types into a field's input in place of its text (Ctrl+A first).</summary>
    public void EditField(string label, string text)
    {
        ClickField(label);
        // Ctrl+A selects the input's whole text, so the typed text replaces it.
        PressHolding(Key.LeftControl, Key.A);
        Type(text);
    }

    /// <summary>Picks the object of the entity in the palette the control opened (the object's tab may show its name too).</summary>
    public void PickInPalette(string entity)
    {
        Find("Pick " + entity);
        // More than one match is needed: one "Instance of" text may be the opened object's tab, so
        // the click goes to the last match, a palette row.
        Until(() => UiQuery.Find(Test.Gui, "Instance of " + entity).Count > 1, "the objects to pick from");
        Click(UiQuery.Find(Test.Gui, "Instance of " + entity).Last().Rect);
    }

    /// <summary>Moves the pointer over <paramref name="at"/>, as a person hovers there.</summary>
    public void MoveTo(System.Numerics.Vector2 at)
    {
        // The relay takes the cursor move as an input event, and two frames let the hover take
        // effect.
        _relay.Enqueue(InputEvent.CreateSetCursorPosition(at));
        Frames(2);
    }

    /// <summary>
    /// A bed with two rows, the first of them holding a herb, saved: the bed's list of rows is drawn by the tree
    /// control over a tree of rows and their plants. The model has no screen to make trees: a model of its own holds it.
    /// </summary>
    public Guid BedWithATreeOfRows(ClientState state)
    {
        var draft = state.ModelDraft;
        // Three entities: a bed, its rows, and the herbs planted in a row.
        var (bed, row, herb) = (draft.CreateEntity("Bed"), draft.CreateEntity("Row"), draft.CreateEntity("Herb"));
        // rowsId links bed to row and plantsId links row to herb; the rows reference's source side
        // is given the tree control.
        var rowsId = draft.CreateReference(draft.Collection.GetById<EntityDefinition>(bed), draft.Collection.GetById<EntityDefinition>(row));
        var plantsId = draft.CreateReference(draft.Collection.GetById<EntityDefinition>(row), draft.Collection.GetById<EntityDefinition>(herb));
        draft.SetReferenceControl(draft.Collection.References.First(r => r.Data.Id == rowsId).Source, draft.Collection.GetByKey<Control>("BaseModel.TreeControl")!);
        draft.Save();
        // Waits for the plants reference too, because the tree below follows it.
        Until(() => !draft.IsDirty && state.BaseSession.ModelCollection.References.Any(r => r.Data.Id == plantsId), "the model to save");
        var s = state.BaseSession;
        var plants = s.ModelCollection.References.First(r => r.Data.Id == plantsId).Source;
        // A second model, "Trees", imports the active model and holds one tree rooted at the row
        // entity, which follows the plants reference down to herbs.
        ModelEdit[] edits = [new ModelEdit { ModelKey = "Trees", Kind = ModelEditKind.AddModel, Payload = ModelJson.Serialize(new ModelData
        {
            Name = "Trees", Key = "Trees", ImportedModelKeys = [state.ActiveModelKey!],
            Trees = [new TreeData { Id = Guid.NewGuid(), Key = "Rows", Name = "Rows", RootEntityRef = new(s.ModelCollection.GetById<EntityDefinition>(row).FullKey), References = [new(plants.FullKey)] }],
        }) }];
        // Saved on the server against the environment's current model version, then applied
        // locally with the version the server returns.
        var saved = state.ServerProcedures.SaveModel(edits, s.DbEnvironment.ModelVersion);
        Until(() => saved.IsCompleted, "the tree's model to save");
        state.ModelApplier.ApplyEdits(edits, saved.Result.ModelVersion);
        // The tree is looked up by its full key, the model's key and then the tree's, and written
        // into the rows reference's control data.
        draft.SetReferenceControlData(draft.Collection.References.First(r => r.Data.Id == rowsId).Source,
            IXDATOR.BaseModel.Ui.Controls.TreeView.WriteTree(s.ModelCollection.GetByKey<TreeDefinition>("Trees.Rows")!));
        draft.Save();
        Until(() => !draft.IsDirty, "the tree control's data to save");
        var rows = s.ModelCollection.References.First(r => r.Data.Id == rowsId).Source;
        var (bedObj, north, south, basil) = (s.CreateObj(bed), s.CreateObj(row), s.CreateObj(row), s.CreateObj(herb));
        // LinkAso takes the reference's Id on the source object's side and its OtherId on the
        // target's. Both rows go on the bed, and basil on the north row.
        s.LinkAso(bedObj, rows.Id, north, rows.OtherId);
        s.LinkAso(bedObj, rows.Id, south, rows.OtherId);
        s.LinkAso(north, plants.Id, basil, plants.OtherId);
        Saver.StartSave(s, state);
        SavedFieldEdits(state);
        return bedObj;
    }

    /// <summary>The body of a folder's Children tree, below its title bar, where a right click opens the list's menu (the save
    /// notices dismissed, as they may cover it).</summary>
    public UiNode ChildrenTree()
    {
        App.Project!.Notifications.Clear();
        Frames();
        // The "Children" title's grandparent holds the title bar first and the tree's body second.
        return FindExact("Children").Parent!.Parent!.Children[1];
    }

    /// <summary>Waits until the base session's edits were saved by the server.</summary>
    public void SavedFieldEdits(ClientState state) =>
        Until(() => !state.BaseSession.HasChanges() && !state.Notifications.Any(n => n.Title.Contains("rror")), "the edits to save");
}

/// <summary>The field controls of IXDATOR.BaseModel.Ui.Controls in an object's detail panel: each edit reaches the saved value.</summary>
public class FieldControlTests
{
    /// <summary>
    /// A fixed option id, so the saved enum value can be compared with it.
    /// </summary>
    static readonly Guid Herb = Guid.NewGuid();

    [Fact]
    public void ScalarFieldsEditedInTheDetailPanelAreSaved()
    {
        using var app = new AppHarness();
        var state = app.OpenedProject();
        // Two enum options, the second being Herb, serialized as the Kind field's type data.
        var kinds = EnumField.SerializeOptions([new() { Id = Guid.NewGuid(), Name = "Tree" }, new() { Id = Herb, Name = "Herb" }]);
        var obj = app.ObjectWithFields(state, "Plant",
            ("Label", "BaseModel.String", null, null), ("Notes", "BaseModel.String", "BaseModel.TextAreaControl", null),
            ("Count", "BaseModel.Integer", null, null), ("Height", "BaseModel.Decimal", null, null),
            ("Price", "BaseModel.Money", null, null), ("Potted", "BaseModel.Boolean", null, null),
            ("Planted", "BaseModel.DateTime", null, null), ("Kind", "BaseModel.Enum", null, kinds),
            ("Tags", "BaseModel.Tags", null, null));
        // Field ids by name, read from the saved entity definition, for the session reads below.
        var fields = state.BaseSession.GetObjFromGuid<RootEntity>(obj)!.Value.GetEntityDefinition().GetAllFields().ToDictionary(f => f.Name, f => f.Id);

        app.EditField("Label", "Basil");
        app.EditField("Notes", "Water daily");
        app.EditField("Count", "12");
        app.EditField("Height", "1.5");
        app.EditField("Price", "9.5");
        // The second child inside the Price input opens its currency list, from which CHF is
        // picked.
        app.Click(app.Find("Price").Parent!.Children[1].Children[1].Rect);
        app.Click("CHF");
        app.EditField("Planted", "2024-05-01");
        app.ClickField("Kind");
        app.Click("Herb");
        // The Tags input's last child is clicked, then the tag is typed and Enter pressed.
        app.Click(app.Find("Tags").Parent!.Children[1].Children[^1].Rect);
        app.Type("fragrant");
        app.Press(Key.Enter);
        app.SavedFieldEdits(state);
        // Potted is clicked only after the other edits are saved, and its own save is then waited
        // for.
        app.ClickField("Potted");
        app.SavedFieldEdits(state);

        var s = state.BaseSession;
        Assert.Equal("Basil", s.GetStringFldValue(obj, fields["Label"]));
        Assert.Equal("Water daily", s.GetStringFldValue(obj, fields["Notes"]));
        Assert.Equal(12, s.GetIntegerFldValue(obj, fields["Count"]));
        Assert.Equal(1.5m, s.GetDecimalFldValue(obj, fields["Height"]));
        // CurrencyCode is built from its three letters.
        Assert.Equal(new Money { Amount = 9.5m, Currency = new CurrencyCode('C', 'H', 'F') }, s.GetMoneyFldValue(obj, fields["Price"]));
        Assert.True(s.GetBooleanFldValue(obj, fields["Potted"]));
        Assert.Equal(new DateTime(2024, 5, 1), s.GetDateTimeFldValue(obj, fields["Planted"]));
        Assert.Equal(Herb, s.GetEnumFldValue(obj, fields["Kind"]));
        Assert.Equal(["fragrant"], s.GetTagsFldValue(obj, fields["Tags"]));
        // An empty Errors text means the harness recorded no error during the test.
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ReferencesLinkedThroughTheChipAndPickerControlsAreSaved()
    {
        using var app = new AppHarness();
        var state = app.OpenedProject();
        var draft = state.ModelDraft;
        var bedType = draft.CreateEntity("Bed");
        var plantType = draft.CreateEntity("Herb");
        var reference = draft.CreateReference(draft.Collection.GetById<EntityDefinition>(bedType), draft.Collection.GetById<EntityDefinition>(plantType));
        // The reference's source side is drawn by the chip control.
        draft.SetReferenceControl(draft.Collection.References.First(r => r.Data.Id == reference).Source, draft.Collection.GetByKey<Control>("BaseModel.ChipAso")!);
        draft.Save();
        app.Until(() => !draft.IsDirty && state.BaseSession.ModelCollection.References.Any(r => r.Data.Id == reference), "the model to save");
        var s = state.BaseSession;
        var (bed, basil, thyme) = (s.CreateObj(bedType), s.CreateObj(plantType), s.CreateObj(plantType));
        // The three objects are saved before any panel shows them.
        Saver.StartSave(s, state);
        app.SavedFieldEdits(state);
        var plants = s.ModelCollection.References.First(r => r.Data.Id == reference);

        state.Workspace.Open(s.GetObjFromGuid<RootEntity>(bed)!.Value);
        // Under the Herb label, the last child of its input is the chips' add button.
        app.Click(app.FindExact("Herb").Parent!.Children[1].Children[^1].Rect);
        app.PickInPalette("Herb");
        app.SavedFieldEdits(state);
        // The palette lists both herbs and which one gets picked is not fixed, so other is
        // whichever herb was not linked.
        var other = Assert.Single(s.GetAsoValues(bed, plants.Source.Id, s.Arena).ToArray()) == basil ? thyme : basil;

        state.Workspace.Open(s.GetObjFromGuid<RootEntity>(other)!.Value);
        // On the herb's side, the reference shows under the label Bed.
        app.ClickField("Bed");
        app.PickInPalette("Bed");
        app.SavedFieldEdits(state);
        // The link made from the herb reads back from the target side and shows on the bed as a
        // second value.
        Assert.Equal(bed, s.GetSingleAsoValue(other, plants.Target.Id));
        Assert.Equal(2, s.GetAsoValues(bed, plants.Source.Id, s.Arena).Length);
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AnObjectMadeWhileASaveIsInFlightStaysUnsavedAndIsSavedNext()
    {
        using var app = new AppHarness();
        var state = app.OpenedProject();
        var draft = state.ModelDraft;
        var herbType = draft.CreateEntity("Herb");
        draft.Save();
        app.Until(() => !draft.IsDirty && state.BaseSession.ModelCollection.TryGetById<EntityDefinition>(herbType, out _), "the model to save");
        var s = state.BaseSession;
        s.CreateObj(herbType);
        bool? saved = null;
        // The callback reports the first save's outcome; the second herb is made after that save
        // has started.
        Saver.StartSave(s, state, success => saved = success);
        s.CreateObj(herbType);
        app.Until(() => saved != null, "the first save");
        // The second herb was not part of the first save, so the session still has changes.
        Assert.True(s.HasChanges());
        Saver.StartSave(s, state);
        app.SavedFieldEdits(state);
        // The server's own list of herbs counts both.
        var stored = state.ServerProcedures.SearchType(herbType);
        app.Until(() => stored.IsCompleted, "the server's herbs");
        Assert.Equal(2, stored.Result.Length);
        Assert.Equal("", app.Errors.ToString());
    }
}

/// <summary>Edit-layout mode: a block's control.</summary>
public class LayoutControlTests
{
    [Fact]
    public void AListReferenceShownByTheChipIsChosenInEditLayoutModeAndLinksAnObject()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        var draft = state.ModelDraft;
        var (bedType, herbType) = (draft.CreateEntity("Bed"), draft.CreateEntity("Herb"));
        var reference = draft.CreateReference(draft.Collection.GetById<EntityDefinition>(bedType), draft.Collection.GetById<EntityDefinition>(herbType));
        draft.Save();
        app.Until(() => !draft.IsDirty && state.BaseSession.ModelCollection.References.Any(r => r.Data.Id == reference), "the model to save");
        var s = state.BaseSession;
        var (bed, basil, thyme) = (s.CreateObj(bedType), s.CreateObj(herbType), s.CreateObj(herbType));
        Saver.StartSave(s, state);
        app.SavedFieldEdits(state);

        state.Workspace.Open(s.GetObjFromGuid<RootEntity>(bed)!.Value);
        app.Click("Edit layout");
        // The block currently shows GridAso; clicking it lists the other controls, which get 20
        // frames to appear.
        app.Click(app.FindExact("GridAso").Rect);
        app.Frames(20);
        app.Click("ChipAso");
        app.Click("Save Layout");
        app.Click(app.FindExact("Herb").Parent!.Children[1].Children[^1].Rect); // the chips' add button
        app.PickInPalette("Herb");
        app.SavedFieldEdits(state);
        // The palette's order is not fixed, so either herb may be the one linked.
        Assert.Contains(Assert.Single(s.GetAsoValues(bed, s.ModelCollection.References.First(r => r.Data.Id == reference).Source.Id, s.Arena).ToArray()), new[] { basil, thyme });
        Assert.Equal("", app.Errors.ToString());
    }
}

/// <summary>The widget and the reference editors of IXDATOR.BaseModel.Ui.Controls that draw lists: history, grid and tree (with its pinned commands, and
/// a folder's children: named in place when new, renamed, removed from the list, dragged into another folder).</summary>
public class ListControlTests
{
    [Fact]
    public void TheHistoryWidgetAddedToALayoutShowsTheObjectsChanges()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        var folder = app.SavedFolder("Seeds");
        app.OpenFromPalette("ixdator://obj/" + folder);
        // The typed text changes the folder's name, and Ctrl+S saves it before the layout changes.
        app.TypeInto("Name", "2");
        app.PressHolding(Key.LeftControl, Key.S);
        app.Until(() => !app.App.Project!.BaseSession.HasChanges(), "the edit saved");
        app.Click("Edit layout");
        app.Click("HistoryWidget");
        app.Click("Save Layout");
        // The rename's old name shows only there.
        app.FindExact("Seeds");
        app.FindExact("ObjCreated");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void TheGridListsALinkedObjectThatADoubleClickOpens()
    {
        using var app = new AppHarness();
        OpenedBedListingAPlant(app);
        // Looked up under the bed's panel, so the grid's row is found rather than another text
        // with the same words.
        var basil = app.FindExact("Instance of Plant", under: "Instance of Bed").Rect;
        // Two clicks on the same row make the double click.
        app.Click(basil);
        app.Click(basil);
        Assert.Equal("Instance of Plant", app.ActiveTitle());
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ARightClickOnARowOfTheGridOpensTheListsMenuWhoseNewPlantIsLinked()
    {
        using var app = new AppHarness();
        var (s, bed, plants) = OpenedBedListingAPlant(app);
        app.RightClick(app.FindExact("Instance of Plant", under: "Instance of Bed").Rect);
        app.Click("New Plant...");
        app.TypeInto("Label", "Sage");
        app.Click(app.FindExact("Save", under: "Create Plant").Rect);
        // Waits until the bed lists two plants, the linked one and Sage, and the session has
        // saved.
        app.Until(() => s.GetAsoValues(bed, plants.Id, s.Arena).Length == 2 && !s.HasChanges(), "the plant's save");
        Assert.Equal("", app.Errors.ToString());
    }

    // A bed whose list of plants (drawn by the grid) holds the one plant, opened in a tab.
    static (IXDATOR.Data.DatabaseLayer.DbSession Session, Guid Bed, ReferenceField Plants) OpenedBedListingAPlant(AppHarness app)
    {
        var state = app.FreshWorkspace();
        var (bed, plants) = app.BedWithAListOfPlants(state);
        var s = state.BaseSession;
        // The one object of the plants reference's other entity is linked to the bed; Single fails
        // the test unless there is exactly one.
        s.LinkAso(bed, plants.Id, s.EnumerateObjs().Single(x => x.TypId == plants.OtherEntity.Id).ObjId, plants.OtherId);
        Saver.StartSave(s, state);
        app.SavedFieldEdits(state);
        // Opened through the palette by the bed's id.
        app.OpenFromPalette("ixdator://obj/" + bed);
        return (s, bed, plants);
    }

    [Fact]
    public void TheTreeOpensARowAndACommandPinnedInItsMenuShowsOnTheRow()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        state.Workspace.Open(state.BaseSession.GetObjFromGuid<RootEntity>(app.BedWithATreeOfRows(state))!.Value);
        // The tree shows both of the bed's rows before anything is clicked.
        app.Until(() => UiQuery.Find(app.Test.Gui, "Instance of Row").Count == 2, "the bed's rows");
        // A row's chevron expands it, so its herb shows.
        app.Click(app.FindExact(IXDATOR.Ui.Icons.ChevronRight, under: "Row").Rect);
        // The herb's menu: hovering its Bookmark entry shows the pin, which pins the command in the tree.
        app.RightClick(app.Find("Instance of Herb").Rect);
        app.MoveTo(app.FindExact("Bookmark").Rect.Center);
        app.Click(app.FindExact(IXDATOR.Ui.Icons.Pin).Rect);
        app.Press(Key.Escape);
        app.Click(app.Find("Instance of Herb").Rect);
        app.Click(app.FindExact(IXDATOR.Ui.Icons.Bookmark, under: "Instance of Herb").Rect);
        // The bookmark shows the herb once more, at an X below 300.
        app.Until(() => UiQuery.Find(app.Test.Gui, "Instance of Herb").Any(x => x.Rect.X < 300), "the bookmark");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AHerbRemovedFromAnOpenedRowOfTheTreeLeavesTheRow()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        state.Workspace.Open(state.BaseSession.GetObjFromGuid<RootEntity>(app.BedWithATreeOfRows(state))!.Value);
        app.Until(() => UiQuery.Find(app.Test.Gui, "Instance of Row").Count == 2, "the bed's rows");
        app.Click(app.FindExact(IXDATOR.Ui.Icons.ChevronRight, under: "Row").Rect);
        app.RightClick(app.Find("Instance of Herb").Rect);
        app.Click("Remove");
        app.PressHolding(Key.LeftControl, Key.S);
        app.SavedFieldEdits(state);
        // After the save the herb is gone from the tree, while both rows stay.
        app.Until(() => UiQuery.Find(app.Test.Gui, "Instance of Herb").Count == 0, "the herb to leave its row");
        Assert.Equal(2, UiQuery.Find(app.Test.Gui, "Instance of Row").Count);
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ANewFolderInAFoldersTreeIsNamedInPlaceAndSaved()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        var tools = app.SavedFolder("Tools");
        app.OpenFromPalette("ixdator://obj/" + tools);
        // The right click lands on the tree's body rather than a row, so the folder's own menu
        // opens.
        app.RightClick(app.ChildrenTree().Rect);
        app.Click("New Folder");
        app.Type("Seeds");
        app.Press(Key.Enter);
        app.SavedFieldEdits(state);
        var s = state.BaseSession;
        // The folder's only child is the new folder, named Seeds.
        Assert.Equal("Seeds", s.GetObjFromGuid<Folder>(Assert.Single(s.GetAsoValues(tools, Folder.Fields.Children, s.Arena).ToArray()))!.Value.Name);
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AFileRenamedInAFoldersTreeIsSaved()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        var s = state.BaseSession;
        // Made straight in the session, the file with tools as its Parent, and saved before the
        // folder is opened.
        var tools = new Folder(s) { Name = "Tools" };
        var file = new IXDATOR.BaseModel.Entities.File(s) { Name = "notes.txt", Parent = tools };
        Saver.StartSave(s, state);
        app.SavedFieldEdits(state);
        app.OpenFromPalette("ixdator://obj/" + tools.ObjId);
        app.RightClick(app.FindExact("notes.txt", under: "Children").Rect);
        app.Click("Rename");
        app.PressHolding(Key.LeftControl, Key.A);
        app.Type("todo.txt");
        app.Press(Key.Enter);
        app.SavedFieldEdits(state);
        // The same File object reads back the new name.
        Assert.Equal("todo.txt", file.Name);
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void EachFileNamedInPlaceInAFoldersTreeOpensItsOwnMenuOnARightClick()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        var tools = app.SavedFolder("Tools");
        app.OpenFromPalette("ixdator://obj/" + tools);
        string[] names = ["a.txt", "b.txt", "c.txt", "d.txt"];
        foreach (var name in names)
        {
            // The tree's body rect is cut to 4 pixels high from its top edge.
            app.RightClick(app.ChildrenTree().Rect with { Height = 4 });
            app.Click("New File");
            app.Type(name);
            app.Press(Key.Enter);
        }
        app.SavedFieldEdits(state);
        // Each row's menu, not the listed folder's: a text editor's slot once let the clicks through to the tree's body.
        foreach (var name in names)
        {
            app.RightClick(app.FindExact(name, under: "Children").Rect);
            // New Folder belongs to the folder's menu, so its absence shows that the row's own
            // menu opened.
            Assert.Empty(UiQuery.Find(app.Test.Gui, "New Folder"));
            app.Click("Rename");
            app.PressHolding(Key.LeftControl, Key.A);
            app.Type("x" + name);
            app.Press(Key.Enter);
            // Each renamed row is found under Children before the next file is renamed.
            app.FindExact("x" + name, under: "Children");
        }
        app.SavedFieldEdits(state);
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AFolderRemovedFromItsParentsTreeStaysAnObjectOfItsOwn()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        var tools = app.SavedFolder("Tools");
        var seeds = app.SavedFolder("Seeds", tools);
        app.OpenFromPalette("ixdator://obj/" + tools);
        app.RightClick(app.FindExact("Seeds", under: "Children").Rect);
        app.Click("Remove");
        app.PressHolding(Key.LeftControl, Key.S);
        app.SavedFieldEdits(state);
        var s = state.BaseSession;
        // tools lists no children, yet Seeds still exists with its name.
        Assert.Empty(s.GetAsoValues(tools, Folder.Fields.Children, s.Arena).ToArray());
        Assert.Equal("Seeds", s.GetObjFromGuid<Folder>(seeds)!.Value.Name);
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ARowDraggedOntoAnotherFolderInTheTreeMovesThere()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        var tools = app.SavedFolder("Tools");
        var (seeds, herbs) = (app.SavedFolder("Seeds", tools), app.SavedFolder("Herbs", tools));
        app.OpenFromPalette("ixdator://obj/" + tools);
        // Drags from the Herbs row's center onto the Seeds row's center.
        app.DragTab(app.FindExact("Herbs", under: "Children").Rect.Center, app.FindExact("Seeds", under: "Children").Rect.Center);
        app.PressHolding(Key.LeftControl, Key.S);
        app.SavedFieldEdits(state);
        var s = state.BaseSession;
        // Herbs has left tools' children and now has Seeds as its parent.
        Assert.Equal([seeds], s.GetAsoValues(tools, Folder.Fields.Children, s.Arena).ToArray());
        Assert.Equal(seeds, s.GetSingleAsoValue(herbs, Folder.Fields.Parent));
        Assert.Equal("", app.Errors.ToString());
    }
}
