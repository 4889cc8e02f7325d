using IXDATOR.Client.Diagnostics;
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
        app.Until(() => UiQuery.Find(app.Test.Gui, "Tools").Count(x => x.Text == "Tools") > 2, "the folder's detail");

        app.SearchObjects("2");
        app.Find("0 results");

        app.Click(app.FindExact("Tools").Rect);
        app.TypeInto("Name", "2");
        app.PressHolding(Key.LeftControl, Key.S);
        app.Until(() => !app.App.Project!.BaseSession.HasChanges(), "the edit saved");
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
        // The list's "…" menu: a new File in a form of its own, saved from a tab.
        app.Click(app.FindExact("Children").Parent!.Children[^1].Rect);
        app.Click("New File");
        app.Click("As tab");
        app.Click("Save");
        app.Find("Save successful");
        app.Click("Create Folder");
        app.Click("Save");
        app.Until(() => UiQuery.Find(app.Test.Gui, "Save successful").Count == 2, "the folder's save");
        var file = state.BaseSession.EnumerateObjs().Single(x => x.TypId == File.TypId).ObjId;
        Assert.Equal("Tools", state.BaseSession.GetObjFromGuid<File>(file)!.Value.Parent?.Name);
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AnEditedObjectShowsWhenItWasCreatedAndUpdatedAndByWhom()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        var folder = app.SavedFolder("Seeds");
        app.OpenFromPalette("ixdator://obj/" + folder);
        var today = DateTime.UtcNow.ToString("dd MMM yyyy");
        app.FindExact(today, under: "Created ");
        app.TypeInto("Name", "2");
        app.PressHolding(Key.LeftControl, Key.S);
        app.FindExact(today + " by anna", under: "Modified ");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AFileMadeInItsDialogFromAFoldersChildrenTakesTheNameTyped()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        app.OpenFromPalette("ixdator://obj/" + app.SavedFolder("Tools"));
        app.Click(app.FindExact("Children").Parent!.Children[^1].Rect);
        app.Click("New File...");
        app.Click(app.FindExact("Name", under: "Create File").Parent!.Children[1].Rect);
        app.Type("report.txt");
        app.Click(app.FindExact("Save", under: "Create File").Rect);
        app.Until(() => UiQuery.Find(app.Test.Gui, "Create File").Count == 0, "the dialog to close");
        app.FindExact("report.txt", under: "Children");
        Assert.Equal("", app.Errors.ToString());
    }
}

partial class AppHarness
{
    /// <summary>In the search tab, focuses the full text search (Ctrl+F), types and searches (Enter).</summary>
    public void SearchObjects(string text)
    {
        Click(FindExact("Search").Rect);
        PressHolding(Key.LeftControl, Key.F);
        Type(text);
        Press(Key.Enter);
    }
}
