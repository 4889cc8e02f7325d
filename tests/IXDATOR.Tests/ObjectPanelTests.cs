using IXDATOR.Client.Diagnostics;
using RalnoNia;
using Xunit;

namespace IXDATOR.Tests;

/// <summary>Objects through the panels and commands, as a person works with them: create, search, open, edit, the table.</summary>
public class ObjectPanelTests
{
    // The workspace keeps its tabs in uiState.json in the working folder; each test starts without them.
    public ObjectPanelTests() => File.Delete("uiState.json");

    [Fact]
    public void ACreatedObjectIsSavedFoundBySearchOpenedAndEdited()
    {
        using var app = new AppHarness();
        app.OpenedProject();
        app.RunObjectCommand("Create object");
        app.Type("Folder");
        app.Press(Key.Enter);
        app.TypeIntoField("Name", "Tools");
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
        app.TypeIntoField("Name", "2");
        app.PressWithControl(Key.S);
        app.Until(() => !app.App.Project!.BaseSession.HasChanges(), "the edit saved");
        app.SearchObjects("");
        app.Find("1 result");
        Assert.Equal("", app.Errors.ToString());
    }
}

partial class AppHarness
{
    /// <summary>Runs a command through the palette the top bar's search button opens.</summary>
    public void RunObjectCommand(string command)
    {
        var bar = Find(App.Project!.Project.Name).Parent!;
        Click(bar.Children[^2].Rect);
        Type(command);
        Press(Key.Enter);
    }

    /// <summary>The node whose text is exactly <paramref name="text"/>, after the node with <paramref name="under"/> if given.</summary>
    public UiNode FindExact(string text, string? under = null)
    {
        UiNode? found = null;
        Until(() => (found = UiQuery.Snapshot(Test.Gui).Descendants()
            .SkipWhile(x => under != null && x.Text?.Contains(under) != true)
            .FirstOrDefault(x => x.Text == text)) != null, "\"" + text + "\"");
        return found!;
    }

    /// <summary>Types into the field control under a label.</summary>
    public void TypeIntoField(string label, string text)
    {
        Click(FindExact(label).Parent!.Children[1].Rect);
        Type(text);
    }

    public void PressWithControl(Key key)
    {
        _relay.Enqueue(InputEvent.CreateKeyDown(Key.LeftControl));
        Press(key);
        _relay.Enqueue(InputEvent.CreateKeyUp(Key.LeftControl));
        Frames(2);
    }

    /// <summary>In the search tab, focuses the full text search (Ctrl+F), types and searches (Enter).</summary>
    public void SearchObjects(string text)
    {
        Click(FindExact("Search").Rect);
        PressWithControl(Key.F);
        Type(text);
        Press(Key.Enter);
    }
}
