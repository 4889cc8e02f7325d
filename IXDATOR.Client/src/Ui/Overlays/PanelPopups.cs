/*
 * Keeps a stack of panel popups, with the last entry drawn on top, and draws them each frame. Open
 * and Close do not touch the list directly; they queue the change through
 * ManagedGui.RunAfterFrame. Draw opens each new popup's handler once, gives every popup its own
 * z-index band, and dims, shrinks and lifts the popups lower in the stack. A popup closed during
 * Draw is removed after the loop. Its panel is disposed unless it was moved to a tab.
 */
using IXDATOR.Client.Ui.Chrome;
using IXDATOR.Client.Ui.Panels;
using IXDATOR.Client.Ui.Shared;
using IXDATOR.Data;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;
using System.Numerics;
using PerfTrace = IXDATOR.Data.PerfTrace;

namespace IXDATOR.Client.Ui.Overlays;

internal sealed class PanelPopups
{
  private readonly List<PanelPopup> _popups;
  private readonly ManagedGui managedGui;

  public PanelPopups(ManagedGui managedGui)
  {
    this.managedGui = managedGui;
    _popups = [];
  }

  public bool HasOpen => _popups.Count > 0;

  public void Open(IPanel panel)
  {
    Open(new PanelPopup(panel));
  }

  public void Open(PanelPopup popup)
  {
    managedGui.RunAfterFrame(() => { _popups.Add(popup); });
  }

  public void Close(IPanel panel)
  {
    managedGui.RunAfterFrame(() =>
    {
      // The list is snapshotted with ToArray because matches are removed while looping. Every
      // popup showing this panel is removed, and a disposable panel is disposed once per match.
      foreach (var handler in _popups.Where(x => x.Panel == panel).ToArray())
      {
        if (handler.Panel is IDisposable disposable)
        {
          disposable.Dispose();
        }

        _ = _popups.Remove(handler);
      }
    });
  }

  public void Draw(Gui gui, TabPanel focusedTabPanel)
  {
    using var __ = PerfTrace.Systrace.BeginEvent("DrawPanelPopups");

    PanelPopup? closed = null;
    var removePanel = false;

    for (var i = 0; i < _popups.Count; i++)
    {
      var popup = _popups[i];
      // 0 for the topmost (last) popup. With three popups, i = 0 gives 2.
      var popupOrderFromTop = _popups.Count - (i + 1);

      // Keying the scope by the popup instance keeps each popup's GetPopup handler and animation
      // state across frames.
      using var _ = gui.EnterDataScope(popup.GetHashCode());
      using var stateScope = gui.EnterStateScope();
      var handler = gui.GetPopup();

      // On its first drawn frame the handler is opened. On later frames, a handler that is no
      // longer open means it was closed from outside this header, so the popup is removed and its
      // panel disposed.
      if (!popup.Opened)
      {
        handler.Open();
        popup.Opened = true;
      }
      else if (!handler.IsOpen())
      {
        closed = popup;
        removePanel = true;
      }

      // Each popup gets its own band above ZIndexes.PopUp, so later popups stack over earlier
      // ones.
      gui.SetZIndex(ZIndexes.PopUp + (i * ZIndexes.PopUpBand));
      gui.BlockInputBehindPopup();

      // Each level below the top is lifted 50 px, animated over 0.25 s. The popup two down sits at
      // −100.
      var placement = PopupPlacement.Center()
        .Offset(0, gui.Animate(-popupOrderFromTop * 50, 0.25f));

      using var popupScope = handler.Enter(placement, popup.Width, popup.Height,
        PopupBehavior.Pushable | PopupBehavior.Draggable);
      // A form taller than the window scrolls within it, its buttons in reach.
      popupScope.Node.MaxHeight(gui.Rect.Height);

      // Lower popups are darkened and shrunk by 5% per level. At order 2, brightness and scale
      // both head to 0.9.
      var floatValue = gui.Animate(1 - (0.05f * popupOrderFromTop), 0.25f);
      gui.SetBlendColor(new PgColor(floatValue, floatValue, floatValue, 1));
      gui.SetScale(gui.Animate(1 - (0.05f * popupOrderFromTop), 0.25f), gui.CurrentNode.Rect.Center);
      var clipShape = gui.DrawPopupBackgroundBorderAndShadow(gui.CurrentNode);

      if (popup.DrawHeader)
      {
        using (gui.Node().FlowX().Height(40).Padding(10).Width(Size.Expand()).ContentAlignY(0.5f).Enter())
        {
          gui.DrawText(popup.Panel.GetTitle());
          gui.Node().Width(Size.Expand());
          // The panel moves to a tab and stays alive, so removePanel is false and it is not
          // disposed.
          if (gui.Button("As tab"))
          {
            handler.Close();
            closed = popup;
            removePanel = false;

            focusedTabPanel.OpenPanelInNewTab(popup.Panel);
          }

          if (gui.Button("Close"))
          {
            handler.Close();
            closed = popup;
            removePanel = true;
          }

          var branchRect = gui.CurrentNode.Rect;

          gui.DrawSdRect(PgRect.FromCenterPoint(branchRect.BottomCenter, new Vector2(branchRect.Width - 20, 2)))
            .SolidColor(IXDATOR.Ui.Colors.Gray12);
        }
      }

      gui.SetClipShape(gui.CurrentNode.Rect.Center, clipShape);
      gui.SetClipRect(gui.CurrentNode.Rect);

      // Only the topmost popup is passed true.
      Panels.PanelHost.Draw(gui, popup.Panel, popupOrderFromTop == 0);
    }

    // Only the last popup recorded as closed in this pass is handled, and only after the loop, so
    // the indices used above stay unchanged.
    if (closed != null)
    {
      _ = _popups.Remove(closed);
      if (removePanel)
      {
        if (closed.Panel is IDisposable disposable)
        {
          disposable.Dispose();
        }
      }
    }
  }
}
