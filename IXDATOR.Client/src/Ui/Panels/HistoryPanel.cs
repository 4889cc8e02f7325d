/*
 * Lists history commits fetched from the server and shows the changes in the one the user selects.
 * A single pending task loads commits. DrawGui polls that task each frame and either merges
 * finished results into the commit collection shared through ClientState or records an error
 * message. The left side of a resizable split shows the list with Reload and Load more buttons.
 * The right side shows the selected commit's events grouped by object, with a button to open each
 * object that still exists.
 */
using IXDATOR.BaseModel;
using IXDATOR.Client.Ui.Shared;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;
using RalnoNia.Text;
using Icons = IXDATOR.Ui.Icons;

namespace IXDATOR.Client.Ui.Panels;

internal class HistoryPanel : IPanel
{
    private readonly ClientState _clientState;
    /// <summary>
    /// Non-null while a request is in flight; both buttons receive a flag derived from it, and
    /// clearing it after completion lets a new request start.
    /// </summary>
    private Task<HistoryCommit[]>? currentTask;
    private HistoryCommit? selectedCommit;
    private string? loadError;
    /// <summary>
    /// Kept in a field so the split position persists between frames; it is passed by ref to both
    /// the layout call and DrawHandle.
    /// </summary>
    private ResizableSplitState sideCarSplitState = new ResizableSplitState(0.5f, false);

    public HistoryPanel(ClientState clientState)
    {
        _clientState = clientState;
        // The first request asks for 10 commits counted from the current UTC time.
        currentTask = clientState.ServerProcedures.GetCommits(DateTime.UtcNow, 10);
    }

    public void DrawGui(Gui gui, bool focused)
    {
        // Checked at the start of every frame, so results appear on the frame after the task
        // finishes and drawing never waits on the request.
        if (currentTask?.IsCompleted == true)
        {
            if (currentTask.IsCompletedSuccessfully)
            {
                loadError = null;
                var result = currentTask.Result;
                foreach (var commit in result)
                {
                    // Commits are keyed by timestamp, and TryAdd leaves an existing entry in
                    // place, so re-fetched or overlapping commits are not added twice.
                    _clientState.Commits.TryAdd(commit.TimestampUtc, commit);
                }
            }
            else
            {
                // Shows the base exception's message, or a fixed text when the task carries no
                // exception, as happens for a cancelled task.
                loadError = currentTask.Exception?.GetBaseException().Message ?? "Loading commits failed";
            }

            // Reset after both success and failure, so the buttons can issue a new request.
            currentTask = null;
        }

        gui.CurrentNode.Padding(10f);
        using var xFlow = gui.Node(Size.Expand()).FlowX().Enter();
        // Each side keeps at least 100 units of width, and dragging the 10-unit handle resizes the
        // secondary (detail) side.
        var split = ResizableSplit.Horizontal(gui, ref sideCarSplitState, true, new ResizableSplitOptions
        {
            HandleWidth = 10f,
            MinPrimaryWidth = 100f,
            MinSecondaryWidth = 100f,
            ControlledSide = ResizableSplitSide.Secondary,
            HandleColor = Colors.Gray12,
            HandleHoverColor = Colors.HoverBlue
        });
        using (split.Primary.Enter())
        {
            var node = gui.Node(Size.Expand());
            using (var scrollView = gui.EnterScrollView(node))
            {
                // Each step yields a commit index and a row node, which is then given a height of
                // 24 units.
                var iterator = Experimental.GetClippedListIterator(gui, _clientState.Commits.Count);
                foreach (var (clippedListIndex, elementNode) in iterator)
                {
                    using var _ = elementNode.Width(Size.Expand()).ContentAlignY(0.5f).PaddingLeft(4).Height(24).FlowX()
                        .Enter();
                    var interactable = gui.CurrentNode.GetInteractable();
                    // Looked up by position, so the rows follow the ordering of the commit
                    // collection.
                    var commit = _clientState.Commits.GetValueAtIndex(clippedListIndex);
                    if (interactable.OnClick(MouseButtons.Left))
                    {
                        selectedCommit = commit;
                    }

                    if (interactable.OnHover())
                    {
                        gui.DrawSdBackgroundRect(4)
                            .SolidColor(Colors.Gray13);
                    }

                    // The selected row's darker fill is drawn after the hover fill, so the row
                    // stays marked while hovered.
                    if (selectedCommit != null && selectedCommit == commit)
                    {
                        gui.DrawSdBackgroundRect(4)
                            .SolidColor(Colors.Gray11);
                    }

                    gui.DrawText(commit.TimestampUtc.ToString("G"));
                }
            }


            using (gui.Node().Gap(5).FlowX().Enter())
            {
                if (GuiControls.Button(gui, "Reload", false, currentTask != null))
                {
                    // Re-fetches as many commits as are currently shown plus 10; for example, 20
                    // loaded gives a request for 30 counted from now. The list is cleared at once
                    // and refilled when the task completes.
                    currentTask = _clientState.ServerProcedures.GetCommits(DateTime.UtcNow,
                        _clientState.Commits.Count + 10);
                    _clientState.Commits.Clear();
                }

                if (GuiControls.Button(gui, "Load more", false, currentTask != null))
                {
                    // Continues from the timestamp of the first stored commit, or from now when
                    // the list is empty, and fetches 10 more.
                    currentTask = _clientState.ServerProcedures.GetCommits(
                        _clientState.Commits.Count == 0
                            ? DateTime.UtcNow
                            : _clientState.Commits.First().Value
                                .TimestampUtc, 10);
                }

                if (loadError != null)
                {
                    gui.SetTextColor(Colors.ErrorRed);
                    gui.DrawText(loadError);
                }
            }
        }

        split.DrawHandle(gui, ref sideCarSplitState);
        using (split.Secondary.Enter())
        {
            var node = gui.Node(Size.Expand());
            using var scrollView = gui.EnterScrollView(node);
            if (selectedCommit != null)
            {
                gui.DrawText(selectedCommit.TimestampUtc.ToString("G"));
                DrawHorizontalLine(gui);

                foreach (var (objId, events) in selectedCommit.EventsByObject)
                {
                    using (gui.Node().Enter())
                    {
                        gui.DrawText(objId.ToString());
                        // The object may still be loading, so it is resolved every frame, and the
                        // returned state decides between an open button, a not-found note and a
                        // spinner.
                        var (state, obj) = _clientState.ClientObjStore.GetObjByGuid(objId);
                        if (state == Session.State.Found)
                        {
                            if (GuiControls.Button(gui, "Open " + obj.DisplayName, icon: Icons.Open))
                            {
                                // The open mode comes from the modifier keys held at the moment of
                                // the click.
                                _clientState.Workspace.Open(obj, new OpenOptions
                                {
                                    Mode = gui.OpenModeFromModifiers()
                                });
                            }
                        }
                        else if (state == Session.State.NotFound)
                        {
                            gui.DrawText("Obj doesn't exist anymore");
                        }
                        else if (state == Session.State.Loading)
                        {
                            GuiControls.DrawSpinner(gui);
                        }

                        using (gui.Node().Padding(10).Enter())
                        {
                            DrawHorizontalLine(gui);
                            foreach (var e in events)
                            {
                                using (gui.Node().Enter())
                                {
                                    // Any event type not listed here throws, so each new history
                                    // event type needs its own case.
                                    switch (e.Type)
                                    {
                                        case HistoryEventType.ObjCreated:
                                            gui.DrawText("Object created");
                                            gui.DrawText("TypId: " + e.TypId);
                                            break;
                                        case HistoryEventType.ObjDeleted:
                                            gui.DrawText("Obj deleted");
                                            break;
                                        case HistoryEventType.FldChanged:
                                            gui.DrawText("Field changed");
                                            // The colour set before each line makes the old value
                                            // red and the new value green.
                                            gui.SetTextColor(Colors.ErrorRed);
                                            gui.DrawText("Before: " + e.OldValue);
                                            gui.SetTextColor(Colors.Green);
                                            gui.DrawText("After: " + e.NewValue);
                                            break;
                                        case HistoryEventType.AsoAdded:
                                            gui.DrawText("Reference added");
                                            break;
                                        case HistoryEventType.AsoRemoved:
                                            gui.DrawText("Reference deleted");
                                            break;
                                        default:
                                            throw new ArgumentOutOfRangeException();
                                    }
                                }

                                DrawHorizontalLine(gui);
                            }
                        }

                        DrawHorizontalLine(gui);
                    }
                }
            }
        }
    }

    private static void DrawHorizontalLine(Gui gui)
    {
        // A full-width bar 2 units high with 5 units of margin above and below, used to separate
        // commits, objects and events.
        using (gui.Node().Width(Size.Expand()).MarginY(5).Height(2).Enter())
        {
            gui.DrawSdBackgroundRect()
                .SolidColor(Colors.Gray12);
        }
    }

    public string GetTitle()
    {
        return "History";
    }

    public string GetUri()
    {
        return "ixdator://history";
    }

    public static string CreateUri()
    {
        return "ixdator://history";
    }

    /// <summary>
    /// Unlike the demo panel, matching here is exact and case-sensitive; any other URI returns
    /// null.
    /// </summary>
    public static IPanel? ConstructFromUri(string uri, ClientState clientState)
    {
        if (uri == "ixdator://history")
            return new HistoryPanel(clientState);

        return null;
    }
}
