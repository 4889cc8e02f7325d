using IXDATOR.Client.Commands;
using IXDATOR.Client.Diagnostics;
using IXDATOR.Client.Session;
using RalnoNia;
using Xunit;

namespace IXDATOR.Tests;

sealed partial class AppHarness
{
    /// <summary>Holds the modifiers, presses the key, then lets go of them all.</summary>
    public void PressShortcutKeys(params Key[] keys)
    {
        foreach (var key in keys) _relay.Enqueue(InputEvent.CreateKeyDown(key));
        Frames();
        foreach (var key in keys.Reverse()) _relay.Enqueue(InputEvent.CreateKeyUp(key));
        Frames(3);
    }

    /// <summary>Opens a panel by its command, through the command palette.</summary>
    public void OpenFromPalette(string command)
    {
        PressShortcutKeys(Key.LeftControl, Key.P);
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
        app.Until(() => UiQuery.Find(app.Test.Gui, "Save").Count == 0, "the list to filter");

        // Recording Ctrl+O over the palette's Ctrl+P conflicts with Search Objects.
        app.Click("Open command palette");
        app.PressShortcutKeys(Key.LeftControl, Key.O);
        app.Find("Also Search objects");
        app.Until(() => new SettingsManager(state).Get("Shortcuts")?.Contains("General.OpenCommandPalette") == true, "the setting");
        app.PressShortcutKeys(Key.LeftControl, Key.O);
        app.Find("Close other tabs");
        app.Press(Key.Escape);
        app.Until(() => UiQuery.Find(app.Test.Gui, "Close other tabs").Count == 0, "the palette to close");

        app.Click("Reset");
        Assert.Equal(Key.P, state.Shortcuts.Primary(ShortcutActions.OpenCommandPalette).Key);
        app.Click("Open command palette");
        app.Press(Key.Backspace);
        app.Find("Not assigned");
        Assert.Equal("", app.Errors.ToString());
    }
}
