/*
 * Shows the settings panel as a fixed-width sidebar of page titles beside a content area that
 * draws whichever page is selected. Selection lives in _settingPageKind: a sidebar click sets it,
 * and the content switch reads it later in the same frame. Each page also has its own URI. GetUri
 * and ConstructFromUri map between a page and its URI, so a panel can be reopened on the same
 * page. The Shortcuts page is a separate object that keeps its own state across frames.
 */
using IXDATOR.Client.Ui.Panels.Settings;
using IXDATOR.Data;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;

namespace IXDATOR.Client.Ui.Panels.Settings;

internal class SettingsPanel : IPanel
{
    public static string Uri = "ixdator://settings";

    private static readonly string[] PageUris = Enum.GetValues<SettingPageKind>()
        .Select(x => $"{Uri}/{x.ToString().ToLowerInvariant()}")
        .ToArray();

    private ClientState _clientState;

    private SettingPageKind _settingPageKind;
    
    private readonly ShortcutsPage _shortcutsPage;

    public SettingsPanel(ClientState clientState, SettingPageKind page = SettingPageKind.General)
    {
        _clientState = clientState;
        _settingPageKind = page;
        // Created once and kept, so whatever the shortcuts page holds survives across frames and
        // page switches.
        _shortcutsPage = new ShortcutsPage(_clientState);
    }

    public void DrawGui(Gui gui, bool focused)
    {
        using (gui.Node().FlowX().Width(Size.Expand()).Height(Size.Expand()).Enter())
        {
            // Sidebar column, 200 wide and full height.
            using (gui.Node().Height(Size.Expand()).Gap(2).Padding(10).Width(200).Enter())
            {
                gui.DrawBackgroundRect(ref Colors.Gray14);
                gui.SetTextColor(ref Colors.Gray2);

                DrawPageTitle(gui, "General", SettingPageKind.General);
                DrawPageTitle(gui, "Appearance", SettingPageKind.Appearance);
                DrawPageTitle(gui, "Plugins", SettingPageKind.Plugins);
                DrawPageTitle(gui, "Shortcuts", SettingPageKind.Shortcuts);
                DrawPageTitle(gui, "About", SettingPageKind.About);
                // Draws a one-pixel vertical separator along the sidebar's right edge, as tall as
                // the sidebar.
                gui.DrawRect(gui.CurrentNode.Rect.RightCenter, 1, gui.CurrentNode.Rect.Height, ref Colors.Gray12);
            }
            
            using (gui.Node().Width(Size.Expand()).Height(Size.Expand()).Padding(15).Gap(10).Enter())
            {
                // This runs after the sidebar titles, so a click on a title shows the new page in
                // the same frame.
                switch (_settingPageKind)
                {
                    case SettingPageKind.General:
                        DrawGeneral(gui);
                        break;
                    case SettingPageKind.Appearance:
                        DrawAppearance(gui);
                        break;
                    case SettingPageKind.Plugins:
                        DrawPlugins(gui);
                        break;
                    case SettingPageKind.Shortcuts:
                        DrawShortcuts(gui);
                        break;
                    case SettingPageKind.About:
                        DrawAbout(gui);
                        break;
                    default:
                        // Reached only for a value that is not one of the named pages, such as a
                        // bad cast from an integer.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
    }

    void DrawPageTitle(Gui gui, string name, SettingPageKind kind)
    {
        using (gui.Node().Width(Size.Expand()).Padding(6, 4).Enter())
        {
            var i = gui.CurrentNode.GetInteractable();
            // The selected highlight takes precedence over the hover highlight. Titles already
            // drawn earlier in this frame keep the old highlight until the next frame.
            if (kind == _settingPageKind)
                gui.DrawSdBackgroundRect(5).SolidColor(Colors.BlueHighlightedEntry);
            else if (i.OnHover())
                gui.DrawSdBackgroundRect(5).SolidColor(Colors.Gray12);
            if (i.OnClick(MouseButtons.Left))
                _settingPageKind = kind;

            gui.DrawText(name);
        }
    }

    /// <summary>
    /// Builds a row with a 200-wide label column, so controls on every row line up. It returns the
    /// row's second, expanding node without entering it; the caller enters it and draws the control
    /// inside.
    /// </summary>
    LayoutNode LabeledControl(Gui gui, string label)
    {
        using (gui.Node().FlowX().Enter())
        {
            using (gui.Node().Width(200).Enter())
            {
                gui.SetTextColor(ref Colors.Gray4);
                gui.DrawText(label);
            }

            return gui.Node().Width(Size.Expand());
        }
    }

    void DrawGeneral(Gui gui)
    {
        // Startup
        DrawDivider(gui, "Startup");
        using (LabeledControl(gui, "On launch").Enter())
        {
            gui.TextInput("Restore last session");
        }

        using (LabeledControl(gui, "Default new tab").Enter())
        {
            gui.TextInput("Search");
        }

        // Editing
        DrawDivider(gui, "Editing");
        using (LabeledControl(gui, "Autosave").Enter())
        {
            GuiControls.DrawLabeledCheckbox(gui, "Save changes after 2 seconds of inactivity", true);
        }

        using (LabeledControl(gui, "Confirmations").Gap(5).Enter())
        {
            GuiControls.DrawLabeledCheckbox(gui, "Ask before deleting objects", true);
            GuiControls.DrawLabeledCheckbox(gui, "Ask before discarding unsaved edits", true);
            GuiControls.DrawLabeledCheckbox(gui, "Ask before re-running validations", false);
        }

        using (LabeledControl(gui, "Date format").Enter())
        {
            gui.TextInput("17 Sep 2026");
        }

        // Measurement
        DrawDivider(gui, "Measurement");

        using (LabeledControl(gui, "Number format").Enter())
        {
        }

        using (LabeledControl(gui, "Decimal places").Enter())
        {
            gui.NumberField(2, [], 200);
        }
    }

    void DrawDivider(Gui gui, string name)
    {
        // The title comes first, and the rule after it expands to fill the rest of the row.
        // ContentAlignY(.5f) centres the one-pixel line vertically against the text.
        using (gui.Node().ContentAlignY(.5f).FlowX().Width(Size.Expand()).Gap(10).Enter())
        {
            gui.SetTextColor(ref Colors.Gray5);
            gui.SetTextFont(IXDATOR.Ui.Fonts.FontMedium);
            gui.DrawText(name);
            // A one-pixel-tall node that takes the remaining width; its rect becomes the divider
            // line.
            var line = gui.Node().Width(Size.Expand()).Height(1).Rect;
            gui.DrawRect(ref line, ref Colors.Gray12);
        }
    }

    void DrawAppearance(Gui gui)
    {
    }

    void DrawPlugins(Gui gui)
    {
        // Each loaded plugin key is shown as one line of text; with no plugins loaded the page is
        // blank.
        foreach (var i in _clientState.PluginHost.LoadedPluginKeys)
        {
            gui.DrawText(i);
        }
    }

    void DrawShortcuts(Gui gui)
    {
        _shortcutsPage.Draw(gui);
    }

    void DrawAbout(Gui gui)
    {
        gui.DrawText("IXDATOR pre-alpha");
    }

    public string GetIcon()
    {
        return Icons.Settings;
    }

    public string GetTitle()
    {
        return "Settings";
    }

    public string GetUri()
    {
        return PageUris[(int)_settingPageKind];
    }

    public static IPanel? ConstructFromUri(string uri, ClientState clientState)
    {
        // The bare settings URI, in any letter case, opens the General page.
        if (string.Equals(uri, Uri, StringComparison.OrdinalIgnoreCase))
            return new SettingsPanel(clientState);

        // A page URI is matched case-insensitively, and its index is cast back to the page kind.
        // An unknown URI returns null so that other panel types can try it.
        var index = Array.FindIndex(PageUris, x => string.Equals(uri, x, StringComparison.OrdinalIgnoreCase));
        
        return index < 0 
            ? null 
            : new SettingsPanel(clientState, (SettingPageKind)index);
    }
}
