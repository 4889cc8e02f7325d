/*
 * Implements a search panel that is redrawn every frame and keeps its own state in fields between
 * frames. DrawGui resolves the selected entity type, reads shortcuts while focused, then lays out
 * the search bar (type dropdown, full-text input, filter toggle), the optional filter editor, a
 * result count and the result list. The fields selectedTypeId, fulltext, criterions and results
 * are shared by these drawing methods and by ExecuteSearch. ExecuteSearch serializes each
 * criterion's filter and sends one AND query to the server in the background, replacing results
 * when it returns. Removing criteria is deferred with RunAfterFrame because the same list is
 * enumerated while drawing the filter rows.
 */
using System.Runtime.CompilerServices;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Client.Commands;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using IXDATOR.Ui;
using RalnoNia;
using static IXDATOR.Ui.Colors;
using static IXDATOR.Ui.Controls.GuiControls;
using static IXDATOR.Ui.Fonts;
using static IXDATOR.Ui.Icons;

namespace IXDATOR.Client.Ui.Panels;

internal class SearchPanel : IPanel
{
    /// <summary>
    /// Returned by GetUri and matched case-insensitively in ConstructFromUri.
    /// </summary>
    public static string Uri = "ixdator://search";
    private readonly ClientState clientState;
    /// <summary>
    /// Ids from the most recently completed search; empty until a search finishes, so the count
    /// shows "0 results".
    /// </summary>
    private Guid[] results = Array.Empty<Guid>();
    /// <summary>
    /// Keeps its selection across frames; the open-in-new-tab shortcut reads it.
    /// </summary>
    private readonly ObjectList resultList = new();
    /// <summary>
    /// Starts at RootEntity.TypId, which the selector labels "All"; ResolveSelectedType resets it
    /// when the id no longer resolves.
    /// </summary>
    private Guid selectedTypeId;
    /// <summary>
    /// Per-field conditions added through AddCondition; replaced with an empty list whenever the
    /// selected type changes.
    /// </summary>
    private List<FieldCriterion> criterions = [];
    private string fulltext = "";
    private bool showFilters;
    /// <summary>
    /// Set by the FocusSearch shortcut in DrawGui and consumed later in the same frame by
    /// DrawFulltextInput.
    /// </summary>
    private bool focusSearchRequested;
    private const float SearchBarRadius = 4;

    public SearchPanel(ClientState clientState)
    {
        this.clientState = clientState;
        selectedTypeId = RootEntity.TypId;
    }

    /// <summary>
    /// Writes the root id back to selectedTypeId on fallback, so later frames and searches also use
    /// the root type instead of failing on the missing id.
    /// </summary>
    private EntityDefinition ResolveSelectedType()
    {
        var ms = clientState.BaseSession.ModelCollection;
        if (ms.TryGetById(selectedTypeId, out EntityDefinition? t))
            return t;
        selectedTypeId = RootEntity.TypId;
        return ms.GetById<EntityDefinition>(RootEntity.TypId);
    }

    public void DrawGui(Gui gui, bool focused)
    {
        var selectedType = ResolveSelectedType();
        // Passed to resultList.Draw to move the selection; if both next and previous fire in one
        // frame, the later check wins and the value is -1.
        var navDelta = 0;
        if (focused)
        {
            var shortcuts = clientState.Shortcuts;
            if (shortcuts.IsInvoked(gui, ShortcutActions.FocusSearch))
                focusSearchRequested = true;
            if (shortcuts.IsInvoked(gui, ShortcutActions.NextResult))
                navDelta = 1;
            if (shortcuts.IsInvoked(gui, ShortcutActions.PreviousResult))
                navDelta = -1;
            // Requires exactly one selected result, because only that single id is opened.
            if (shortcuts.IsInvoked(gui, ShortcutActions.OpenResultInNewTab) && resultList.Selected.Count == 1)
                ClientData.Open(resultList.Selected.First(), new OpenOptions { Mode = OpenMode.NewTabWithSwitch });
        }

        // Applies to the node the caller is currently in, before the panel enters its own
        // expanding child node.
        gui.CurrentNode.Padding(10);
        gui.CurrentNode.Gap(10);
        using var _1 = gui
            .Node(Size.Expand())
            .Enter();

        using (gui
                   .Node()
                   .Width(Size.Expand())
                   .Gap(10)
                   .Enter())
        {
            using (gui
                       .Node()
                       .Width(Size.Expand())
                       .FlowX()
                       .Gap(5)
                       .Enter())
            {
                DrawSearchBar(gui, selectedType);
                if (GuiControls.Button(gui, "Search"))
                    ExecuteSearch();
            }

            // Criteria still take part in searches while this section is hidden; the toggle only
            // controls visibility.
            if (showFilters)
                DrawFilters(gui, selectedType);
        }

        using (gui
                   .Node()
                   .Width(Size.Expand())
                   .FlowX()
                   .Padding(5)
                   .ContentAlignY(0.5f)
                   .MarginTop(10)
                   .Gap(5)
                   .Enter())
        {
            gui.DrawBackgroundRect(Gray13);
            gui.DrawRect(gui.CurrentNode.Rect.TopCenter, gui.CurrentNode.Rect.Width, 1, Gray11);
            using (gui
                       .Node()
                       .Width(Size.Expand())
                       .Enter())
            {
                gui.SetTextFont(FontSemiBold);
                // Pluralises from the count: 1 gives "1 result", 0 or 2 give "0 results" or "2
                // results".
                gui.DrawText($"{results.Length} result{(results.Length != 1 ? "s" : "")}");
            }

            gui.SetTextColor(Gray4);
            GuiControls.IconButtonText(gui, Open, "Show in big");
        }

        // Draws whatever array results holds at this moment, so a background search that completes
        // shows up on the next frame.
        resultList.Draw(gui, clientState.BaseSession, selectedType, results, navDelta);
    }

    private void DrawSearchBar(Gui gui, EntityDefinition selectedType)
    {
        using (gui
                   .Node()
                   .Width(Size.Expand())
                   .Height(28)
                   .FlowX()
                   .Enter())
        {
            // The white background is drawn before the children and the border after them, so the
            // border lies on top of the selector and input.
            gui
                .DrawSdBackgroundRect(SearchBarRadius)
                .SolidColor(White);
            DrawTypeSelector(gui, selectedType);

            // A one-pixel-wide node that acts as the divider between the type selector and the
            // text input.
            using (gui
                       .Node(1, Size.Expand())
                       .Enter())
            {
                gui.DrawBackgroundRect(Gray11);
            }

            var focused = DrawFulltextInput(gui);
            DrawFilterToggle(gui);

            // A focused input gets a 2-pixel blue border; otherwise the border is 1 pixel gray.
            if (focused)
            {
                gui
                    .DrawSdRect(gui.CurrentNode.Rect, SearchBarRadius)
                    .Stroke(Blue, 2, 0);
            }
            else
            {
                gui
                    .DrawSdRect(gui.CurrentNode.Rect, SearchBarRadius)
                    .Stroke(BorderGray, 1);
            }
        }
    }

    private void DrawTypeSelector(Gui gui, EntityDefinition selectedType)
    {
        using (gui
                   .Node()
                   .Height(Size.Expand())
                   .Gap(6)
                   .PaddingX(9)
                   .FlowX()
                   .ContentAlignY(0.5f)
                   .Enter())
        {
            var node = gui.CurrentNode;
            // Focus is taken on pointer down, and the node also serves as the anchor for the
            // dropdown popup.
            var interactable = node
                .GetInteractable()
                .MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
            var popup = gui.GetPopup();

            if (interactable.OnHover())
            {
                gui
                    .DrawSdBackgroundRect(4, 0, 0, 4)
                    .SolidColor(Gray13);
            }

            // Each interaction toggles the popup, so a second click closes it.
            if (interactable.OnInteract())
            {
                if (popup.IsOpen())
                {
                    popup.Close();
                }
                else
                {
                    popup.Open();
                }
            }

            gui.SetTextSize(13);
            gui.SetTextColor(Gray2);
            gui.DrawText(selectedType.Id == RootEntity.TypId ? "All" : selectedType.Name);
            Icons.DrawIcon(gui, ChevronDown, 10, Gray7);

            // The dropdown writes into this copy; the field is only changed when OptionChanged
            // reports a pick.
            var input = selectedType;
            var hasChanged = true;
            if (GuiControls.DropDownPopUp(gui, popup, node, clientState.BaseSession.ModelCollection.EntityDefinitions.AsSpan(),
                    ref input,
                    ref hasChanged, e => e.Id == RootEntity.TypId ? "All" : e.Name,
                    toIcon: e => e.Icon ?? Icons.Default).OptionChanged)
            {
                // Picking the type that is already selected keeps the criteria; a different type
                // drops them, because they name fields of the previous type.
                if (input.Id != selectedTypeId)
                {
                    selectedTypeId = input.Id;
                    criterions = [];
                }
            }
        }
    }


    private bool DrawFulltextInput(Gui gui)
    {
        using (gui
                   .Node()
                   .Width(Size.Expand())
                   .Height(Size.Expand())
                   .Gap(6)
                   .PaddingX(9)
                   .FlowX()
                   .ContentAlignY(0.5f)
                   .Enter())
        {
            Icons.DrawIcon(gui, Search, 12, Gray7);

            using var _2 = gui
                .Node()
                .Width(Size.Expand())
                .Enter();

            var node = gui.CurrentNode;
            var interactable = node.GetInteractable();

            if (interactable.OnHover()) gui.SetCursor(PgCursor.Text);

            // One-shot request: cleared right after focusing so the input does not steal focus
            // again next frame.
            if (focusSearchRequested)
            {
                interactable.RequestFocus(FocusReason.Navigation);
                focusSearchRequested = false;
            }

            // Only plain Enter while the input has focus runs the search; Enter held with any
            // modifier is ignored here.
            if (interactable.HasFocus()
                && interactable.OnKeyDown(Key.Enter)
                && ShortcutBindings.HeldModifiers(gui) == Modifiers.None)
            {
                ExecuteSearch();
            }

            using (gui.EnterStateScope())
            {
                // Clipping to the node plus no wrapping keeps long queries on a single line inside
                // the bar.
                gui.SetClipRect(node.Rect, false);
                gui.SetTextSize(13);
                gui.SetTextColor(PgColor.Black);
                gui.SetWordWrap(WordWrap.NoWrap);
                fulltext = GuiControls.DrawEditableText2(gui, fulltext, node, interactable,
                    out _);
                // The placeholder shows only when the text is empty and the input is unfocused,
                // vertically centred at the left edge.
                if (fulltext.Length == 0 && !interactable.HasFocus())
                {
                    using (gui
                               .Node()
                               .PositionRelativeToParent(0, 0.5f, 0, 0.5f)
                               .Enter())
                    {
                        gui.SetTextColor(Gray8);
                        gui.DrawText("Search all fields...");
                    }
                }
            }

            // DrawSearchBar uses this to pick the border style.
            return interactable.HasFocus();
        }
    }

    private void DrawFilterToggle(Gui gui)
    {
        using (gui
                   .Node()
                   .Height(Size.Expand())
                   .PaddingX(4)
                   .ContentAlignY(0.5f)
                   .Enter())
        {
            using var _ = gui
                .Node()
                .Height(20)
                .Gap(4)
                .PaddingX(5)
                .FlowX()
                .ContentAlign(0.5f)
                .Enter();

            var interactable = gui.CurrentNode.GetInteractable();
            var hasCriterions = criterions.Count > 0;

            // When criteria exist the button is tinted blue and shows their count; otherwise it is
            // highlighted only on hover or while the filters are open.
            if (hasCriterions)
            {
                gui
                    .DrawSdBackgroundRect(4)
                    .SolidColor(Blue12);
            }
            else
            {
                if (showFilters || interactable.OnHover())
                {
                    gui
                        .DrawSdBackgroundRect(4)
                        .SolidColor(Gray12);
                }
            }

            var filterColor = hasCriterions ? Blue : Gray6;
            Icons.DrawIcon(gui, Filter, 12, filterColor);
            if (hasCriterions)
            {
                gui.SetTextFont(FontSemiBold);
                gui.SetTextSize(12);
                gui.SetTextColor(filterColor);
                gui.DrawText(criterions.Count.ToString());
            }

            // The tooltip text follows the current visibility state.
            gui.AddTooltip(gui.CurrentNode, new Tooltip(showFilters ? "Hide filters" : "Show filters"));

            if (interactable.OnClick())
                showFilters = !showFilters;
        }
    }

    /// <summary>
    /// Captures selectedTypeId, fulltext and criterions when the background search runs; results is
    /// assigned only after the server call returns.
    /// </summary>
    private void ExecuteSearch()
    {
        var ms = clientState.BaseSession.ModelCollection;

        // Each criterion's Filter is converted to FilterData through its field's Search serializer
        // before the query object is built, so the request carries the current editor values.
        foreach (var criterion in criterions)
            criterion.FilterData = ms.GetById<FieldDefinition>(criterion.FieldId).Search.SerializeFilter(criterion.Filter);

        ClientData.RunAsync(async () =>
        {
            // The full-text criterion is always included, even with empty text, and is
            // AND-combined with every field criterion.
            results = await clientState.ServerProcedures.SearchQuery(new SearchQuery
            {
                TypId = selectedTypeId,
                SearchCriterion = new MultiCriterion
                {
                    Type = MultiCriterion.MultiType.And,
                    Criterions = [
                        new FullTextCriterion { Value = fulltext },
                        ..criterions
                    ]
                }
            });
        });
    }

    private void DrawFilters(Gui gui, EntityDefinition selectedType)
    {
        using (gui
                   .Node()
                   .Width(Size.Expand())
                   .Gap(8)
                   .Enter())
        {
            using (gui
                       .Node()
                       .Width(Size.Expand())
                       .Height(20)
                       .Gap(10)
                       .ContentAlignY(0.5f)
                       .FlowX()
                       .Enter())
            {
                using (gui.Node().Enter())
                {
                    gui.SetTextFont(FontSemiBold);
                    gui.SetTextSize(11);
                    gui.SetTextColor(Gray7);
                    gui.DrawText("FILTERS");
                }

                using (gui.Node().Width(Size.Expand()).Height(1).Enter())
                    gui.DrawBackgroundRect(Gray12);

                if (DrawTextLink(gui, "Clear", Gray6, Gray2))
                {
                    // Deferred until after the frame, because the loop below enumerates criterions
                    // this frame and changing a List during foreach throws
                    // InvalidOperationException.
                    clientState.ManagedGui.RunAfterFrame(() => criterions.Clear());
                }
            }

            foreach (var searchCriterion in criterions)
            {
                // Keys this row's widget state on the criterion object's identity hash, so editor
                // state stays with its condition when rows above it are removed.
                using var _3 = gui.EnterDataScope(RuntimeHelpers.GetHashCode(searchCriterion));
                using var _2 = gui
                    .Node()
                    .Width(Size.Expand())
                    .Gap(8)
                    .ContentAlignY(0.5f)
                    .FlowX()
                    .Enter();
                // The field name sits in a fixed 140-unit column, clipped and unwrapped so the
                // filter editors line up.
                var filterField = clientState.BaseSession.ModelCollection.GetById<IField>(searchCriterion.FieldId);
                using (gui
                           .Node()
                           .Width(140)
                           .Enter())
                {
                    gui.SetClipRect(gui.CurrentNode.Rect, false);
                    gui.SetWordWrap(WordWrap.NoWrap);
                    gui.SetTextSize(13);
                    gui.SetTextColor(Gray2);
                    gui.DrawText(filterField.Name);
                }

                // Only FieldDefinition fields get an editor; the field type's default control
                // draws it and edits searchCriterion.Filter.
                if (filterField is FieldDefinition fd)
                {
                    fd.FieldType.DefaultControl
                        .ControlInstance
                        .DrawSearchFilter(gui, fd, searchCriterion.Filter);
                }

                if (GuiControls.IconButton(gui, Cross, new Tooltip("Remove condition")))
                {
                    // Deferred for the same reason as Clear: the list is still being enumerated.
                    clientState.ManagedGui.RunAfterFrame(() => criterions.Remove(searchCriterion));
                }
            }

            using (gui
                       .Node()
                       .Height(24)
                       .Gap(6)
                       .PaddingLeft(8)
                       .FlowX()
                       .ContentAlignY(0.5f)
                       .Enter())
            {
                var interactable = gui.CurrentNode.GetInteractable();
                // Icon and label share one colour, switching to HoverBlue while hovered.
                var c = interactable.OnHover() ? HoverBlue : Blue;
                Icons.DrawIcon(gui, Plus, 12, c);
                gui.SetTextSize(13);
                gui.SetTextColor(c);
                gui.DrawText("Add condition");
                if (interactable.OnHover())
                {
                    gui.SetCursor(PgCursor.Hand);
                }

                if (interactable.OnClick())
                    AddCondition(selectedType);
            }
        }
    }

    /// <summary>
    /// Draws a clickable text label that shows a hand cursor and hoverColor on hover; returns true
    /// on the frame it is clicked.
    /// </summary>
    private static bool DrawTextLink(Gui gui, string text, PgColor color, PgColor hoverColor)
    {
        using var _ = gui.Node().Enter();
        var interactable = gui.CurrentNode.GetInteractable();
        if (interactable.OnHover()) gui.SetCursor(PgCursor.Hand);
        gui.SetTextSize(13);
        gui.SetTextColor(interactable.OnHover() ? hoverColor : color);
        gui.DrawText(text);

        return interactable.OnClick();
    }

    /// <summary>
    /// Opens a field picker in the background and appends the criterion only after the user picks,
    /// so the new row appears in a later frame.
    /// </summary>
    private void AddCondition(EntityDefinition selectedType)
    {
        ClientData.RunAsync(async () =>
        {
            // Computed fields are left out of the choices.
            var fields = selectedType.GetAllFieldDefinitions().Where(x => !x.IsComputed).ToArray();
            var field = await ClientData.PickFromList("Choose field", fields, x => x.Name,
                toIcon: x=> x.TypeIcon);

            criterions.Add(new FieldCriterion
            {
                FieldId = field.Id,
                Filter = field.Search.CreateDefaultFilter()
            });
        });
    }

    public string GetTitle()
    {
        return "Search";
    }

    public string GetUri()
    {
        return Uri;
    }

    public string GetIcon()
    {
        return Search;
    }

    public static IPanel? ConstructFromUri(string uri, ClientState clientState)
    {
        if (string.Equals(uri, Uri, StringComparison.OrdinalIgnoreCase))
            return new SearchPanel(clientState);
        return null;
    }
}
