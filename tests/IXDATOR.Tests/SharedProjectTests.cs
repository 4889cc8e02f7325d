using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.Values;
using IXDATOR.Client;
using IXDATOR.Client.App;
using IXDATOR.Client.Session;
using IXDATOR.Core.Client;
using IXDATOR.Core.Rpc;
using IXDATOR.Data.Model;
using RalnoNia;
using Xunit;

namespace IXDATOR.Tests;

partial class AppHarness
{
    /// <summary>
    /// Another client of the account "anna" on its new project, as a second program would open it. This one signs in
    /// after it, so its host services are the ones the screens use.
    /// </summary>
    public ClientState OtherClientInProject(string project)
    {
        var login = Task.Run(() => Server.SignUp("anna")).GetAwaiter().GetResult();
        var info = Task.Run(() => Server.CreateProject(login.Token, project)).GetAwaiter().GetResult();
        var other = new ClientApp(new DirectoryClient(Server.Address), new ProjectServer(), _mainThread, _ => { });
        Kept.Add(other);
        Task.Run(() => other.Directory.Login("anna", "anna-pw")).GetAwaiter().GetResult();
        var state = other.OpenProject(info);
        Until(() => state.IsLoaded, "the other client");
        return state;
    }
}

/// <summary>The project server's side of the jobs, through the stand-in: query text, and pushes between open clients.</summary>
public class SharedProjectTests
{
    [Fact]
    public void AQueryTypedInThePaletteRunsOnTheServerAndShowsItsRows()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        var draft = state.ModelDraft;
        var plant = draft.CreateEntity("Plant");
        var label = draft.CreateField(draft.Collection.GetById<EntityDefinition>(plant), "Label", draft.Collection.GetByKey<FieldType>("BaseModel.String")!);
        draft.Save();
        app.Until(() => !draft.IsDirty && state.BaseSession.ModelCollection.TryGetById<EntityDefinition>(plant, out _), "the model to save");
        foreach (var name in new[] { "Basil", "Thyme" })
            state.BaseSession.SetStringFldValue(state.BaseSession.CreateObj(plant), label, name);
        Saver.StartSave(state.BaseSession, state);
        app.SavedFieldEdits(state);

        app.OpenFromPalette("ixdator://table/typ(" + plant + ").Where(x => x.Label == \"Basil\")");
        app.Find("Basil");
        app.Frames(10);
        Assert.Empty(IXDATOR.Client.Diagnostics.UiQuery.Find(app.Test.Gui, "Thyme"));
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AnObjectSavedInOneOpenClientShowsUpInTheOther()
    {
        using var app = new AppHarness();
        var other = app.OtherClientInProject("Garden");
        app.SignIn("anna", "anna-pw");
        app.Until(() => app.App.Directory.Account != null, "the account");
        app.Frames(2);
        app.Click("Garden");
        app.Until(() => app.App.Project?.IsLoaded == true, "the project to load");

        _ = new Folder(app.App.Project!.BaseSession) { Name = "Tools" }; // not saved yet
        var seeds = new Folder(other.BaseSession) { Name = "Seeds" };
        Saver.StartSave(other.BaseSession, other);
        // Pushed before this client asks for it, its own unsaved edit left to be saved.
        app.Until(() => app.App.Project!.BaseSession.TryGetObjFromGuid<Folder>(seeds.ObjId, out _), "the new folder's push");
        Assert.True(app.App.Project!.BaseSession.HasChanges());
        app.OpenFromPalette("ixdator://obj/" + seeds.ObjId);
        app.Find("Seeds");
        seeds.Name = "Seedlings";
        Saver.StartSave(other.BaseSession, other);
        app.Find("Seedlings");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ObjectsBookmarksAndShortcutsSavedByAnotherClientAreFoundAndUsedInANewlyOpenedOne()
    {
        using var app = new AppHarness();
        System.IO.File.Delete("uiState.json"); // no tabs of an earlier start
        var other = app.OtherClientInProject("Garden");
        var folder = new Folder(other.BaseSession) { Name = "Ulysses" };
        var user = IXDATOR.BaseModel.CurrentUser.GetCurrentUser(other.BaseSession);
        _ = new Bookmark(other.BaseSession) { Name = "Voyage", Uri = "ixdator://obj/" + folder.ObjId, User = user };
        _ = new Setting(other.BaseSession) { Key = "Shortcuts", JsonData = "{\"General.CloseActiveTab\":[\"Ctrl+E\"]}", User = user };
        Saver.StartSave(other.BaseSession, other);
        app.Until(() => !other.BaseSession.HasChanges(), "the other client's save");
        app.SignIn("anna", "anna-pw");
        app.Until(() => app.App.Directory.Account != null, "the account");
        app.Frames(2);
        app.Click("Garden");
        app.Until(() => app.App.Project?.IsLoaded == true, "the project to load");

        // The palette's search lists the folder, which this client had not loaded, and opens it.
        app.OpenFromPalette("Search objects");
        app.Type("Uly");
        app.FindExact("Ulysses");
        app.Press(Key.Enter);
        app.Until(() => app.ActiveTitle() == "Ulysses", "the found folder");
        // The shortcut recorded earlier closes the tab; the bookmark carries its name and opens its folder.
        app.PressHolding(Key.LeftControl, Key.E);
        app.Until(() => app.ActiveTitle() != "Ulysses", "the folder's tab to close");
        app.Click(app.FindExact("Voyage").Rect);
        app.Until(() => app.ActiveTitle() == "Ulysses", "the bookmarked folder");
        Assert.Equal("", app.Errors.ToString());
    }
}
