/*
 * Packs the current text, placeholder, pass-request reason and focus flag into text field
 * arguments and returns the field's resulting value, which the caller stores back each frame.
 */
namespace RalnoNia.PlatformLayer.Optional.Debugger;

/// <summary>
/// Text field wrapper for debugger panel search boxes.
/// </summary>
public static class DebuggerSearchField
{
  public static string Draw(
    Gui gui,
    LayoutNode node,
    string text,
    string placeholder,
    string requestPassReason,
    bool focus = false
  )
  {
    DebuggerWidgets.TextFieldArgs textArgs = new()
    {
      Text = text,
      Placeholder = placeholder,
      PassReason = requestPassReason,
      Focus = focus
    };

    return DebuggerWidgets.TextField(gui, node, in textArgs).Value;
  }
}
