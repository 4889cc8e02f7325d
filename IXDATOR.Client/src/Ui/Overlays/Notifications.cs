/*
 * Draws the stack of short-lived notification cards in the bottom-right corner and prunes the
 * caller's list in place. Entries older than four seconds are dropped on every call, and a clicked
 * close button removes one more entry after the loop. Each card slides and fades in using its own
 * stored lerp value, scoped by NotificationId. Clicking a card opens its Detail text in a new tab.
 */
using System.Diagnostics;
using IXDATOR.Client.Ui.Shared;
using IXDATOR.Data;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;
using System.Numerics;
using PerfTrace = IXDATOR.Data.PerfTrace;

namespace IXDATOR.Client.Ui.Overlays;

internal static class Notifications
{
  public static void Draw(Gui gui, List<Notification> notifications, ClientState clientState)
  {
    using var __ = PerfTrace.Systrace.BeginEvent("DrawNotifications");

    // Expiry is checked before anything is drawn, so a card is never shown past its four seconds.
    _ = notifications.RemoveAll(x => Stopwatch.GetElapsedTime(x.TimeStamp).TotalSeconds > 4);

    if (notifications.Count > 0)
    {
      // Schedules a redraw for when the first entry expires, even if nothing else changes. For
      // example, after 1.5 s elapsed the frame is requested in 2.5 s.
      Drawing.RequestFrameIn(gui, 4 - (float)Stopwatch.GetElapsedTime(notifications[0].TimeStamp).TotalSeconds);
    }

    // Anchors the stack to the parent's bottom-right corner, pulled 20 px inward.
    using var animation = gui.Node()
      .PositionRelativeToParent(1, 1, 1, 1)
      .Gap(10)
      .SelfOffset(new Vector2(-20))
      .Enter();

    gui.SetZIndex(ref ZIndexes.Menu);

    // The removal is deferred until after the loop so that indices stay valid while cards are
    // drawn; if several closes register in one pass, only the last one wins.
    var removeIndex = -1;
    for (var i = 0; i < notifications.Count; i++)
    {
      var notification = notifications[i];

      using var n = gui.Node()
        .Width(400)
        .Padding(13, 11)
        .Gap(9)
        .FlowX()
        .SelfOffsetX(Offset.Percentage(1))
        .Enter();
      using var dataAndStateScope = gui.EnterDataAndStateScope(notification.NotificationId);

      var button = gui.CurrentNode.GetInteractable();
      if (button.OnClick())
      {
        clientState.Workspace.Focused.OpenPanelInNewTab(
          panel: new Panels.TextPanel("Stacktrace", notification.Detail),
          true);
      }

      // Slot 0 lives in this notification's state scope, so each card keeps its own progress. It
      // rises from 0 to 1 over 0.25 s and drives both the slide and the alpha.
      ref var x = ref gui.Storage.GetFloat(0);
      gui.LinearLerp(ref x, 1, 0.25f);
      gui.CurrentNode.LerpSelfOffsetX(0, x);
      gui.SetBlendColor(new PgColor(1, 1, 1, x));

      gui.SetTextColor(IXDATOR.Ui.Colors.Gray13);
      gui.DrawSdBackgroundRect(cornerRadius: 8).SolidColor(IXDATOR.Ui.Colors.Gray2);
      gui.DrawIcon(notification.Icon);

      using (gui.Node().Enter())
      {
        gui.SetTextFont(IXDATOR.Ui.Fonts.FontMedium);
        gui.DrawText(notification.Title);
        gui.SetTextFont(IXDATOR.Ui.Fonts.FontRegular);
        gui.DrawText(notification.Description);
      }

      // This empty node expands to fill the row, pushing the close button to the right edge.
      using (gui.Node().Width(Size.Expand()).Enter())
      {
      }

      using (gui.Node(14).Enter())
      {
        // The outer 14-wide rect is captured here so the hover highlight covers the whole button
        // column, not only the 25×25 hit area.
        var buttonRect = gui.CurrentNode.Rect;
        using (gui.Node(25, 25).PositionRelativeToParent(0.5f, 0.5f).Enter())
        {
          var btn = gui.CurrentNode.GetInteractable();
          if (btn.OnClick())
          {
            removeIndex = i;
          }

          if (btn.OnHover())
          {
            gui.DrawSdRect(buttonRect, 2).SolidColor(IXDATOR.Ui.Colors.Gray3);
          }
        }

        gui.DrawCross(gui.CurrentNode.Rect.Center, 10, 1f, IXDATOR.Ui.Colors.Gray6);
      }
    }

    if (removeIndex != -1)
    {
      notifications.RemoveAt(removeIndex);
    }
  }
}
