/*
 * Renders a showcase panel that draws one of each shared control inside a scrollable area, with
 * sample values kept in gui.Storage. DrawGui opens a scroll view and hands off to the static
 * DemoControls. DemoControls draws banners, outlined and filled rectangles, the icon set, buttons,
 * checkboxes, and text, number and drop-down inputs. It also draws buttons that post notifications
 * and alerts through ClientState. ConstructFromUri maps the demo URI back to a new panel, so the
 * panel can be reopened from its address.
 */
using IXDATOR.Client.Session;
using IXDATOR.Client.Ui;
using IXDATOR.Client.Ui.Overlays;
using IXDATOR.Client.Ui.Shared;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;
using RalnoNia.Text;
using Icons = IXDATOR.Ui.Icons;

namespace IXDATOR.Client.Ui.Panels;

internal class DemoPanel : IPanel
{
    private ClientState _state;
    public DemoPanel(ClientState clientState)
    {
        _state = clientState;
    }

    public void DrawGui(Gui gui, bool focused)
    {
        var node = gui.Node(Size.Expand());
        // The vertical bar is hidden, but the content still sits in a scroll view that fills the
        // panel node.
        var scrollView = gui.EnterScrollView(node, new ScrollViewArgs
        {
            VerticalBarVisibility = ScrollBarVisibility.Never
        });
        // The finally block disposes the scroll view even if drawing a control throws, so the
        // scope entered above is always left.
        try
        {
            DemoControls(gui, _state);
        }
        finally
        {
            scrollView.Dispose();
        }
    }

    public string GetTitle()
    {
        return "Controls Demo";
    }

    public string GetUri()
    {
        return Uri;
    }

    /// <summary>
    /// Shared by GetUri and ConstructFromUri, so a panel's address resolves back to the same panel
    /// type.
    /// </summary>
    public static string Uri = "ixdator://demo";

    public static IPanel? ConstructFromUri(string uri, ClientState clientState)
    {
        if (string.Equals(uri, Uri, System.StringComparison.OrdinalIgnoreCase))
            return new DemoPanel(clientState);

        return null;
    }

    public static void DemoControls(Gui gui, ClientState clientState)
    {
        GuiControls.DrawBanner(gui, GuiControls.BannerType.Message, "Text");
        GuiControls.DrawBanner(gui, GuiControls.BannerType.Warning, "Text");
        GuiControls.DrawBanner(gui, GuiControls.BannerType.Error, "Text");
        GuiControls.DrawBanner(gui, GuiControls.BannerType.Info, "Text");

        // Three 10x10 boxes compare a 1-unit blue outline, a solid blue fill, and an outline given
        // an extra 0.5 argument; each of the last two sits 2 units below the box before it.
        using (gui.Node(10, 10).Enter())
        {
            gui.DrawSdBackgroundRect()
                .Stroke(Colors.Blue, 1f);
        }

        using (gui.Node(10, 10).MarginTop(2).Enter())
        {
            gui.DrawSdBackgroundRect()
                .SolidColor(Colors.Blue);
        }

        using (gui.Node(10, 10).MarginTop(2).Enter())
        {
            gui.DrawSdBackgroundRect()
                .Stroke(Colors.Blue, 1f, 0.5f);
        }


        using (gui.Node()
                   .Padding(10f)
                   .Gap(10f)
                   .Enter())
        {
            using (gui.Node()
                       .Gap(5).Enter())
            {
                Icons.DrawIcon(gui, Icons.Minimap);
                Icons.DrawIcon(gui, Icons.ChevronUp);
                Icons.DrawIcon(gui, Icons.ChevronLeft);
                Icons.DrawIcon(gui, Icons.ChevronDown);
                Icons.DrawIcon(gui, Icons.ChevronRight);
                Icons.DrawIcon(gui, Icons.ArrowDown);
                Icons.DrawIcon(gui, Icons.ArrowLeft);
                Icons.DrawIcon(gui, Icons.ArrowRight);
                Icons.DrawIcon(gui, Icons.ArrowUp);
                Icons.DrawIcon(gui, Icons.Close);
                Icons.DrawIcon(gui, Icons.Error);
                Icons.DrawIcon(gui, Icons.Folder);
                Icons.DrawIcon(gui, Icons.Home);
                Icons.DrawIcon(gui, Icons.Info);
                Icons.DrawIcon(gui, Icons.Search);
                Icons.DrawIcon(gui, Icons.Success);
                Icons.DrawIcon(gui, Icons.Warning);
            }

            GuiControls.DrawSpinner(gui);
            GuiControls.Button(gui, "Button", true);
            GuiControls.Button(gui, "Button", false, false);
            GuiControls.Button(gui, "Button", true, true);
            GuiControls.Button(gui, "Open", icon: Icons.Open);
            GuiControls.Button(gui, "Longer text", icon: Icons.Open);
            using (gui.Node()
                       .Gap(5f).FlowX().Enter())
            {
                GuiControls.IconButton(gui, Icons.ArrowDown);
                GuiControls.IconButton(gui, Icons.Close);
                GuiControls.IconButton(gui, Icons.Edit, new Tooltip("Edit", Shortcut.Create(Modifiers.Control, Key.Enter)));
                GuiControls.IconButton(gui, Icons.Plus);
            }

            // Each checkbox gets a stored bool by ref, so a click writes straight back into
            // storage; the four calls cover both starting values, each with the last flag off and
            // on.
            Controls.CheckboxClassic(gui, ref gui.Storage.GetBool(false), false);
            Controls.CheckboxClassic(gui, ref gui.Storage.GetBool(true), false);
            Controls.CheckboxClassic(gui, ref gui.Storage.GetBool(false), true);
            Controls.CheckboxClassic(gui, ref gui.Storage.GetBool(true), true);

            // 64 is passed to the storage request for the text buffer that the input below edits.
            var textStorage = gui.Storage.GetString(64);

            GuiControls.TextInput(gui, textStorage);

            using (gui.EnterDataScope("number"))
            {
                // Held by ref, so assigning the field's result updates the stored number for the
                // next frame.
                ref var number = ref gui.Storage.GetInt(0);
                number = GuiControls.NumberField(gui, number, [], 200)
                    .Value;
            }

            using (gui.EnterDataScope("dropdown"))
            {
                string[] s =
                [
                    "Hello", "Foo", "Bar", "Text", "Lorem", "Ipsum", "Dolor", "Sit", "Amet", "Consectetur", "Adipiscing",
                    "Elit"
                ];
                // Stores an index rather than the string; -1 means nothing is selected and is
                // turned into a null value for the control.
                ref var selectedIndex = ref gui.Storage.GetInt(0);
                var ctrl = GuiControls.DropDown(gui, selectedIndex >= 0 ? s[selectedIndex] : null, s, x => x,
                    new GuiControls.DropDownOptions { AllowNone = true });
                if (ctrl.Changed)
                {
                    // Array.IndexOf turns the choice back into an index: picking "Bar" stores 2,
                    // while clearing the selection (allowed by AllowNone) gives a null value,
                    // which IndexOf reports as -1.
                    selectedIndex = Array.IndexOf(s, ctrl.Value);
                }

                // The read-only drop-down always shows the first entry, "Hello", and its result is
                // not used.
                GuiControls.DropDown(gui, s[0], s, x => x, new GuiControls.DropDownOptions { Readonly = true });
            }

            ref var notificationIndex = ref gui.Storage.GetInt(0);
            if (GuiControls.Button(gui, "Create notification"))
            {
                // The counter is pre-incremented, so the first notification is titled "Test 1" and
                // the second "Test 2"; it lives in storage, so the numbering continues across
                // frames.
                clientState.Notifications.Add(Notification.Create($"Test {++notificationIndex}", "Some description",
                    Icons.Error));
            }

            if (GuiControls.Button(gui, "Clear notifications"))
            {
                clientState.Notifications.Clear();
            }

            if (GuiControls.Button(gui, "Show simple alert", true))
            {
                clientState.Alerts.ShowOkAlert(new SimpleAlertOptions
                {
                    Icon = Icons.Warning,
                    Title = "Some Information",
                    BodyText = "This is some important information"
                });
            }


            // The picker bridges the asynchronous alert: Open hands it the task, and TryGetPicked
            // on a later frame returns the result once the user has answered.
            var alertPicker = gui.GetPicker<AlertResult2>();
            if (GuiControls.Button(gui, "Show Alert", false, alertPicker.IsOpen()))
            {
                // FocusedButtonId 2 starts focus on "Ok", and Escape counts as pressing "Cancel"
                // (Id 1).
                var task = clientState.Alerts.ShowAlert(new AlertOptions()
                {
                    Icon = Icons.Question,
                    Title = "Title",
                    BodyText = "Body text",
                    FocusedButtonId = 2,
                    ButtonIdTriggeredViaEscape = 1,
                    Buttons = new[]
                    {
                        new AlertButton()
                        {
                            IsPrimary = false,
                            Text = "Cancel",
                            Id = 1
                        },
                        new AlertButton()
                        {
                            IsPrimary = true,
                            Text = "Ok",
                            Id = 2
                        }
                    }
                });
                alertPicker.Open(task);
            }

            if (alertPicker.TryGetPicked(out var result))
            {
                // Runs when TryGetPicked reports a result and prints the id of the button that
                // closed the alert.
                System.Console.WriteLine("Pick happened");
                System.Console.WriteLine(result.ButtonId);
            }
        }
    }
}
