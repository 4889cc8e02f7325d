namespace IXDATOR.Ui.Host;

/// <summary>Where <see cref="ClientData.Open"/> shows an object.</summary>
public enum OpenMode
{
    /// <summary>Shows a tab already showing the object, else opens one.</summary>
    Default,
    /// <summary>Shows the object in the current tab.</summary>
    Replace,
    /// <summary>Opens a new tab and switches to it.</summary>
    NewTabWithSwitch,
    /// <summary>Opens a new tab and stays on the current one.</summary>
    NewTabWithoutSwitch,
}

public struct OpenOptions
{
    public OpenMode Mode;
    /// <summary>The field to focus once the object shows.</summary>
    public Guid? FocusField;
}
