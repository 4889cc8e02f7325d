/*
 * Shows a live table of RPC messages with a details pane for the selected one. Recording works by
 * making the client's message log the observer of the RPC endpoint: it starts when the panel is
 * constructed, can be paused and resumed from the toolbar, and stops on dispose. Each frame the
 * log is copied into a local list, which both the table and the message count read. The split view
 * is told whether an entry is selected, and the details side draws only when one is.
 */
using IXDATOR.Client.Diagnostics;
using IXDATOR.Client.Ui.Shared;
using IXDATOR.Core.Rpc;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;

namespace IXDATOR.Client.Ui.Panels;

internal class NetworkMessagesPanel : IPanel, IDisposable
{
    public static string Uri = "fmdf://networkMessages";

    public NetworkMessagesPanel(ClientState clientState)
    {
        _clientState = clientState;
        StartRecording();
    }

    /// <summary>
    /// True only while the endpoint's observer is this exact log instance, so an observer set
    /// elsewhere reads as not recording.
    /// </summary>
    private bool IsRecording => ReferenceEquals(_clientState.RpcEndpoint.Observer, _clientState.MessageLog);

    private void StartRecording()
    {
        _clientState.RpcEndpoint.Observer = _clientState.MessageLog;
    }

    /// <summary>
    /// Clears the observer only while it is still the log, leaving any other observer in place.
    /// </summary>
    private void StopRecording()
    {
        if (IsRecording)
            _clientState.RpcEndpoint.Observer = null;
    }

    public void DrawGui(Gui gui, bool focused)
    {
        // The log is copied into the local list at the start of each frame; the table and count
        // below read only this copy.
        _clientState.MessageLog.CopyTo(_entries);

        using var _ = gui.Node(Size.Expand()).Padding(10).FlowX().Enter();

        // The third argument passes whether an entry is selected; each side is kept at least 100
        // wide.
        var split = ResizableSplit.Horizontal(
            gui,
            ref sideCarSplitState,
            _selected != null,
            new ResizableSplitOptions
            {
                HandleWidth = 10f,
                MinPrimaryWidth = 100f,
                MinSecondaryWidth = 100f,
                ControlledSide = ResizableSplitSide.Secondary,
                HandleColor = Colors.Gray12,
                HandleHoverColor = Colors.HoverBlue,
            });

        using (split.Primary.Gap(5).Enter())
            DrawList(gui);

        split.DrawHandle(gui, ref sideCarSplitState);

        using (split.Secondary.Gap(5).Enter())
        {
            if (_selected != null)
                DrawDetails(gui, _selected);
        }
    }

    private void DrawList(Gui gui)
    {
        {
            // The toolbar sits in its own block so its node is exited before the scroll view is
            // entered.
            using var __ = gui.Node().FlowX().Width(Size.Expand()).Gap(5).Enter();
            if (GuiControls.Button(gui, IsRecording ? "Pause" : "Record"))
            {
                if (IsRecording) StopRecording();
                else StartRecording();
            }
            if (GuiControls.Button(gui, "Clear"))
            {
                _clientState.MessageLog.Clear();
                // The selection is dropped along with the log so the details pane does not keep
                // showing a cleared entry.
                _selected = null;
            }
            gui.DrawText(_entries.Count + " messages");
        }

        using var scrollView = gui.EnterScrollView(gui.Node(Size.Expand()));
        // One extra row for the header; the message column expands while the other four fit their
        // content.
        var table = gui.GetBorderedTable(numRows: _entries.Count + 1, TableBorderStyle.Rows(1),
            Size.Fit, Size.Fit, Size.Expand(), Size.Fit, Size.Fit);

        void DrawCell(int column, int row, string? text)
        {
            using var cell = table.EnterCell(column, row);
            // Clips drawing to the cell's rect so long text does not spill into neighbouring
            // cells.
            gui.SetClipRect(gui.CurrentNode.Rect, false);
            using var _ = gui.Node().Padding(4, 2).Enter();
            gui.DrawText(text);
        }

        table.RowStyle(0).BetweenColumns = true;
        using (table.EnterRow())
        {
            gui.SetTextFont(Fonts.FontMedium);
            DrawCell(0, 0, "Time");
            DrawCell(1, 0, "Dir");
            DrawCell(2, 0, "Message");
            DrawCell(3, 0, "Size");
            DrawCell(4, 0, "Duration");
        }

        for (int i = 0; i < _entries.Count; i++)
        {
            var entry = _entries[i];
            // Row 0 is the header, so entry i is drawn in table row i + 1.
            int row = i + 1;

            using var __ = table.EnterRow();
            // Clicking anywhere on the row selects it; the selection highlight takes precedence
            // over the hover highlight.
            var interactable = gui.CurrentNode.GetInteractable();
            if (interactable.OnClick())
                _selected = entry;

            if (ReferenceEquals(_selected, entry))
                Drawing.DrawBackgroundRect(gui, Colors.BlueHighlightedEntry);
            else if (interactable.OnChildAny(Interactions.Hover))
                Drawing.DrawBackgroundRect(gui, Colors.Gray13);

            // Failed entries are red and unfinished ones gray; an error wins even if the entry is
            // still incomplete.
            if (entry.Error != null)
                gui.SetTextColor(Colors.ErrorRed);
            else if (!entry.IsComplete)
                gui.SetTextColor(Colors.Gray7);

            DrawCell(0, row, entry.TimestampUtc.ToLocalTime().ToString("HH:mm:ss"));
            DrawCell(1, row, entry.IsOutgoing ? "out" : "in");
            DrawCell(2, row, DescribeRow(entry));
            // The size column is the request and response byte counts added together.
            DrawCell(3, row, FormatBytes(entry.RequestBytes + entry.ResponseBytes));
            DrawCell(4, row, entry.IsComplete ? $"{entry.DurationMs:0.0} ms" : "pending");
        }
    }

    /// <summary>
    /// Split ratio starting at half; it lives in a field and is passed by ref so a dragged handle
    /// keeps its position across frames.
    /// </summary>
    private ResizableSplitState sideCarSplitState = new ResizableSplitState(0.5f);

    private static void DrawDetails(Gui gui, RpcMessageEntry entry)
    {
        // Falls back to the trace kind when the method name is empty.
        gui.DrawText(entry.MethodName.Length > 0 ? entry.MethodName : entry.Kind.ToString());
        gui.DrawText($"Kind: {entry.Kind}");
        gui.DrawText($"Time: {entry.TimestampUtc.ToLocalTime():HH:mm:ss.fff}");
        // The request id line is skipped when it is the empty GUID.
        if (entry.RequestId != Guid.Empty)
            gui.DrawText($"RequestId: {entry.RequestId}");
        gui.DrawText("Request: " + FormatBytes(entry.RequestBytes));
        gui.DrawText("Response: " + (entry.ResponseBytes > 0 ? FormatBytes(entry.ResponseBytes) : "-"));
        gui.DrawText("Duration: " + (entry.IsComplete ? $"{entry.DurationMs:0.000} ms" : "pending"));
        if (entry.Error != null)
        {
            gui.SetTextColor(Colors.ErrorRed);
            gui.DrawText("Error: " + entry.Error);
        }

        // Only the size of each argument is shown; a null argument counts as 0 B.
        if (entry.Args is { Length: > 0 } args)
        {
            gui.DrawText("Arguments:");
            for (int i = 0; i < entry.Args.Length; i++)
                gui.DrawText($"  [{i}] {FormatBytes(entry.Args[i]?.Length ?? 0)}");
        }
    }

    /// <summary>
    /// Received notifications and dispatch failures get a marker after the method name; without a
    /// method name the kind is shown instead.
    /// </summary>
    private static string DescribeRow(RpcMessageEntry entry)
    {
        if (entry.MethodName.Length > 0)
        {
            return entry.Kind is RpcTraceKind.NotificationReceived or RpcTraceKind.DispatchFailed
                ? entry.MethodName + " (notification)"
                : entry.MethodName;
        }

        return entry.Kind.ToString();
    }

    /// <summary>
    /// Under 1024 bytes shows whole bytes, otherwise kilobytes with one decimal, e.g. 1536 gives
    /// 1536 / 1024.0 = 1.5 KB.
    /// </summary>
    private static string FormatBytes(int bytes)
    {
        return bytes >= 1024 ? $"{bytes / 1024.0:0.0} KB" : $"{bytes} B";
    }

    public string GetTitle() => "Network Messages";
    public string GetUri() => Uri;

    /// <summary>
    /// Ends recording when the panel goes away, unless another observer has already replaced the
    /// log.
    /// </summary>
    public void Dispose()
    {
        StopRecording();
    }

    /// <summary>
    /// Case-insensitive match on Uri; null lets PanelUri try the next panel kind.
    /// </summary>
    public static IPanel? ConstructFromUri(string uri, ClientState clientState)
    {
        return uri.Equals(Uri, StringComparison.OrdinalIgnoreCase) ? new NetworkMessagesPanel(clientState) : null;
    }

    private readonly ClientState _clientState;
    private readonly List<RpcMessageEntry> _entries = new();
    private RpcMessageEntry? _selected;
}
