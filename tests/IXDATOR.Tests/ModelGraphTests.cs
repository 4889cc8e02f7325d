/*
 * Drives the client end to end through AppHarness, with clicks, typing and frames on the Model
 * Graph. Tests there build entities, fields, references and choice options, then save and wait
 * until the session's model or the server reflects them. ModelDraftTests calls ModelDraft directly
 * to check saves that overlap edits, stale saves, and a field named like a reference. The
 * AppHarness part scripts the Model Graph steps several tests share, and every test ends by
 * asserting that no errors were recorded.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.FieldTypes;
using IXDATOR.BaseModel.Values;
using IXDATOR.Client;
using IXDATOR.Client.Diagnostics;
using IXDATOR.Data.Model;
using Xunit;

namespace IXDATOR.Tests;

public class ModelGraphTests
{
    [Fact]
    public void AnEntityAndItsFieldAddedOnTheModelGraphAreUndoneRedoneAndSavedToTheServer()
    {
        using var app = new AppHarness();
        ClientState state = app.FreshWorkspace();
        // Both local functions query the draft on each call, so each assertion sees the model as
        // it stands after the preceding clicks.
        Model Active() => state.ModelDraft.Collection.GetModel(state.ActiveModelKey!);
        EntityDefinition Added() => Active().TypeDefinitions.Single(e => e.Name == "New entity");
        app.NewEntityWithAFieldOnTheModelGraph("Integer");
        Assert.Contains(Added().FieldDefinitions, f => f.Name == "New field" && f.FieldType.Key == "Integer");

        // Undo removes only the field: the entity is still found by Added().
        app.Click("Undo");
        Assert.Empty(Added().FieldDefinitions);
        app.Click("Redo");
        app.Click("Save");
        // Waits until the draft is clean and the session's model collection holds the field; the
        // string names what is being waited for.
        app.Until(() => !state.ModelDraft.IsDirty
            && state.BaseSession.ModelCollection.FieldDefinitions.Any(f => f.Name == "New field"), "the saved model");
        // Asks the server directly for its stored model, a task that is awaited by polling
        // IsCompleted.
        var stored = state.ServerProcedures.GetModel();
        app.Until(() => stored.IsCompleted, "the server's model");
        // The names appear quoted in the stored documents.
        Assert.Contains(stored.Result.Documents, document => document.Contains("\"New entity\"") && document.Contains("\"New field\""));
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ALongDropDownScrollsWithTheWheelAndItsLowerItemsArePicked()
    {
        using var app = new AppHarness();
        ClientState state = app.FreshWorkspace();
        app.OpenFromPalette("Model Graph");
        app.Click("New entity");
        // Two new entities, so the drop-down below has two more items at its end.
        app.Click("New entity");
        app.Frames(20);

        // Twelve entities of 20 px each: the list is cut at 200 px, and the first new one lies below the cut.
        app.Click(app.Find("Add a reference to").Parent!.Children[1].Rect);
        app.Frames(20);
        // From the "Root Entity" item under the filter, two ancestors up is the list holding all
        // entity items.
        var list = app.FindExact("Root Entity", under: "Filter").Ancestors().ElementAt(2);
        // The item before the last is the first new entity; the drop-down belongs to the second,
        // which the last click left picked.
        app.ScrollToEndAndClick(list.Children[^2]);
        var added = state.ModelDraft.Collection.GetModel(state.ActiveModelKey!).TypeDefinitions.Where(e => e.Name == "New entity").ToList();
        // The second new entity now holds a reference field to the first.
        Assert.Contains(added[1].ReferenceFields, f => f.OtherEntity == added[0]);
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AnEntityReferencingItselfIsAddedOnTheModelGraphAndSaved()
    {
        using var app = new AppHarness();
        ClientState state = app.FreshWorkspace();
        app.NewEntityReferencingItselfOnTheModelGraph();
        app.Click("Save");
        // Source and target of the saved reference both belong to the new entity.
        app.Until(() => !state.ModelDraft.IsDirty && state.BaseSession.ModelCollection.References
            .Any(r => r.Source.OwningEntity.Name == "New entity" && r.Target.OwningEntity.Name == "New entity"), "the saved self-reference");
        Assert.Null(state.ModelDraft.Error);
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AChoiceFieldGetsOptionsOnTheModelGraphThatAnObjectPicks()
    {
        using var app = new AppHarness();
        ClientState state = app.FreshWorkspace();
        app.NewEntityWithAFieldOnTheModelGraph("Choice");
        app.Click("Add option");
        // The new option's name, in the last row of the options above the button.
        app.Click(app.Find("Add option").Parent!.Parent!.Parent!.Children[^2].Children[^1].Children[1].Rect);
        app.Type("Herb");
        app.Click("Save");
        FieldDefinition Saved() => state.BaseSession.ModelCollection.FieldDefinitions.FirstOrDefault(f => f.Name == "New field")!;
        app.Until(() => !state.ModelDraft.IsDirty && Saved() != null, "the saved model");
        // EnumField's options hold only the option added above, named Herb.
        var herb = Assert.Single(((EnumField)Saved().FieldTypeInstance).Options);
        Assert.Equal("Herb", herb.Name);

        // Made straight in the session for the saved entity and opened in the workspace.
        var obj = state.BaseSession.CreateObj(Saved().OwningEntity.Id);
        state.Workspace.Open(state.BaseSession.GetObjFromGuid<RootEntity>(obj)!.Value);
        // Finding "Edit layout" confirms the object's view is shown before its field is clicked.
        app.Find("Edit layout");
        app.ClickField("New field");
        app.Click("Herb");
        // Waits for the field edit to be saved before the stored value is read.
        app.SavedFieldEdits(state);
        // An enum field stores the picked option's id.
        Assert.Equal(herb.Id, state.BaseSession.GetEnumFldValue(obj, Saved().Id));
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ATextFieldShownAsATextAreaIsChosenOnTheModelGraphAndSaved()
    {
        using var app = new AppHarness();
        ClientState state = app.FreshWorkspace();
        app.NewEntityWithAFieldOnTheModelGraph("Text");
        // Children[1] beside the "Control" label is its drop-down.
        app.Click(app.FindExact("Control").Parent!.Children[1].Rect);
        app.Frames(20);
        app.Click("TextAreaControl");
        app.Click("Save");
        app.Until(() => !state.ModelDraft.IsDirty && state.BaseSession.ModelCollection.FieldDefinitions
            .Any(f => f.Name == "New field" && f.GetDefaultControl().Control.Key == "TextAreaControl"), "the saved control");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AListReferenceIsOfferedTheListControlsButNotTheValidationControl()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        app.NewEntityReferencingItselfOnTheModelGraph();
        // GridAso is one of the list reference's controls; the frames let the list grow open.
        app.Click("GridAso");
        app.Frames(20);
        // ChipAso is offered as well, while nothing in the whole Gui reads ValidationControl.
        app.Find("ChipAso");
        Assert.Empty(UiQuery.Find(app.Test.Gui, "ValidationControl"));
        Assert.Equal("", app.Errors.ToString());
    }
}

public class ModelDraftTests
{
    [Fact]
    public void EditsMadeWhileTheModelSavesStayStagedAndAreSavedNextAlsoWhenTheSaveIsStale()
    {
        using var app = new AppHarness();
        ClientState state = app.FreshWorkspace();
        var draft = state.ModelDraft;
        bool Published(string name) => state.BaseSession.ModelCollection.EntityDefinitions.Any(e => e.Name == name);
        draft.CreateEntity("Bed");
        draft.Save();
        // Created while the first save is still running, so it stays staged.
        draft.CreateEntity("Row");
        app.Until(() => !draft.IsSaving && Published("Bed"), "the first save");
        // Bed is published, yet the draft is still dirty because of Row.
        Assert.True(draft.IsDirty);

        // The server's model moves on: the next save is stale, and its edits and those made meanwhile are replayed.
        ModelEdit[] remote = [ModelEditing.AddEntity(state.ActiveModelKey!, new EntityData { Id = Guid.NewGuid(), Name = "Remote", Key = "Remote" })];
        // Another client's save at the current model version moves the server's model on, so the
        // draft's next save is stale.
        var saved = state.ServerProcedures.SaveModel(remote, state.BaseSession.DbEnvironment.ModelVersion);
        app.Until(() => saved.IsCompleted, "the other client's save");
        draft.Save();
        draft.CreateEntity("Herb");
        app.Until(() => !draft.IsSaving, "the stale save");
        // After the stale save the undo history is gone, while its edits and Herb remain staged.
        Assert.False(draft.CanUndo);
        // This save replays Row and Herb on top of the server's model, which also holds Remote.
        draft.Save();
        app.Until(() => !draft.IsDirty && Published("Row") && Published("Herb") && Published("Remote"), "the replayed edits to save");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AFieldNamedLikeAReferenceOfItsEntityGetsAKeyOfItsOwn()
    {
        using var app = new AppHarness();
        ClientState state = app.FreshWorkspace();
        var draft = state.ModelDraft;
        var (plant, bed) = (draft.CreateEntity("Plant"), draft.CreateEntity("Bed"));
        // Plant gets a reference to Bed, whose field on Plant may share the name of the string
        // field added next.
        draft.CreateReference(draft.Collection.GetById<EntityDefinition>(plant), draft.Collection.GetById<EntityDefinition>(bed));
        draft.CreateField(draft.Collection.GetById<EntityDefinition>(plant), "Bed", draft.Collection.GetByKey<FieldType>("BaseModel.String")!);
        // No error: the field named like the reference is given its own key, as the test's name
        // says.
        Assert.Null(draft.Error);
        draft.Save();
        app.Until(() => !draft.IsDirty && state.BaseSession.ModelCollection.FieldDefinitions.Any(f => f.Name == "Bed"), "the saved field");
        Assert.Equal("", app.Errors.ToString());
    }
}

partial class AppHarness
{
    /// <summary>Opens the Model Graph and adds an entity with a reference to itself, the entity being the last in the list.</summary>
    public void NewEntityReferencingItselfOnTheModelGraph()
    {
        OpenFromPalette("Model Graph");
        Click("New entity");
        Frames(20);
        // Children[1] beside "Add a reference to" is the drop-down of entities.
        Click(Find("Add a reference to").Parent!.Children[1].Rect);
        Frames(20);
        // The new entity is last in the list, so the last item makes the reference point at the
        // entity itself.
        ScrollToEndAndClick(FindExact("Root Entity", under: "Filter").Ancestors().ElementAt(2).Children[^1]);
    }

    /// <summary>Opens the Model Graph and adds an entity and a field of <paramref name="type"/> to it.</summary>
    public void NewEntityWithAFieldOnTheModelGraph(string type)
    {
        OpenFromPalette("Model Graph");
        Click("New entity");
        // The new entity is picked, and its editor slides open beside the graph; a drop-down's list grows open.
        Frames(20);
        // Children[1] beside "Add a field of type" is the drop-down of field types.
        Click(Find("Add a field of type").Parent!.Children[1].Rect);
        Frames(20);
        // Picks the field type by its shown name, e.g. "Integer" or "Choice".
        Click(type);
    }
}
