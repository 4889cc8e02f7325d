using IXDATOR.BaseModel.Entities;
using IXDATOR.Client.Diagnostics;
using IXDATOR.Client.Session;
using RalnoNia;
using RalnoNia.PlatformLayer.Optional;
using Xunit;

namespace IXDATOR.Tests;

/// <summary>The tool panels and the commands that open them, run from the program's start through the screens.</summary>
public class ToolPanelTests
{
    [Fact]
    public void TheHistoryListsTheCommitsAndLoadsOlderOnes()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        for (var i = 0; i < 11; i++) app.SavedFolder("Bed " + i);
        // The last save's commit is pushed to the client first.
        var all = state.ServerProcedures.GetCommits(DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc), 100);
        app.Until(() => all.IsCompleted && state.Commits.Values.Any(c => c.TimestampUtc == all.Result.Max(x => x.TimestampUtc)), "the pushed commits");
        // The client forgets the pushed commits, as one that opened the project after them.
        state.Commits.Clear();
        app.OpenFromPalette("ixdator://history");
        app.Until(() => state.Commits.Count == 10, "the latest ten commits");
        app.Click("Load more");
        app.Until(() => state.Commits.Count == all.Result.Length, "the older commits");
        // The rows lie one below the other, oldest first: the second newest is picked at its own place.
        var rows = state.Commits.Values.Select(x => x.TimestampUtc.ToString("G")).Distinct()
            .SelectMany(x => UiQuery.Find(app.Test.Gui, x)).OrderBy(x => x.Rect.Y).ToList();
        Assert.Equal(state.Commits.Count, rows.Select(x => x.Rect.Y).Distinct().Count());
        app.Click(rows[^2].Rect);
        app.Find("Open Bed 9");
        app.Find("Object created");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ABookmarkedObjectIsListedAndOpensFromTheBookmarks()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        var folder = app.SavedFolder("Seeds");
        app.OpenFromPalette("ixdator://obj/" + folder);
        // The new tab grows open; its title is clicked once it has its width.
        app.Frames(20);
        app.RightClick(app.Find("Seeds").Rect);
        app.Click(app.FindExact("Bookmark").Rect);
        // The bookmarks, the side bar's first panel, list it; clicking it brings the folder back from another tab.
        app.Until(() => app.FindExact("Seeds").Rect.X < 300, "the bookmark");
        app.Click(app.FindExact("Search").Rect);
        app.Until(() => UiQuery.Find(app.Test.Gui, "Display name").Count == 0, "the search tab");
        app.Click(app.FindExact("Seeds").Rect);
        app.Find("Display name");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ExportModelWritesTheChosenModel()
    {
        using var app = new AppHarness();
        app.OpenedProject();
        app.OpenFromPalette("Export model");
        app.Press(Key.Enter);
        app.Find("Model exported");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void GenerateTestDataSaysWhenNoPluginOffersAGenerator()
    {
        using var app = new AppHarness();
        app.OpenedProject();
        app.OpenFromPalette("Generate test data");
        app.Find("No test data generators");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void TheNetworkMessagesListTheRequestsSentWhileOpen()
    {
        using var app = new AppHarness();
        app.OpenedProject();
        app.OpenFromPalette("Network Messages");
        app.Find("0 messages");
        app.SavedFolder("Seeds");
        app.Click(app.FindExact("Save").Rect);
        app.Find("Duration: ");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ATextUriOpensItsTextInATab()
    {
        using var app = new AppHarness();
        app.OpenedProject();
        app.OpenFromPalette("ixdator://text/Sow%20in%20March");
        app.Find("Sow in March");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void TheControlsDemoShowsItsControls()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        app.Click("Controls Demo");
        app.Find("Create notification");
        Assert.Equal("", app.Errors.ToString());
    }
}

partial class AppHarness
{
    /// <summary>A folder (in <paramref name="parent"/> if given) saved through the client's own session, as data for the panels to show.</summary>
    public Guid SavedFolder(string name, Guid? parent = null)
    {
        var state = App.Project!;
        var folder = new Folder(state.BaseSession) { Name = name, Parent = parent is { } id ? state.BaseSession.GetObjFromGuid<Folder>(id) : null };
        var saved = false;
        Saver.StartSave(state.BaseSession, state, ok => saved = ok);
        Until(() => saved, "the save");
        return folder.ObjId;
    }
}
