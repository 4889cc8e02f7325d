/*
 * Adds input helpers to AppHarness and drives settings, shortcuts, alerts, the canvas view, search
 * conditions and popups through the screens. The helpers only queue events on the harness's relay
 * and then advance frames, so each step is seen by the running app in order and in separate
 * frames. Every test builds its own harness in a using block, opens a project or workspace, acts
 * only through clicks and keys, and ends by asserting that no errors were recorded.
 */
using System.Numerics;
using IXDATOR.Client.Commands;
using IXDATOR.Client.Diagnostics;
using IXDATOR.Client.Session;
using RalnoNia;
using Xunit;

namespace IXDATOR.Tests;

sealed partial class AppHarness
{
    /// <summary>Scrolls over the canvas's center while <paramref name="modifier"/> is held.</summary>
    public void ScrollOnCanvas(Key modifier, float y)
    {
        // The key goes down and the cursor moves to the canvas center in one frame, before the
        // scroll, so the scroll arrives while the modifier is already held.
        _relay.Enqueue(InputEvent.CreateKeyDown(modifier));
        _relay.Enqueue(InputEvent.CreateSetCursorPosition(new Vector2(640, 400)));
        Frames();
        _relay.Enqueue(InputEvent.CreateMouseScroll(new Vector2(0, y)));
        Frames();
        _relay.Enqueue(InputEvent.CreateKeyUp(modifier));
        // Two frames after key up let the app finish handling the release before the next step.
        Frames(2);
    }

    /// <summary>Drags across the canvas with <paramref name="button"/> while Shift is held.</summary>
    public void ShiftDragOnCanvas(MouseButtons button, Vector2 by)
    {
        _relay.Enqueue(InputEvent.CreateKeyDown(Key.LeftShift));
        _relay.Enqueue(InputEvent.CreateSetCursorPosition(new Vector2(640, 400)));
        Frames();
        _relay.Enqueue(InputEvent.CreateMouseButtonDown(button));
        Frames();
        // The cursor moves in five equal steps with a frame after each, so the drag is seen as
        // motion; with by = (200, 0) the cursor passes 680, 720, 760, 800 and 840 on x.
        for (var i = 1; i <= 5; i++)
        {
            _relay.Enqueue(InputEvent.CreateSetCursorPosition(new Vector2(640, 400) + by * i / 5));
            Frames();
        }
        _relay.Enqueue(InputEvent.CreateMouseButtonUp(button));
        _relay.Enqueue(InputEvent.CreateKeyUp(Key.LeftShift));
        Frames(2);
    }

    public void ScrollToEndAndClick(string text) => ScrollToEndAndClick(Find(text));

    /// <summary>
    /// Scrolls the view holding <paramref name="node"/> (the first of its parents that ends above it) to its end and
    /// clicks the node where the scroll moved it: to the bottom of the view, as far as the view's content reaches past it.
    /// </summary>
    public void ScrollToEndAndClick(UiNode node)
    {
        // First throws if no ancestor ends above the node, so this is only usable for nodes that
        // are clipped by a scroll view.
        var view = node.Ancestors().First(x => x.Rect.Bottom < node.Rect.Bottom);
        _relay.Enqueue(InputEvent.CreateSetCursorPosition(view.Rect.Center));
        _relay.Enqueue(InputEvent.CreateMouseScroll(new Vector2(0, -100)));
        // Sixty frames give the scroll time to settle before the rects are measured.
        Frames(60);
        // The shift is how far the content reaches below the view: content bottom 900 and view
        // bottom 700 give 200, so a node at y 850 is clicked at 650.
        var shift = view.Descendants().Max(x => x.Rect.Bottom) - view.Rect.Bottom;
        var rect = node.Rect;
        rect.Y -= shift;
        Click(rect);
    }

    /// <summary>Opens a panel by its command, through the command palette.</summary>
    public void OpenFromPalette(string command)
    {
        // Ctrl+P opens the palette, the typed text picks the command, and Enter runs it.
        PressHolding(Key.LeftControl, Key.P);
        Type(command);
        Press(Key.Enter);
    }
}

/// <summary>Settings, shortcuts, overlays and the debug canvas, driven through the screens.</summary>
public class SettingsAndOverlayTests
{
    [Fact]
    public void AShortcutRecordedInSettingsIsSavedAndApplied()
    {
        using var app = new AppHarness();
        var state = app.OpenedProject();
        app.OpenFromPalette("Settings");
        app.Click("Shortcuts");
        app.TypeInto("Search actions", "command palette");
        // The list counts as filtered once no "Save" node is found any more.
        app.Until(() => UiQuery.Find(app.Test.Gui, "Save").Count == 0, "the list to filter");

        // Recording Ctrl+O over the palette's Ctrl+P conflicts with Search Objects.
        app.Click("Open command palette");
        // Ctrl+O is already used by Search objects, so the conflict note must appear while
        // recording.
        app.PressHolding(Key.LeftControl, Key.O);
        app.Find("Also Search objects");
        // A new SettingsManager is made on every poll so the stored value is read again each time
        // rather than reused.
        app.Until(() => new SettingsManager(state).Get("Shortcuts")?.Contains("General.OpenCommandPalette") == true, "the setting");
        // Pressing the recorded shortcut must now open the palette, which lists "Close other
        // tabs".
        app.PressHolding(Key.LeftControl, Key.O);
        app.Find("Close other tabs");
        app.Press(Key.Escape);
        app.Until(() => UiQuery.Find(app.Test.Gui, "Close other tabs").Count == 0, "the palette to close");

        // Reset must restore P as the primary key of the palette action.
        app.Click("Reset");
        Assert.Equal(Key.P, state.Shortcuts.Primary(ShortcutActions.OpenCommandPalette).Key);
        app.Click("Open command palette");
        // Backspace while recording clears the binding, which then shows as not assigned.
        app.Press(Key.Backspace);
        app.Find("Not assigned");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void TheSettingsPagesShowTheGeneralOptionsThePluginsAndAbout()
    {
        using var app = new AppHarness();
        app.OpenedProject();
        app.OpenFromPalette("Settings");
        // General: each option's label on one line beside its checkbox.
        foreach (var label in new[] { "Save changes after 2 seconds of inactivity", "Ask before discarding unsaved edits" })
        {
            var text = app.FindExact(label);
            // A height below 20 means one line, and an X past the first sibling's right edge puts
            // the label to the right of the checkbox.
            Assert.True(text.Rect.Height < 20 && text.Rect.X > text.Parent!.Children[0].Rect.Right, label);
        }
        app.Click("Plugins");
        app.Click("About");
        app.Find("IXDATOR pre-alpha");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void NotificationsAndAlertsShowAndClose()
    {
        using var app = new AppHarness();
        app.OpenedProject();
        app.Click("Controls Demo");
        app.ScrollToEndAndClick("Create notification");
        app.Find("Test 1");
        app.ScrollToEndAndClick("Show Alert");
        app.Find("Body text");
        app.Press(Key.Escape);
        app.Until(() => UiQuery.Find(app.Test.Gui, "Body text").Count == 0, "the alert to close on Escape");
        // The panel takes clicks again.
        app.ScrollToEndAndClick("Show simple alert");
        app.Find("important information");
        // Find matches more than the button, so the node whose text is exactly "Ok" is clicked.
        app.Click(UiQuery.Find(app.Test.Gui, "Ok").First(x => x.Text == "Ok").Rect);
        app.Until(() => UiQuery.Find(app.Test.Gui, "important information").Count == 0, "the simple alert to close");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void ZoomPanAndTiltMoveWhereClicksLandUntilTheViewIsReset()
    {
        using var app = new AppHarness();
        app.OpenedProject();
        app.OpenFromPalette("Settings");
        var about = app.Find("About").Rect;
        app.ScrollOnCanvas(Key.LeftShift, 1);
        app.Frames(60);
        // The About rect was measured before the view moved, so after each canvas move a click
        // there must miss and not open the About page.
        app.Click(about);
        Assert.Empty(UiQuery.Find(app.Test.Gui, "IXDATOR pre-alpha"));
        // Ctrl+R resets the view between moves, so each move is checked on its own.
        app.PressHolding(Key.LeftControl, Key.R);
        app.Frames(60);
        app.ShiftDragOnCanvas(MouseButtons.Left, new Vector2(200, 0));
        app.Frames(60);
        app.Click(about);
        Assert.Empty(UiQuery.Find(app.Test.Gui, "IXDATOR pre-alpha"));
        app.PressHolding(Key.LeftControl, Key.R);
        app.Frames(60);
        app.ShiftDragOnCanvas(MouseButtons.Right, new Vector2(0, -200));
        app.Frames(60);
        app.Click(about);
        Assert.Empty(UiQuery.Find(app.Test.Gui, "IXDATOR pre-alpha"));
        app.PressHolding(Key.LeftControl, Key.R);
        app.Frames(60);
        // After the last reset the old rect hits About again.
        app.Click(about);
        app.Find("IXDATOR pre-alpha");

        app.ScrollOnCanvas(Key.LeftControl, 1);
        // A Ctrl scroll of 1 raises the UI scale multiplier to 1.1, checked to three decimals.
        Assert.Equal(1.1f, app.App.UiScaleMultiplier, 3);
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AFieldChosenInTheListPromptBecomesASearchCondition()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        app.SavedFolder("Seeds");
        app.SavedFolder("Tools");
        app.Click(app.FindExact("Search").Rect);
        app.Click("All");
        app.Frames(10);
        app.Click(app.FindExact("Folder").Rect);
        app.Click(app.FindExact(IXDATOR.Ui.Icons.Filter).Rect);
        app.Click("Add condition");
        app.Find("Choose field");
        app.Type("Name");
        app.Press(Key.Enter);
        // The condition's text, beside its match kind.
        app.Click(app.FindExact("Substring").Parent!.Parent!.Parent!.Parent!.Children[1].Rect);
        app.Type("eed");
        // Limiting the lookup to the area under "Search all fields..." picks that Search button
        // and not another one.
        app.Click(app.FindExact("Search", under: "Search all fields...").Rect);
        app.Find("1 result");
        app.FindExact("Seeds", under: "1 result");
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void APanelPopupMovesByItsHeaderAndCloses()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        app.OpenFromPalette("ixdator://table/" + IXDATOR.BaseModel.Entities.Folder.TypId);
        app.Click("Create New");
        var title = app.Find("Create Folder").Rect;
        app.DragTab(title.Center, title.Center + new Vector2(100, 50));
        // LastOrDefault takes the latest "Create Folder" node, and it must sit within 1 px of 100
        // px right of where the title started.
        app.Until(() => UiQuery.Find(app.Test.Gui, "Create Folder").LastOrDefault()?.Rect.X is { } x && Math.Abs(x - title.X - 100) <= 1, "the popup 100 px to the right");
        app.Click("Close");
        // With "As tab" gone, the popup's header is no longer shown.
        Assert.Empty(UiQuery.Find(app.Test.Gui, "As tab"));
        Assert.Equal("", app.Errors.ToString());
    }
}
