/*
 * Lists the recent change history of one object: up to 30 commits are requested from the host and
 * the pending task is stored per object Id. Each frame checks that task, drawing a loading or
 * error message until it finishes. Once it succeeds, each commit that holds events for this object
 * is drawn with its local time and its events. Field changes show the field name and the old and
 * new values; any other event shows only its type name.
 */
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using static IXDATOR.Ui.Host.ClientData;
using RalnoNia;

namespace IXDATOR.BaseModel.Ui.Controls;

internal class HistoryWidget : IControl
{
    private const int Count = 30;
    /// <summary>
    /// Cached history requests by object Id; a request is made only the first time an object is
    /// drawn, and its task is reused every frame after that.
    /// </summary>
    private readonly Dictionary<Guid, Task<HistoryCommit[]>> _fetches = [];

    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        if (!_fetches.TryGetValue(objId, out var fetch))
        {
            fetch = Host.GetObjectHistory(objId, Count);
            _fetches[objId] = fetch;
        }

        using (gui.Node(Size.Expand(), Size.Fit).MinHeight(context.AvailableHeight).Gap(1).Enter())
        {
            gui.SetTextSize(12);

            if (!fetch.IsCompleted)
            {
                gui.DrawText("Loading history...");
                return ControlResult.Unchanged;
            }

            // A task that faulted or was cancelled stays in the cache, so this message remains for
            // that object.
            if (!fetch.IsCompletedSuccessfully)
            {
                gui.DrawText("History could not be loaded");
                return ControlResult.Unchanged;
            }

            foreach (var commit in fetch.Result)
            {
                // Skips commits that only touched other objects.
                if (!commit.EventsByObject.TryGetValue(objId, out var events)) continue;
                DrawCommit(gui, session, commit, events);
            }
        }

        return ControlResult.Unchanged;
    }

    private static void DrawCommit(Gui gui, DbSession session, HistoryCommit commit, List<HistoryEvent> events)
    {
        using (gui.Node(Size.Expand(), Size.Fit).PaddingX(6).PaddingY(4).Gap(2).Enter())
        {
            if (gui.CurrentNode.GetInteractable().OnHover())
                gui.DrawSdBackgroundRect(3).SolidColor(Colors.Gray13);

            using (gui.Node(Size.Expand(), Size.Fit).Enter())
            {
                gui.SetTextColor(Colors.Gray7);
                // The stored UTC timestamp is converted to the local time zone before it is
                // formatted.
                gui.DrawText(commit.TimestampUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm"));
            }

            foreach (var historyEvent in events)
                DrawEvent(gui, session, historyEvent);
        }
    }

    private static void DrawEvent(Gui gui, DbSession session, HistoryEvent historyEvent)
    {
        using (gui.Node(Size.Expand(), Size.Fit).FlowX().Gap(6).Enter())
        {
            gui.SetTextColor(Colors.Gray3);

            if (historyEvent.Type != HistoryEventType.FldChanged)
            {
                gui.DrawText(historyEvent.Type.ToString());
                return;
            }

            // Falls back to the field Id text when the field is not found in the current model.
            var fieldName = session.ModelCollection.TryGetById<IField>(historyEvent.FldId, out var field)
                ? field.Name
                : historyEvent.FldId.ToString();
            gui.DrawText(fieldName);

            using (gui.Node().FlowX().Gap(6).Enter())
            {
                gui.SetTextColor(Colors.Gray7);
                gui.DrawText(historyEvent.OldValue);
                gui.DrawIcon(Icons.ChevronRight, 9);
                gui.DrawText(historyEvent.NewValue);
            }
        }
    }
}
