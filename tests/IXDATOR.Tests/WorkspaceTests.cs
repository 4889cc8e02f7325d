using System.Numerics;
using IXDATOR.Client.Diagnostics;
using IXDATOR.Client.Ui.Chrome;
using RalnoNia;
using Xunit;

namespace IXDATOR.Tests;

/// <summary>The workspace's jobs (tabs, splits, docking, navigation, the saved layout, the command palette) and leaving a project, through the screens.</summary>
public class WorkspaceTests
{
    [Fact]
    public void LoggingOutOfAProjectShowsTheSignInScreen()
    {
        using var app = new AppHarness();
        app.FreshProject();
        app.Click("AN");
        app.Click("Log out");
        app.Until(() => app.App.Directory.Token == null, "the sign-out");
        app.Find("Sign in");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void OpeningASecondProjectRestartsIntoIt()
    {
        using var app = new AppHarness();
        app.FreshProject();
        app.Click(app.Find("Garden").Rect);
        app.Click("New Project");
        app.TypeInto("Name", "Orchard");
        app.Click("Next");
        app.Click("Create project");
        app.Click("Orchard");
        Assert.Equal(app.App.Directory.Projects.Single(x => x.Name == "Orchard").Id, app.Restarted);
    }

    [Fact]
    public void TabsOpenCloseDuplicateAndReopen()
    {
        using var app = new AppHarness();
        var panel = app.FreshProject().Workspace.Focused;
        app.PressWith(Key.LeftControl, Key.T);
        Assert.Equal(["Controls Demo", "Search", "New Tab"], app.TabTitles());
        app.RightClick(app.Find("Search").Rect);
        app.Click("Duplicate tab");
        Assert.Equal(["Controls Demo", "Search", "Search", "New Tab"], app.TabTitles());
        app.RightClick(app.Find("Search").Rect);
        app.Click("Close tabs to the right");
        Assert.Equal(["Controls Demo", "Search"], app.TabTitles());
        app.RightClick(app.Find("Search").Rect);
        app.Click("Close other tabs");
        Assert.Equal(["Search"], app.TabTitles());
        app.PressWith(Key.LeftControl, Key.W);
        Assert.Equal(["New Tab"], app.TabTitles());
        app.Frames(2);
        app.PressWith(Key.LeftShift, Key.T, Key.LeftControl);
        Assert.Equal(["Search", "New Tab"], app.TabTitles());
        Assert.Equal("", app.Errors.ToString());
    }
}

partial class AppHarness
{
    /// <summary>Opens a new project with no layout saved by an earlier start.</summary>
    public IXDATOR.Client.ClientState FreshProject()
    {
        File.Delete("uiState.json");
        return OpenedProject("Garden");
    }

    /// <summary>Presses a key while holding modifiers.</summary>
    public void PressWith(Key modifier, Key key, params Key[] more)
    {
        Key[] held = [modifier, .. more];
        foreach (var m in held) _relay.Enqueue(InputEvent.CreateKeyDown(m));
        _relay.Enqueue(InputEvent.CreateKeyDown(key));
        _relay.Enqueue(InputEvent.CreateKeyUp(key));
        foreach (var m in held) _relay.Enqueue(InputEvent.CreateKeyUp(m));
        Frames(4);
    }

    /// <summary>The titles of the focused tab panel's tabs, in order.</summary>
    public string[] TabTitles()
    {
        Frames(3);
        var panel = App.Project!.Workspace.Focused;
        return panel.CaptureState().OpenTabsInOrder.Select(uri => IXDATOR.Client.Ui.Panels.PanelUri.PanelFromUri(uri, App.Project)!.GetTitle()).ToArray();
    }
}
