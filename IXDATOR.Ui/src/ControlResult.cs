namespace IXDATOR.Ui;

/// <summary>What a <see cref="IControl.DrawControl"/> call did with the field's value this frame.</summary>
public enum ControlResult
{
    /// <summary>Nothing happened.</summary>
    None,
    /// <summary>The control has no result to report (e.g. a view of other objects).</summary>
    NoResult,
    /// <summary>The value was drawn and left as it was.</summary>
    Unchanged,
    /// <summary>The control took the frame's input without finishing an edit.</summary>
    Handled,
    /// <summary>The control left the frame's input to its parent.</summary>
    Unhandled,
    /// <summary>The value was changed (e.g. linked objects added or removed).</summary>
    Changed,
    /// <summary>The value was written and waits to be saved.</summary>
    Dirty,
    /// <summary>An edit was finished (e.g. focus left the input) and the value should be saved.</summary>
    Saved,
}
