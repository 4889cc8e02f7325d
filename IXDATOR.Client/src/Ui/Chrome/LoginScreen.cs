/*
 * Draws the sign-in form each pass and keeps its state in a Form object held by the managed GUI
 * between frames. Pressing the button, or Enter in the password field, sends the trimmed username
 * and the password to the directory through a picker. When the picker delivers its string, that
 * string becomes the form's error, the form leaves the submitting state and the password is
 * cleared.
 */
using IXDATOR.Client.App;
using IXDATOR.Core.Rpc;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;
using RalnoNia.Internal;
namespace IXDATOR.Client.Ui.Chrome;

/// <summary>Asks for the account credentials, centred, with the window title above.</summary>
internal static class LoginScreen
{
    /// <summary>The form state, kept between frames.</summary>
    private sealed class Form
    {
        public string Username = "";
        public string Password = "";
        public string? Error;
        public bool Submitting;
    }

    /// <summary>Draws the sign-in form and sends the credentials to the directory server.</summary>
    public static void Draw(Gui gui, DirectoryClient directory)
    {
        // `created` is true only on the pass that makes the form, so the username field asks for
        // focus once and not every frame.
        Form form = ManagedGui.Instance.GetObj<Form>(out bool created);
        Picker<string> login = gui.GetPicker<string>();
        // A null result leaves no error on screen; the password is wiped whatever came back.
        if (login.TryGetPicked(out string? result))
        {
            form.Error = result;
            form.Submitting = false;
            form.Password = "";
        }

        gui.CurrentNode.ContentAlign(0.5f, 0.5f);
        using var _ = gui.Node().Width(340f).Padding(28f).Gap(14f).Enter();
        gui.DrawSdBackgroundRect(10).SolidColor(PgColor.White).Stroke(Colors.BorderGray);

        using (gui.Node().Enter())
        {
            gui.SetTextFont(IXDATOR.Ui.Fonts.FontSemiBold);
            gui.SetTextSize(18);
            gui.DrawText("Sign in");
        }

        // The expiry notice gives way to any error from a later attempt.
        if (directory.SessionExpired && form.Error == null)
        {
            gui.SetTextSize(12);
            gui.SetTextColor(Colors.Gray7);
            gui.DrawText("Your session has ended, please sign in again.");
        }

        var username = gui.DrawLabeledInput("Username", form.Username,
            new GuiControls.TextInputOptions { Width = Size.Expand() });
        form.Username = username.Value;
        if (created) username.ValueInteractable.RequestFocus(FocusReason.Navigation);

        var password = gui.DrawLabeledInput("Password", form.Password,
            new GuiControls.TextInputOptions { Width = Size.Expand(), Password = true });
        form.Password = password.Value;

        if (form.Error != null)
        {
            gui.SetTextSize(12);
            gui.SetTextColor(Colors.Red);
            gui.DrawText(form.Error);
        }

        // Example: a username of "  " trims to length 0, so the button stays disabled; while
        // Submitting is set, neither a click nor Enter sends a second request.
        bool canSubmit = !form.Submitting && form.Username.Trim().Length > 0 && form.Password.Length > 0;
        bool submitted = gui.Button(form.Submitting ? "Signing in..." : "Sign in", disabled: !canSubmit);
        if (canSubmit && (submitted
            || password.ValueInteractable.OnKeyDown(Key.Enter, KeyPropagationSettings.EatAll)))
        {
            form.Submitting = true;
            form.Error = null;
            login.Open(directory.Login(form.Username.Trim(), form.Password));
        }
    }
}
