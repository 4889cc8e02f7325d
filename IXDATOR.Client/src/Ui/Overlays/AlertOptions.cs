namespace IXDATOR.Client.Ui.Overlays;

// An alert with one Ok button.
internal struct SimpleAlertOptions
{
    public string Icon;
    public string Title;
    public string BodyText;
}

// An alert's text and its buttons; a button id of 0 means none (no focused button, Escape does nothing).
internal struct AlertOptions
{
    public string Icon;
    public string Title;
    public string BodyText;
    public AlertButton[] Buttons;
    public int FocusedButtonId;
    public int ButtonIdTriggeredViaEscape;
}

internal struct AlertButton
{
    public int Id;
    public string Text;
    public bool IsPrimary;
}

// What a closed alert answers: the id of the button that closed it.
internal struct AlertResult2
{
    public int ButtonId;
}

// One frame of an alert: whether it closes and by which button, and whether it holds the focus.
internal struct AlertResult
{
    public bool OnClose;
    public int ButtonId;
    public bool HasFocusWithin;
}
