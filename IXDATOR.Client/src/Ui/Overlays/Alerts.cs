/*
 * Queues modal alert dialogs and draws them each frame as stacked popups that block input behind
 * them. ShowAlert stores an entry whose close callback completes a task, and the caller gets that
 * task back. DrawAlerts must run every frame: it draws each entry through DrawAlert, invokes the
 * callback of any entry that closed, removes it, and otherwise moves a focused alert to the end of
 * the list so it draws on top. Each new alert is placed at a random offset from the previous one
 * so stacked alerts do not fully cover each other.
 */
using System.Numerics;
using IXDATOR.Client.Ui.Shared;
using IXDATOR.Data;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;
using RalnoNia.Internal;
using PerfTrace = IXDATOR.Data.PerfTrace;

namespace IXDATOR.Client.Ui.Overlays;

internal sealed class Alerts
{
    /// <summary>
    /// Draw order is list order, so the last entry is drawn last and sits on top; DrawAlerts
    /// reorders this list when focus moves.
    /// </summary>
    private List<AlertEntry> alerts = [];

    /// <summary>
    /// The returned task is discarded, so the caller cannot learn when the alert closes; the single
    /// button has id 1 and gets initial focus.
    /// </summary>
    public void ShowOkAlert(SimpleAlertOptions alertOptions)
    {
        ShowAlert(new AlertOptions
        {
            Title = alertOptions.Title,
            BodyText = alertOptions.BodyText,
            Icon = alertOptions.Icon,
            FocusedButtonId = 1,
            Buttons = [new AlertButton { Id = 1, IsPrimary = true, Text = "Ok" }],
        });
    }

    /// <summary>
    /// Nothing is shown until the next DrawAlerts call; the task completes with the pressed button
    /// id when a later frame closes the alert.
    /// </summary>
    public Task<AlertResult2> ShowAlert(AlertOptions alertOptions)
    {
        var tsc = new TaskCompletionSource<AlertResult2>();
        // The first alert stays centred; each later one adds -80 to 79 pixels per axis to the last
        // entry's offset, e.g. (40, -10) plus (-80, 79) gives (-40, 69).
        var offset = Vector2.Zero;
        if (alerts.Count > 0)
            offset = alerts.Last().SelfOffset +
                     new Vector2(Random.Shared.Next(-80, 80), Random.Shared.Next(-80, 80));

        alerts.Add(new AlertEntry
        {
            AlertOptions = alertOptions,
            OnClose = alertResult => { tsc.SetResult(alertResult); },
            SelfOffset = offset,
        });

        return tsc.Task;
    }

    public void DrawAlerts(Gui gui)
    {
        using var _ = PerfTrace.Systrace.BeginEvent(nameof(DrawAlerts));
        // Returning before the state scope means no z-index or input blocking is applied when no
        // alert exists.
        if (alerts.Count == 0) return;

        using var stateScope = gui.EnterStateScope();

        gui.SetZIndex(ref ZIndexes.Menu);
        gui.BlockInputBehindPopup();

        // closed keeps the last index that closed this frame; lastFocused the last focused entry
        // that is not already on top.
        var closed = -1;
        var lastFocused = -1;
        for (var i = 0; i < alerts.Count; i++)
        {
            var alertEntry = alerts[i];
            var alertResult = DrawAlert(gui, alertEntry);

            if (alertResult.OnClose)
            {
                alertEntry.OnClose?.Invoke(new AlertResult2 { ButtonId = alertResult.ButtonId });
                closed = i;
            }
            else if (alertResult.HasFocusWithin && alerts.LastIndex() != i)
            {
                lastFocused = i;
            }
        }

        if (closed != -1)
        {
            // Returning here skips reordering, because removal shifts later indices and
            // lastFocused could then name the wrong entry.
            alerts.RemoveAt(closed);
            return;
        }

        if (lastFocused != -1)
        {
            // Moving the entry to the end makes it draw last, and so on top, from the next frame.
            var entry = alerts[lastFocused];
            alerts.RemoveAt(lastFocused);
            alerts.Add(entry);
        }
    }

    /// <summary>
    /// Draws one alert popup and reports whether it closed, which button id closed it, and whether
    /// focus is inside it.
    /// </summary>
    private static AlertResult DrawAlert(Gui gui, AlertEntry alertEntry)
    {
        var alertResult = new AlertResult();
        var alertOptions = alertEntry.AlertOptions;
        // The scope key is the entry's reference hash, so each alert keeps its own popup and
        // stored values.
        using var dataScope = gui.EnterDataScope(alertEntry.GetHashCode());

        var popup = gui.GetPopup();

        if (!alertEntry.Opened)
        {
            popup.Open();
            alertEntry.Opened = true;
        }

        var placement = PopupPlacement.Center()
            .Offset(alertEntry.SelfOffset.X, alertEntry.SelfOffset.Y);

        using (var popupScope = popup.Enter(placement, Size.Pixels(370), Size.Fit))
        {
            var codeEditorInteractable = popupScope.Node.GetInteractable()
                .MakeFocusable(Interactions.PointerDown, FocusReason.Interact);

            var hasFocusWithin = codeEditorInteractable.OnChildAny(Interactions.HasFocus)
                                 || codeEditorInteractable.HasFocus();

            alertResult.HasFocusWithin = hasFocusWithin;
            Controls.AnimatePopup(gui, gui.CurrentNode);

            // Stored per alert scope and starts true; it is cleared at the end of the first drawn
            // frame, so the focus requests below happen only once.
            ref var initFocus = ref gui.Storage.GetBool(true);

            if (initFocus) codeEditorInteractable.RequestFocus(FocusReason.Interact);

            gui.DrawPopupBackgroundBorderAndShadow(gui.CurrentNode, true);

            // Escape closes only when a nonzero id is configured and focus is inside this alert,
            // so with stacked alerts only the focused one reacts.
            if (alertOptions.ButtonIdTriggeredViaEscape != 0 && hasFocusWithin &&
                codeEditorInteractable.OnKeyDown(Key.Escape))
            {
                alertResult.ButtonId = alertOptions.ButtonIdTriggeredViaEscape;
                alertResult.OnClose = true;
            }

            using (gui.Node().Width(Size.Expand()).Gap(30).Padding(20).Enter())
            {
                using (gui.Node().Width(Size.Expand()).Gap(12).FlowX().Enter())
                {
                    gui.DrawIcon(alertOptions.Icon, 22);

                    using (gui.Node().Gap(10).Enter())
                    {
                        gui.SetTextSize(16);
                        gui.SetTextFont(Fonts.FontBold);
                        gui.DrawText(alertOptions.Title);
                        gui.SetTextSize(13);
                        gui.SetTextFont(Fonts.FontRegular);
                        gui.DrawText(alertOptions.BodyText);
                    }
                }

                // ContentAlignX(1) pushes the buttons to the right edge.
                using (gui.Node().Width(Size.Expand()).Gap(12).ContentAlignX(1).FlowX().Enter())
                {
                    foreach (var alertOptionsButton in alertOptions.Buttons)
                    {
                        var buttonControl = GuiControls.Button(gui, alertOptionsButton.Text,
                            alertOptionsButton.IsPrimary);

                        // This runs after the popup itself requested focus, so on the first frame
                        // the configured button ends up as the focus request.
                        if (initFocus && alertOptions.FocusedButtonId == alertOptionsButton.Id)
                            buttonControl.ValueInteractable.RequestFocus(FocusReason.Navigation);

                        if (buttonControl.Value)
                        {
                            alertResult.ButtonId = alertOptionsButton.Id;
                            alertResult.OnClose = true;
                        }
                    }
                }
            }

            initFocus = false;
        }

        // The popup closes in the same frame; DrawAlerts then removes the entry.
        if (alertResult.OnClose) popup.Close();

        return alertResult;
    }
}

/// <summary>
/// Per-alert state: Opened makes DrawAlert call popup.Open only on the first draw, and SelfOffset
/// shifts the alert from screen centre.
/// </summary>
internal class AlertEntry
{
    public Action<AlertResult2> OnClose;
    public AlertOptions AlertOptions;
    public Vector2 SelfOffset;
    public bool Opened;
}
