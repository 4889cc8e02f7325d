/*
 * Workspace behaviour is tested through the running program's screens, with each test building an
 * AppHarness, opening a project, sending clicks and keys, and then checking tab titles, split
 * axes, the focused panel or a restart target. The partial AppHarness below adds the helpers:
 * FreshWorkspace removes the saved layout before opening "Garden", PressHolding and DragTab queue
 * input on _relay and then run frames, and TabTitles reads titles by rebuilding panels from a
 * panel's captured URIs. SplitButton and TopBarButton find buttons by where they sit in a UI
 * snapshot. Most tests end by asserting that app.Errors is empty.
 */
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
        app.FreshWorkspace();
        // The account button is found by its label "AN"; TopBarButton uses the same label to
        // locate the top bar.
        app.Click("AN");
        app.Click("Log out");
        // Waiting until the directory's token is cleared makes the sign-in check run only after
        // the sign-out has taken effect.
        app.Until(() => app.App.Directory.Token == null, "the sign-out");
        app.Find("Sign in");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void OpeningASecondProjectRestartsIntoIt()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        app.Click(app.Find("Garden").Rect);
        app.Click("New Project");
        app.TypeInto("Name", "Orchard");
        app.Click("Next");
        app.Click("Create project");
        app.Click("Orchard");
        // Restarted holds the id the program restarted into; matching it against the project named
        // Orchard shows the restart targets the new project rather than Garden.
        Assert.Equal(app.App.Directory.Projects.Single(x => x.Name == "Orchard").Id, app.Restarted);
    }

    [Fact]
    public void TabsOpenCloseDuplicateAndReopen()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        app.PressHolding(Key.LeftControl, Key.T);
        // Ctrl+T appends "New Tab" after the two tabs a fresh workspace starts with.
        Assert.Equal(["Controls Demo", "Search", "New Tab"], app.TabTitles());
        app.RightClick(app.Find("Search").Rect);
        app.Click("Duplicate tab");
        Assert.Equal(["Controls Demo", "Search", "Search", "New Tab"], app.TabTitles());
        app.RightClick(app.Find("Search").Rect);
        // Find returns the first Search tab, so the duplicate and New Tab to its right are both
        // closed.
        app.Click("Close tabs to the right");
        Assert.Equal(["Controls Demo", "Search"], app.TabTitles());
        app.RightClick(app.Find("Search").Rect);
        app.Click("Close other tabs");
        Assert.Equal(["Search"], app.TabTitles());
        // Closing the only tab leaves the panel with a New Tab rather than empty.
        app.PressHolding(Key.LeftControl, Key.W);
        Assert.Equal(["New Tab"], app.TabTitles());
        // LeftShift is the modifier and LeftControl comes in through the extra keys, so both are
        // held while T is pressed; this reopens the closed Search.
        app.PressHolding(Key.LeftShift, Key.T, Key.LeftControl);
        Assert.Equal(["Search", "New Tab"], app.TabTitles());
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void SplitButtonsMakePanelsAndAltArrowsMoveTheFocus()
    {
        using var app = new AppHarness();
        var workspace = app.FreshWorkspace().Workspace;
        var first = workspace.Focused;
        // Focus moves to the new panel, so right is the panel the side-by-side split created.
        app.Click(app.SplitButton(0));
        var right = workspace.Focused;
        Assert.Equal(Axis.X, workspace.Root.Split!.Axis);
        Assert.NotSame(first, right);
        app.Click(app.SplitButton(1));
        // Splitting right again, stacked, gives its leaf a parent with a Y split, while the root
        // keeps its X split.
        Assert.Equal(Axis.Y, right.Leaf.Parent!.Split!.Axis);
        // Alt+Up moves focus from the panel below back to right.
        app.PressHolding(Key.LeftAlt, Key.ArrowUp);
        Assert.Same(right, workspace.Focused);
        app.PressHolding(Key.LeftAlt, Key.ArrowLeft);
        Assert.Same(first, workspace.Focused);
        app.PressHolding(Key.LeftAlt, Key.ArrowRight);
        Assert.Same(right, workspace.Focused);
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ATabDraggedToAPanelsRightEdgeDocksInANewPanelThere()
    {
        using var app = new AppHarness();
        var workspace = app.FreshWorkspace().Workspace;
        var content = workspace.Focused.Leaf.Rect;
        // The Search tab is dropped 20 pixels inside the right edge of the content area, at its
        // vertical middle, which docks it in a new panel on that side.
        app.DragTab(app.Find("Search").Rect.Center, new Vector2(content.Right - 20, content.Center.Y));
        Assert.Equal(Axis.X, workspace.Root.Split!.Axis);
        Assert.Equal(["Search"], app.TabTitles());
        // FirstTabPanel of the root reaches the left panel, which keeps Controls Demo.
        Assert.Equal(["Controls Demo"], app.TabTitles(Workspace.FirstTabPanel(workspace.Root)));
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void BackAndForwardGoBetweenTheTabsVisited()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        app.PressHolding(Key.LeftControl, Key.T);
        Assert.Equal("New Tab", app.ActiveTitle());
        // Back returns to Controls Demo, the tab that was active before New Tab opened; forward
        // then goes to New Tab again.
        app.Click(app.TopBarButton(0));
        Assert.Equal("Controls Demo", app.ActiveTitle());
        app.Click(app.TopBarButton(1));
        Assert.Equal("New Tab", app.ActiveTitle());
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void TheLayoutIsSavedInUiStateAndRestoredOnTheNextStart()
    {
        using (var app = new AppHarness())
        {
            app.FreshWorkspace();
            app.Click(app.SplitButton(0));
            // The frames let the split layout be saved before the first harness is disposed.
            app.Frames(3);
        }
        using var next = new AppHarness();
        // No FreshWorkspace call here, so uiState.json from the first start is kept and its split
        // comes back, even though a different project is opened.
        var workspace = next.OpenedProject("Orchard").Workspace;
        Assert.Equal(Axis.X, workspace.Root.Split!.Axis);
        Assert.Equal(["Controls Demo", "Search"], next.TabTitles(Workspace.FirstTabPanel(workspace.Root)));
        Assert.Equal(["New Tab"], next.TabTitles(Workspace.FirstTabPanel(workspace.Root.Split.Second)));
        Assert.Equal("", next.Errors.ToString());
    }

    [Fact]
    public void ThePaletteRunsACommandByItsName()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        app.PressHolding(Key.LeftControl, Key.P);
        app.Type("open new tab");
        app.Press(Key.Enter);
        Assert.Equal(["Controls Demo", "Search", "New Tab"], app.TabTitles());
        // The absence of "Search by type" is taken to mean the palette closed after running the
        // command.
        Assert.Empty(UiQuery.Find(app.Test.Gui, "Search by type"));
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AnIxdatorUriTypedInThePaletteOpensItsPanel()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        // The third icon button opens the same palette that Ctrl+P opens.
        app.Click(app.TopBarButton(2));
        app.Type("ixdator://text/Hello%20garden");
        app.Press(Key.Enter);
        Assert.Equal(["Controls Demo", "Search", "Text"], app.TabTitles());
        app.Find("Hello garden");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void SearchByTypeNestsAnObjectSearchThatEscapeLeaves()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        app.PressHolding(Key.LeftControl, Key.P);
        app.Type("search by type");
        app.Press(Key.Enter);
        app.Type("user");
        app.Press(Key.Enter);
        app.Find("anna");
        // Escape leaves the nested object search and returns to the type search, so "Open as
        // Table" is gone; Enter then runs the user search again.
        app.Press(Key.Escape);
        Assert.Empty(UiQuery.Find(app.Test.Gui, "Open as Table"));
        app.Press(Key.Enter);
        app.Find("anna");
        app.Press(Key.Enter);
        Assert.Equal("anna", app.ActiveTitle());
        Assert.Equal("", app.Errors.ToString());
    }
}

partial class AppHarness
{
    /// <summary>Opens a new project with no layout saved by an earlier start.</summary>
    public IXDATOR.Client.ClientState FreshWorkspace()
    {
        // File.Delete raises no error when the file is absent; deleting it stops a layout saved by
        // an earlier test from being restored.
        File.Delete("uiState.json");
        return OpenedProject("Garden");
    }

    /// <summary>Presses a key while holding modifiers.</summary>
    public void PressHolding(Key modifier, Key key, params Key[] more)
    {
        // Modifiers go down before the key and come up after it, in the given order; for example
        // (LeftShift, T, LeftControl) sends Shift down, Ctrl down, T down, T up, Shift up, Ctrl
        // up.
        Key[] held = [modifier, .. more];
        foreach (var m in held) _relay.Enqueue(InputEvent.CreateKeyDown(m));
        _relay.Enqueue(InputEvent.CreateKeyDown(key));
        _relay.Enqueue(InputEvent.CreateKeyUp(key));
        foreach (var m in held) _relay.Enqueue(InputEvent.CreateKeyUp(m));
        // Four frames let the program handle the keys before the caller checks the result.
        Frames(4);
    }

    /// <summary>The titles of a tab panel's tabs (the focused one's by default), in order.</summary>
    public string[] TabTitles(TabPanel? panel = null)
    {
        // Frames run first so the captured tabs include the effects of any input just sent.
        Frames(3);
        panel ??= App.Project!.Workspace.Focused;
        // A panel made from its URI only for its title is disposed (a create form's session is left open otherwise).
        return panel.CaptureState().OpenTabsInOrder.Select(uri =>
        {
            var made = IXDATOR.Client.Ui.Panels.PanelUri.PanelFromUri(uri, App.Project)!;
            // The title is read from a panel rebuilt from its URI, not from the text drawn in the
            // tab bar.
            using (made as IDisposable) return made.GetTitle();
        }).ToArray();
    }

    /// <summary>The focused tab panel's split buttons, at the right end of its tab bar (0: side by side, 1: stacked).</summary>
    public PgRect SplitButton(int index)
    {
        var row = App.Project!.Workspace.Focused.TabBarRowRect;
        // The tab bar row is matched by its rectangle; its last child is taken to hold the split
        // buttons, and index selects among them.
        return UiQuery.Snapshot(Test.Gui).Descendants().First(x => x.Rect == row).Children.Last().Children[index].Rect;
    }

    /// <summary>The top bar's icon buttons: 0 back, 1 forward, 2 the command palette.</summary>
    public PgRect TopBarButton(int index)
    {
        var bar = Find("AN").Parent!.Parent!;
        // Icon buttons are told apart from the bar's other children by their 22-pixel width; the
        // bar is the grandparent of the "AN" node.
        return bar.Children.Where(x => x.Rect.Width == 22).ElementAt(index).Rect;
    }

    public string ActiveTitle()
    {
        var titles = TabTitles();
        // ActiveTab indexes the same captured order that TabTitles returns.
        return titles[App.Project!.Workspace.Focused.CaptureState().ActiveTab];
    }

    /// <summary>Presses the left button at <paramref name="from"/>, moves in steps to <paramref name="to"/> and lets go.</summary>
    public void DragTab(Vector2 from, Vector2 to)
    {
        _relay.Enqueue(InputEvent.CreateSetCursorPosition(from));
        Frames();
        _relay.Enqueue(InputEvent.CreateMouseButtonDown(MouseButtons.Left));
        Frames();
        for (var i = 1; i <= 10; i++)
        {
            // Step i puts the cursor at from + (to − from)·i/10, so step 5 is halfway and step 10
            // lands exactly on to.
            _relay.Enqueue(InputEvent.CreateSetCursorPosition(Vector2.Lerp(from, to, i / 10f)));
            Frames();
        }
        Frames(2); // held still a moment before the release, as a hand does
        _relay.Enqueue(InputEvent.CreateMouseButtonUp(MouseButtons.Left));
        // Frames after the release let the drop be handled before the caller's assertions run.
        Frames(3);
    }
}
