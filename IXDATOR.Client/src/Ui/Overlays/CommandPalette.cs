/*
 * Shows a searchable command palette whose searches form a stack of nested contexts. Open and
 * OpenSearchDefinition only set a flag or push a context; Handle, called every frame, opens the
 * popup, animates scale and opacity in and out, and once a close has played out cancels every
 * context where nothing ran and resets the stack to one root search. DrawCommandPalette draws a
 * breadcrumb of context titles, the filter input and the result list of the topmost context,
 * handles keys and clicks, and returns a CloseOption that Handle applies. A command that pushes
 * another search definition keeps the palette open, because ExecuteCommand checks whether the
 * topmost context changed.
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

internal class CommandPalette
{
    private readonly ClientState _clientState;
    /// <summary>
    /// Runs from 0 to 1; it eases toward 1 while open and toward 0 while closing, and drives scale
    /// and opacity.
    /// </summary>
    private float tOpenAnimation;
    /// <summary>
    /// Never empty: index 0 is always the root search, and only the last entry takes input.
    /// </summary>
    private List<CommandPaletteCtx> contexts;
    private bool isClosing;

    /// <summary>
    /// Open only sets this flag; the popup is opened inside Handle, within its data and state
    /// scopes.
    /// </summary>
    private bool shouldOpen;
    private bool isOpen;

    public CommandPalette(ClientState clientState)
    {
        _clientState = clientState;
        contexts = [new CommandPaletteCtx(new RootSearchDefinition(clientState))];
    }

    public void Open()
    {
        shouldOpen = true;
    }

    public void Close()
    {
        isClosing = true;
    }

    public void Handle(Gui gui)
    {
        using var _2 = PerfTrace.Systrace.BeginEvent(nameof(CommandPalette));
        using var idScope = gui.EnterDataScope("commandPalette");
        using var stateScope = gui.EnterStateScope();
        var popup = gui.GetPopup();
        // Reopening during a close clears isClosing and restarts the animation from 0.
        if (shouldOpen)
        {
            isOpen = true;
            isClosing = false;
            tOpenAnimation = 0;
            shouldOpen = false;
            popup.Open();
        }

        if (!isOpen) return;

        // If the popup was closed from outside, such as a click outside it, the closing animation
        // starts instead of vanishing at once.
        if (isClosing)
            popup.Close();
        else if (!popup.IsOpen())
            isClosing = true;

        if (isClosing)
        {
            gui.SmoothLerp(ref tOpenAnimation, 0, 40);

            // The popup keeps drawing while fading; at 0.2 the scale is already 0.84, and below
            // that the palette is torn down.
            if (tOpenAnimation <= 0.2f)
            {
                isClosing = false;
                isOpen = false;
                // Contexts that ran a command are not cancelled; a fresh root replaces the whole
                // stack so the next open starts clean.
                foreach (var ctx in contexts) Cancel(ctx);
                contexts = [new CommandPaletteCtx(new RootSearchDefinition(_clientState))];
                return;
            }
        }
        else
        {
            gui.SmoothLerp(ref tOpenAnimation, 1, 20);
        }

        gui.SetZIndex(ref ZIndexes.Menu);
        gui.BlockInputBehindPopup();

        // Escape is the palette's own: it leaves the topmost nested search.
        using var _ = popup.Enter(PopupPlacement.OnScreen(0.5f, 0, 0.5f, 0).Offset(0, 80),
            Size.Fit, Size.Fit, PopupBehavior.CloseOnClickOutside);
        // MaxHeight leaves 160 pixels of screen, matching the 80-pixel top offset on each side.
        gui.CurrentNode
            .MinWidth(Size.Pixels(800))
            .MinHeight(Size.Pixels(300))
            .MaxHeight(gui.Rect.Height - 160);
        // Scale runs from 0.8 to 1 about the centre, e.g. t = 0.5 gives 0.9 scale and half
        // opacity; at exactly 0 or 1 nothing is applied.
        if (tOpenAnimation > 0 && tOpenAnimation < 1)
        {
            gui.SetScale(tOpenAnimation * 0.2f + 0.8f, gui.CurrentNode.Rect.Center);
            gui.SetBlendColor(new PgColor(1, 1, 1, tOpenAnimation));
        }

        var popupContentInteractable = gui.CurrentNode.GetInteractable();

        var closeOption = DrawCommandPalette(gui, contexts, popupContentInteractable);

        switch (closeOption)
        {
            case CloseOption.CloseTopmost:
            {
                // Only a nested context is popped, and it is cancelled first; closing the root
                // starts closing the palette.
                if (contexts.Count > 1)
                {
                    Cancel(contexts.Last());
                    contexts.Remove(contexts.Last());
                }
                else
                {
                    isClosing = true;
                }

                break;
            }

            case CloseOption.CloseEverything:

                isClosing = true;
                break;

            case CloseOption.DontClose:
            default:
                break;
        }
    }

    /// <summary>
    /// Pushes the definition above the current contexts, so the breadcrumb grows and Escape returns
    /// to the previous search.
    /// </summary>
    public void OpenSearchDefinition(SearchDefinition sd, bool asRoot = false)
    {
        contexts.Add(new CommandPaletteCtx(sd));
        Open();
    }

    /// <summary>
    /// OnCancelled is called only for a context in which no command was executed.
    /// </summary>
    private static void Cancel(CommandPaletteCtx ctx)
    {
        if (!ctx.wasExecuted) ctx.SearchDefinition.OnCancelled();
    }


    public enum CloseOption
    {
        CloseTopmost,
        CloseEverything,
        DontClose,
    }

    private static CloseOption DrawCommandPalette(
        Gui gui,
        List<CommandPaletteCtx> contexts,
        Interactable popupContentInteractable)
    {
        var ctx = contexts.Last();
        var closeOption = CloseOption.DontClose;
        using (gui.Node().Width(Size.Expand()).MinHeight(Size.Expand()).MaxHeight(Size.Expand()).Padding(11).Enter())
        {
            gui.DrawSdRect(gui.CurrentNode.Rect.Expand(0, 0, 0, -15), 8)
                .OuterShadow(Colors.Gray12, new Vector2(0, 20), 20);
            gui.DrawSdBackgroundRect(8).SolidColor(Colors.White).Stroke(Colors.BorderGray);

            using (gui.Node().Width(Size.Expand()).ContentAlignY(0.5f).Height(22).GapX(5).FlowX().Enter())
            {
                // Keying the scope by the context's hash gives each nested search its own input
                // state.
                using (gui.EnterDataScope(ctx.GetHashCode()))
                {
                    gui.DrawIcon(Icons.Home);

                    if (contexts.Count != 1)
                    {
                        // Starts at 1 because the root context is shown as the home icon.
                        for (var i = 1; i < contexts.Count; i++)
                        {
                            var context = contexts[i];
                            gui.DrawIcon(Icons.ChevronRight, 10);
                            using (gui.Node().Padding(5, 3).Enter())
                            {
                                gui.DrawSdBackgroundRect(4).SolidColor(Colors.Gray12);
                                gui.DrawText(context.SearchDefinition.Title);
                            }
                        }
                    }

                    gui.DrawIcon(Icons.ChevronRight, 10);

                    gui.SetWordWrap(WordWrap.NoWrap);

                    var searchEntryInteractable = gui.CurrentNode.GetInteractable("command palette input")
                        .SetParent(popupContentInteractable);
                    var codeEditorInteractable = searchEntryInteractable
                        .MakeFocusable(Interactions.None, FocusReason.Interact);

                    // The input takes focus whenever its focus scope is active, so typing always
                    // reaches the filter.
                    if (gui.State.CurrentFocusNavigationScope.IsActive())
                        codeEditorInteractable.RequestFocus(FocusReason.Interact);

                    // Escape, or Ctrl+Backspace with an empty filter, pops one level;
                    // Ctrl+Backspace with text left deletes text instead.
                    if (codeEditorInteractable.OnKeyDown(Key.Escape))
                        closeOption = CloseOption.CloseTopmost;
                    else if (codeEditorInteractable.OnControlHold() &&
                             codeEditorInteractable.OnKeyDown(Key.Backspace) && ctx.filterString == "")
                        closeOption = CloseOption.CloseTopmost;
                    
                    ctx.filterString = gui.DrawEditableText2(ctx.filterString,
                        gui.CurrentNode, codeEditorInteractable, out _,
                        Interactions.PointerDown, false, true, false, false);

                    // Results are fetched every frame; the filtered array is rebuilt only on the
                    // first frame, when the hash changes, or when the definition asks for local
                    // filtering.
                    var searchResults = ctx.SearchDefinition.GetSearchResults(ctx.filterString);

                    if (ctx.filteredSearchResults == null || ctx.resultHash != searchResults.Hash ||
                        searchResults.NeedsFilterAndSorting)
                    {
                        ctx.resultHash = searchResults.Hash;
                        ctx.isLoading = searchResults.IsLoading;

                        if (searchResults.NeedsFilterAndSorting)
                        {
                            // Case-insensitive substring match in the current culture, e.g. filter
                            // "op" keeps "Open File".
                            ctx.filteredSearchResults = searchResults.Results
                                .Where(x => x.Text
                                    .Contains(ctx.filterString, StringComparison.CurrentCultureIgnoreCase)).ToArray();
                        }
                        else
                        {
                            ctx.filteredSearchResults = searchResults.Results;
                        }
                    }


                    // Clamped here because selectedEntry is only re-clamped further down this
                    // frame and may exceed a result list that just shrank.
                    if (ctx.filteredSearchResults.Length > 0 && codeEditorInteractable.OnKeyDown(Key.Enter))
                    {
                        var command = ctx.filteredSearchResults[
                            Math.Clamp(ctx.selectedEntry, 0, ctx.filteredSearchResults.Length - 1)];
                        return ExecuteCommand(contexts, ctx.SearchDefinition, command)
                            ? CloseOption.CloseEverything
                            : CloseOption.DontClose;
                    }

                    gui.Node().Width(Size.Expand());

                    ctx.SearchDefinition.DrawCustomUi(gui);
                }
            }

            // Arrow keys are read from global input with key repeat, so holding a key keeps moving
            // the selection.
            if (gui.Input.OnKeyDownWithRepeat(Key.ArrowDown))
                ctx.selectedEntry += 1;
            else if (gui.Input.OnKeyDownWithRepeat(Key.ArrowUp))
                ctx.selectedEntry -= 1;


            // For example, with 5 results an index of 7 becomes 4 and -1 becomes 0.
            if (ctx.filteredSearchResults.Length == 0)
                ctx.selectedEntry = 0;
            else
                ctx.selectedEntry = Math.Clamp(ctx.selectedEntry, 0, ctx.filteredSearchResults.Length - 1);

            using (gui.Node().Width(Size.Expand()).MarginY(4).Height(1).Enter())
            {
                gui.DrawBackgroundRect(Colors.Gray12);
            }

            var outNode = gui.Node().Width(Size.Expand()).MaxHeight(Size.Expand());

            using (var sv = gui.EnterScrollView(outNode, new ScrollViewArgs
                   {
                       VerticalBarVisibility = ScrollBarVisibility.Auto,
                       HorizontalBarVisibility = ScrollBarVisibility.Never,
                   }))
            {
                // The clip rect is set while the negated scroll translation is applied, and the
                // opposite translation right after cancels it for the list items.
                gui.SetTranslation(-sv.ScrollView.CurrentScrollPosition);

                gui.SetClipRect(outNode.Rect.HorizontalPadding(-10), true);
                gui.SetTranslation(sv.ScrollView.CurrentScrollPosition);

                if (sv.ScrollView.IsContentOverflowing())
                {
                    // offset to make space for the scrollBar width
                    outNode.PaddingRight(17);
                }

                // The loading text shows only while there are no results yet; partial results are
                // listed instead.
                if (ctx.filteredSearchResults.Length == 0 && ctx.isLoading)
                {
                    gui.DrawText("Loading...");
                }

                for (var index = 0; index < ctx.filteredSearchResults.Length; index++)
                {
                    var command = ctx.filteredSearchResults[index];
                    using (gui.Node().MinWidth(Size.Expand()).PaddingY(3).ContentAlignY(0.5f).GapX(5).FlowX().Enter())
                    {
                        // A click runs the command and returns at once, so the remaining rows are
                        // not drawn this frame.
                        if (gui.CurrentNode.GetInteractable("list item").OnClick())
                        {
                            return ExecuteCommand(contexts, ctx.SearchDefinition, command)
                                ? CloseOption.CloseEverything
                                : CloseOption.DontClose;
                        }

                        if (index == ctx.selectedEntry)
                            gui.DrawSdRect(gui.CurrentNode.Rect.Expand(5, 0), 4).SolidColor(Colors.BlueHighlightedEntry);

                        gui.DrawIcon(command.Icon, 12);
                        gui.DrawText(command.Text);
                        gui.Node().Width(Size.Expand());
                        gui.DrawShortcut(command.Shortcut);
                    }
                }
            }
        }

        return closeOption;
    }

    /// <summary>
    /// Marks the context that was topmost before the command as executed, so it is never cancelled.
    /// It returns true when the command left the same definition on top, which closes everything; a
    /// command that pushed a new definition gets false, and the palette stays open on it.
    /// </summary>
    private static bool ExecuteCommand(List<CommandPaletteCtx> contexts, SearchDefinition searchDefinition,
        SearchResult command)
    {
        contexts.Last().wasExecuted = true;
        command.Execute();
        if (contexts.Last().SearchDefinition == searchDefinition) return true;
        return false;
    }
}

/// <summary>
/// Hash lets the palette skip re-filtering while results are unchanged; NeedsFilterAndSorting asks
/// the palette to filter the results locally by text.
/// </summary>
internal class SearchResults
{
    /// <summary>
    /// Shared instance with no results and IsLoading set, which makes the palette show
    /// "Loading...".
    /// </summary>
    public static SearchResults Loading = new SearchResults
    {
        Results = [],
        NeedsFilterAndSorting = false,
        IsLoading = true,
        Hash = -1,
    };

    public required int Hash;

    public SearchResult[] Results;

    public bool NeedsFilterAndSorting;
    public bool IsLoading;
}
