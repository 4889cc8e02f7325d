/*
 * Draws text that can be copied through a right-click context menu. The draw methods lay out and
 * draw the text, then check for a context click, either on the text's own node or, for table
 * cells, on the row's interactable with the pointer inside the cell. On a click, OpenCopyMenu
 * stores the text in a string kept under the CopyTextScopeId data scope and opens the ContextMenu
 * held there. DrawCopyContextMenu re-enters that scope with the same storage calls in the same
 * order, reads the stored text back and sends it to the platform clipboard when Copy is chosen.
 * Only one stored text exists, so each right-click replaces the previous one.
 */
using System;
using System.Numerics;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public static partial class DebuggerText
{
  /// <summary>
  /// Every opener and DrawCopyContextMenu enter this one scope id, which is how they reach the same
  /// menu state and stored text.
  /// </summary>
  public const string CopyTextScopeId = "Debugger.CopyText";
  /// <summary>
  /// This is only the starting capacity; the UTF-8 path resizes the byte list to the input length,
  /// so longer text still fits.
  /// </summary>
  public const int CopyTextInitialByteCapacity = 512;

  /// <summary>
  /// Null text is drawn and stored as an empty string, so the menu never holds null.
  /// </summary>
  public static void DrawCopyableText(this Gui gui, string text)
  {
    TextLayoutDataLayouted layouted = gui.PrepareTextLayouted(text ?? string.Empty);
    gui.DrawText(ref layouted);
    RegisterRightClick(gui, layouted.LayoutNode, text ?? string.Empty);
  }

  public static void DrawCopyableText(this Gui gui, ReadOnlySpan<byte> utf8)
  {
    TextLayoutDataLayouted layouted = gui.PrepareTextLayouted(utf8);
    gui.DrawText(ref layouted);
    RegisterRightClick(gui, layouted.LayoutNode, utf8);
  }

  /// <summary>
  /// Draws nothing and returns early when TryEnter reports the menu is not open.
  /// </summary>
  public static void DrawCopyContextMenu(this Gui gui)
  {
    using DataScopeScope dataScope = gui.EnterDataScope(CopyTextScopeId);
    ref ContextMenu menu = ref gui.Storage.GetStruct<ContextMenu>();
    // The text is only read here, not set; it holds whatever the last OpenCopyMenu call stored.
    StorageString textStorage = gui.Storage.GetString(CopyTextInitialByteCapacity);
    if (!menu.TryEnter(gui, out ContextMenu.Scope scope))
      return;

    using (scope)
    {
      if (ContextMenu.Item(gui, "Copy"))
      {
        WriteToClipboard(textStorage.AsStringView());
        // The menu closes after Copy even when the platform has no clipboard writer.
        menu.Close();
      }

      ContextMenu.Divider(gui);
      ContextMenu.Item(gui, "Invalid", false);
    }
  }

  private static void RegisterRightClick(Gui gui, LayoutNode node, string text)
  {
    Interactable interactable = node.GetInteractable()
      .IgnorePropagation()
      .PassThroughPropagation();
    if (interactable.OnContextClick())
      OpenCopyMenu(gui, text);
  }

  private static void RegisterRightClick(Gui gui, LayoutNode node, ReadOnlySpan<byte> utf8)
  {
    Interactable interactable = node.GetInteractable()
      .IgnorePropagation()
      .PassThroughPropagation();
    if (interactable.OnContextClick())
      OpenCopyMenu(gui, utf8);
  }

  /// <summary>
  /// The text is overwritten before opening, so the menu copies whatever was right-clicked most
  /// recently.
  /// </summary>
  private static void OpenCopyMenu(Gui gui, string text)
  {
    using DataScopeScope dataScope = gui.EnterDataScope(CopyTextScopeId);
    ref ContextMenu menu = ref gui.Storage.GetStruct<ContextMenu>();
    StorageString textStorage = gui.Storage.GetString(CopyTextInitialByteCapacity);
    textStorage.Set(text);
    menu.Open(gui);
  }

  private static void OpenCopyMenu(Gui gui, ReadOnlySpan<byte> utf8)
  {
    using DataScopeScope dataScope = gui.EnterDataScope(CopyTextScopeId);
    ref ContextMenu menu = ref gui.Storage.GetStruct<ContextMenu>();
    StorageString textStorage = gui.Storage.GetString(CopyTextInitialByteCapacity);
    // The count is set to exactly the input length before copying, so the destination span is
    // never too short. A shorter text after a longer one leaves no old trailing bytes: 10 bytes
    // followed by 4 gives a 4-byte string.
    textStorage.ByteList.SetCount(utf8.Length);
    utf8.CopyTo(textStorage.AsByteSpan());
    menu.Open(gui);
  }

  /// <summary>Hands the text to the platform's clipboard, where the platform has one.</summary>
  private static unsafe void WriteToClipboard(StringView text)
  {
    // On a platform with no clipboard writer, Copy does nothing.
    if (PlatformLayer.Platform.Spec.Clipboard_WriteText != null)
      PlatformLayer.Platform.Spec.Clipboard_WriteText(text);
  }

  /// <summary>
  /// The "Selectable" variants only forward to the copyable ones and add no selection behaviour.
  /// </summary>
  public static void DrawSelectableText(this Gui gui, string text) => gui.DrawCopyableText(text);

  public static void DrawSelectableText(this Gui gui, ReadOnlySpan<byte> utf8) => gui.DrawCopyableText(utf8);

  /// <summary>
  /// The cell has no interactable of its own. It reacts to the row's context click only when the
  /// mouse is inside this cell's rect, so a right-click on a row copies just the cell under the
  /// pointer.
  /// </summary>
  public static void DrawSelectableCellText(this Gui gui, string text, Interactable rowInteractable)
  {
    LayoutNode cell = gui.Node(Size.Expand(), Size.Expand());
    using (cell.Enter())
    {
      gui.SetParagraphCrossAlign(0.5f);
      TextLayoutDataLayouted layouted = gui.PrepareTextLayouted(text ?? string.Empty, cell);
      gui.DrawText(ref layouted);
    }

    if (rowInteractable.OnContextClick() && cell.Rect.Contains(gui.Input.MousePosition))
      OpenCopyMenu(gui, text ?? string.Empty);
  }

  public static void DrawSelectableCellText(this Gui gui, ReadOnlySpan<byte> utf8, Interactable rowInteractable)
  {
    LayoutNode cell = gui.Node(Size.Expand(), Size.Expand());
    using (cell.Enter())
    {
      gui.SetParagraphCrossAlign(0.5f);
      TextLayoutDataLayouted layouted = gui.PrepareTextLayouted(utf8, cell);
      gui.DrawText(ref layouted);
    }

    if (rowInteractable.OnContextClick() && cell.Rect.Contains(gui.Input.MousePosition))
      OpenCopyMenu(gui, utf8);
  }
}
