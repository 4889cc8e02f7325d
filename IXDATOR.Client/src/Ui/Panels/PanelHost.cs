/*
 * Draws a panel inside an error boundary: an exception thrown while the panel draws is logged, and
 * the panel is replaced by a message with a Reload button until the user clicks it. The error flag
 * lives in GUI storage under a data scope keyed by the panel's hash code, so each panel keeps its
 * own flag across frames.
 */
using IXDATOR.Data;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;
using PerfTrace = IXDATOR.Data.PerfTrace;

namespace IXDATOR.Client.Ui.Panels;

internal static class PanelHost
{
    public static void Draw(Gui gui, IPanel? panel, bool focused, bool noBackground = false)
    {
        if (panel == null)
        {
            // A null panel still takes up the expanding space.
            using var _ = gui.Node(Size.Expand()).Enter();
            return;
        }

        using var __ = PerfTrace.Systrace.BeginEvent("DrawPanelWithFallback");
        using var ___ = gui.EnterDataScope(panel.GetHashCode());
        ref var errorOccurred = ref gui.Storage.GetBool(false);
        if (errorOccurred)
        {
            using var _ = gui.Node(Size.Expand()).ContentAlign(0.5f).Enter();
            if (!noBackground)
            {
                Drawing.DrawBackgroundRect(gui, Colors.White);
            }

            gui.DrawText("An error occured, the exception was logged");
            if (GuiControls.Button(gui, "Reload"))
            {
                // Reload only clears the flag; the panel draws normally again on the next pass.
                errorOccurred = false;
            }

            return;
        }

        try
        {
            using var _ = gui.Node(Size.Expand()).Enter();
            if (!noBackground)
            {
                Drawing.DrawBackgroundRect(gui, Colors.White);
            }

            panel.DrawGui(gui, focused);
        }
        catch (Exception e)
        {
            Logging.LogException(e);
            errorOccurred = true;
            // Requests another GUI pass so the fallback view gets drawn.
            gui.RequestPass("Error in panel");
        }
    }
}
