/*
 * Draws the active model as draggable boxes joined by lines, beside an editor for the picked
 * entity, and rebuilds all of it on every frame from the draft's current collection. DrawGui draws
 * the toolbar and banners first, then the graph, then the editor. The panel itself keeps only view
 * state: box positions, pan, drag start, selection, split and the last delete refusal. Every edit
 * is a call on the draft. Lists and rectangles are refilled on each pass rather than cached across
 * frames, so undo, redo or discard shows at once.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using IXDATOR.Client.Session;
using IXDATOR.Client.Ui.Shared;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;

namespace IXDATOR.Client.Ui.Panels.ModelGraph;

/// <summary>
/// The active model as a graph: each entity a box with its fields and references, each reference a
/// line between two boxes. The entity picked on the graph is edited beside it. Every edit goes through
/// <see cref="ModelDraft" />, which keeps the undo and redo history and saves the staged edits.
/// </summary>
internal class ModelGraphPanel : IPanel
{
    /// <summary>
    /// The panel's address: GetUri returns it and ConstructFromUri matches it.
    /// </summary>
    public static string Uri = "ixdator://modelgraph";

    /// <summary>
    /// Each box's width, also used as the column step of the default grid (BoxWidth + 60 = 280
    /// pixels).
    /// </summary>
    private const float BoxWidth = 220;

    /// <summary>
    /// Enum.GetValues returns a new array on each call, so the values are read once here for the
    /// reference-type dropdown.
    /// </summary>
    private static readonly RefType[] RefTypes = Enum.GetValues<RefType>();

    private readonly ClientState _clientState;

    /// <summary>Where each box sits on the graph, before the pan; a box not placed yet takes a grid spot.</summary>
    private readonly Dictionary<Guid, Vector2> _positions = new();

    /// <summary>The boxes drawn this pass, which the reference lines join.</summary>
    private readonly Dictionary<Guid, PgRect> _boxRects = new();

    /// <summary>The entities a parent or a reference target is picked from, refilled each frame.</summary>
    private readonly List<EntityDefinition> _entityOptions = new();

    /// <summary>The controls a field or a reference end can be drawn with, refilled for each row.</summary>
    private readonly List<Control> _controlOptions = new();

    /// <summary>
    /// Added to every box's position; only a drag on the background changes it.
    /// </summary>
    private Vector2 _pan;

    /// <summary>The pan, or the dragged box's position, when the drag began.</summary>
    private Vector2 _dragFrom;

    /// <summary>
    /// Guid.Empty when nothing is picked. The entity is looked up by this id on each frame, so the
    /// editor follows whatever the collection holds under it now.
    /// </summary>
    private Guid _selected;

    /// <summary>Why the last entity deletion was refused.</summary>
    private string? _deleteError;

    /// <summary>
    /// Kept across frames so the handle stays where it was dragged.
    /// </summary>
    private ResizableSplitState _splitState = new ResizableSplitState(0.4f);

    public ModelGraphPanel(ClientState clientState)
    {
        _clientState = clientState;
    }

    public void DrawGui(Gui gui, bool focused)
    {
        ModelDraft draft = _clientState.ModelDraft;
        ModelCollection collection = draft.Collection;

        using var _ = gui.Node(Size.Expand()).Padding(10).Gap(8).Enter();
        DrawToolbar(gui, draft);
        // Save stays disabled while this error is set.
        if (draft.Error != null)
            GuiControls.DrawBanner(gui, GuiControls.BannerType.Error, draft.Error);
        // The refusal stays shown until another entity is selected or another delete is tried.
        if (_deleteError != null)
            GuiControls.DrawBanner(gui, GuiControls.BannerType.Warning, _deleteError);

        // A null active key is looked up as an empty string. A missing collection or a failed
        // lookup ends the frame here, after the toolbar, so New entity, Undo and Redo stay
        // reachable.
        if (collection == null || !collection.TryGetModel(_clientState.ActiveModelKey ?? "", out Model model))
        {
            gui.DrawText("There is no model to edit.");
            return;
        }

        // The lookup is on the whole collection, not on the active model, so an entity picked
        // earlier is found by its id alone.
        collection.TryGetById(_selected, out EntityDefinition? selected);

        using var __ = gui.Node(Size.Expand()).FlowX().Enter();
        // The handle sets the editor's width, with at least 200 pixels kept for the graph and 300
        // for the editor.
        var split = ResizableSplit.Horizontal(gui, ref _splitState, selected != null, new ResizableSplitOptions
        {
            HandleWidth = 10f,
            MinPrimaryWidth = 200f,
            MinSecondaryWidth = 300f,
            ControlledSide = ResizableSplitSide.Secondary,
            HandleColor = Colors.Gray12,
            HandleHoverColor = Colors.HoverBlue,
        });

        using (split.Primary.Enter())
            DrawGraph(gui, model);

        split.DrawHandle(gui, ref _splitState);

        using (split.Secondary.Enter())
        {
            if (selected != null)
                DrawEntityEditor(gui, draft, collection, selected);
        }
    }

    private void DrawToolbar(Gui gui, ModelDraft draft)
    {
        using var _ = gui.Node().FlowX().Width(Size.Expand()).Gap(5).ContentAlignY(0.5f).Enter();
        // CreateEntity returns the new entity's id, which is selected at once; Select also clears
        // any delete warning.
        if (GuiControls.Button(gui, "New entity", icon: Icons.Plus))
            Select(draft.CreateEntity("New entity"));
        if (GuiControls.Button(gui, "Undo", disabled: !draft.CanUndo))
            draft.Undo();
        if (GuiControls.Button(gui, "Redo", disabled: !draft.CanRedo))
            draft.Redo();
        // Discard and Save both need unsaved changes and are off while a save runs; Save is also
        // off while the draft reports an error.
        if (GuiControls.Button(gui, "Discard", disabled: !draft.IsDirty || draft.IsSaving))
            draft.Discard();
        if (GuiControls.Button(gui, "Save", primary: true, disabled: !draft.IsDirty || draft.IsSaving || draft.Error != null))
            draft.Save();

        gui.SetTextColor(Colors.Gray6);
        // Saving takes precedence over the unsaved-changes text.
        gui.DrawText(draft.IsSaving ? "Saving..." : draft.IsDirty ? "Unsaved changes" : "No changes");
    }

    private void Select(Guid entityId)
    {
        // Clearing the refusal here keeps a warning about one entity from showing against another.
        _selected = entityId;
        _deleteError = null;
    }

    /// <summary>
    /// The boxes, then the lines of the references between them. The boxes sit one z-index above the
    /// lines, so a line runs from box to box underneath them. Dragging the background pans the graph,
    /// dragging a box moves it.
    /// </summary>
    private void DrawGraph(Gui gui, Model model)
    {
        using var _ = gui.Node(Size.Expand()).Enter();
        // Boxes panned past the graph's edge are clipped here rather than drawn over the editor.
        gui.SetClipRect(gui.CurrentNode.Rect);
        gui.DrawBackgroundRect(Colors.Gray13);
        var background = gui.CurrentNode.GetInteractable();
        // The pan at drag start is kept so each frame sets the pan to start plus total delta. For
        // example, a start of (10, 0) and an accumulated delta of (30, 5) give (40, 5), and
        // per-frame deltas are never summed.
        if (background.OnDragStart())
            _dragFrom = _pan;
        if (background.OnDrag(out var pan))
            _pan = _dragFrom + pan.AccumulatedDragDelta;

        // Cleared first so lines join only boxes drawn in this pass. A reference whose end is not
        // among this model's type definitions has no rectangle and gets no line.
        _boxRects.Clear();
        // The index follows the order of TypeDefinitions and only decides where a box not yet
        // placed goes.
        int index = 0;
        foreach (EntityDefinition entity in model.TypeDefinitions)
            DrawBox(gui, entity, index++);

        foreach (ReferenceDefinition reference in model.References)
        {
            if (_boxRects.TryGetValue(reference.SourceEntity.Id, out PgRect from)
                && _boxRects.TryGetValue(reference.TargetEntity.Id, out PgRect to))
                gui.DrawLine(from.Center, to.Center, Colors.Gray7, 2f);
        }
    }

    private void DrawBox(Gui gui, EntityDefinition entity, int index)
    {
        if (!_positions.TryGetValue(entity.Id, out Vector2 at))
            _positions[entity.Id] = at = new Vector2(20 + index % 4 * (BoxWidth + 60), 20 + index / 4 * 240);

        using var _ = gui.Node().Width(BoxWidth).PositionRelativeToParent().SelfOffset(_pan.X + at.X, _pan.Y + at.Y)
            .Padding(8).Gap(2).Enter();
        // One above the lines, so the lines pass under the boxes.
        gui.SetZIndex(gui.State.ZIndex + 1);
        _boxRects[entity.Id] = gui.CurrentNode.Rect;

        var box = gui.CurrentNode.GetInteractable();
        if (box.OnClick())
            Select(entity.Id);
        // _dragFrom is shared with the background pan and holds the start of whichever drag began
        // last.
        if (box.OnDragStart())
            _dragFrom = at;
        if (box.OnDrag(out var drag))
            _positions[entity.Id] = _dragFrom + drag.AccumulatedDragDelta;

        // The selected box gets a blue stroke 2 wide; the others get a gray stroke 1 wide.
        gui.DrawSdBackgroundRect(6).SolidColor(Colors.White)
            .Stroke(entity.Id == _selected ? Colors.Blue : Colors.BorderGray, entity.Id == _selected ? 2 : 1);

        using (gui.Node().FlowX().Gap(6).ContentAlignY(0.5f).MarginBottom(4).Enter())
        {
            gui.SetTextFont(Fonts.FontMedium);
            gui.DrawText(entity.Name);
            gui.SetTextColor(Colors.Gray6);
            if (entity.IsAbstract)
                gui.DrawText("abstract");
            // The collection's root entity definition is not shown as a parent.
            if (entity.Parent is { } parent && parent != entity.Model!.Collection.RootEntityDefinition)
                gui.DrawText(": " + parent.Name);
        }

        gui.SetTextSize(12);
        // Only the entity's own fields are listed, with an asterisk for mandatory ones.
        foreach (FieldDefinition field in entity.FieldDefinitions)
            gui.DrawText(field.Name + ": " + field.FieldType.Name + (field.IsMandatory ? " *" : ""));

        gui.SetTextColor(Colors.Blue);
        // Multiple reference ends get a [*] after the target's name.
        foreach (ReferenceField end in entity.ReferenceFields)
            gui.DrawText(end.Name + " \u2192 " + end.OtherEntity.Name + (end.RefType == RefType.Multiple ? " [*]" : ""));
    }

    private void DrawEntityEditor(Gui gui, ModelDraft draft, ModelCollection collection, EntityDefinition entity)
    {
        using var scrollView = gui.EnterScrollView(gui.Node(Size.Expand()));
        using var _ = gui.Node().Width(Size.Expand()).Padding(4).Gap(8).Enter();
        // The controls stay visible when the entity's model is not editable, but they are
        // read-only.
        bool editable = draft.IsEditable(entity.Model!);

        var name = gui.DrawLabeledInput("Name", entity.Name, new GuiControls.TextInputOptions { Readonly = !editable });
        if (name.Changed)
            draft.RenameEntity(entity.Id, name.Value);

        var isAbstract = GuiControls.DrawLabeledCheckbox(gui, "Abstract", entity.IsAbstract, !editable);
        if (isAbstract.Changed)
            draft.SetEntityAbstract(entity.Id, isAbstract.Value);

        // An entity cannot inherit from itself or from one that inherits from it.
        _entityOptions.Clear();
        // The list is shared with DrawReferences. Its span is used only inside the dropdown call
        // below, before the list is cleared again.
        foreach (EntityDefinition candidate in collection.EntityDefinitions)
        {
            if (!candidate.IsSubtypeOf(entity))
                _entityOptions.Add(candidate);
        }
        var parent = gui.DrawLabeledDropDown("Parent", entity.Parent, CollectionsMarshal.AsSpan(_entityOptions), e => e.Name,
            new GuiControls.DropDownOptions { AllowNone = true, Readonly = !editable });
        if (parent.Changed)
            draft.SetEntityParent(entity.Id, parent.Value);

        // The icon is stored by name. FindByName maps the stored name back to an icon, and
        // choosing none stores a null name.
        var icon = gui.DrawLabeledValueDropDown("Icon", Icons.FindByName(entity.IconName), Icons.All.AsSpan(), i => i.Name,
            new GuiControls.DropDownOptions { AllowNone = true, Readonly = !editable }, i => i.Glyph);
        if (icon.Changed)
            draft.SetEntityIcon(entity.Id, icon.Value?.Name);

        // The fields that name, identify and give the status of the entity's objects, among its own and inherited ones.
        ReadOnlySpan<FieldDefinition> fields = entity.GetAllFieldDefinitions().AsSpan();
        // One options value serves all three dropdowns; each may be left empty.
        var options = new GuiControls.DropDownOptions { AllowNone = true, Readonly = !editable };
        var displayName = gui.DrawLabeledDropDown("Display name field", entity.DisplayNameField, fields, f => f.Name, options);
        if (displayName.Changed)
            draft.SetEntityDisplayNameField(entity.Id, displayName.Value);
        var identity = gui.DrawLabeledDropDown("Identity field", entity.IdentityField, fields, f => f.Name, options);
        if (identity.Changed)
            draft.SetEntityIdentityField(entity.Id, identity.Value);
        var status = gui.DrawLabeledDropDown("Status field", entity.StatusField, fields, f => f.Name, options);
        if (status.Changed)
            draft.SetEntityStatusField(entity.Id, status.Value);

        // DeleteEntity returns the reason for a refusal, or null on success. On success the
        // selection is dropped, and the return skips drawing fields and references of an entity
        // that is gone.
        if (editable && GuiControls.Button(gui, "Delete entity", icon: Icons.Trash))
        {
            _deleteError = draft.DeleteEntity(entity.Id);
            if (_deleteError == null)
                _selected = Guid.Empty;
            return;
        }

        DrawFields(gui, draft, collection, entity);
        DrawReferences(gui, draft, collection, entity);
    }

    private void DrawFields(Gui gui, ModelDraft draft, ModelCollection collection, EntityDefinition entity)
    {
        gui.DrawFieldLabel("Fields");
        // Fetched once for every row's type dropdown and for the add dropdown below.
        List<FieldType> fieldTypes = draft.FieldTypes();
        foreach (FieldDefinition field in entity.FieldDefinitions)
        {
            // Checked per field, because a field's model may differ from the entity's.
            bool editable = draft.IsEditable(field.Model);
            using (gui.Node().FlowX().Width(Size.Expand()).Gap(6).ContentAlignY(0.5f).Enter())
            {
                var name = gui.TextInput(field.Name, new GuiControls.TextInputOptions { Readonly = !editable, Width = Size.Expand(), MinWidth = 80 });
                if (name.Changed)
                    draft.RenameField(field.Id, name.Value);

                var type = gui.DropDown(field.FieldType, CollectionsMarshal.AsSpan(fieldTypes), t => t.Name,
                    new GuiControls.DropDownOptions { Readonly = !editable, MinWidth = 120 });
                // A null type is ignored, so a field always keeps some type.
                if (type.Changed && type.Value != null)
                    draft.SetFieldType(field.Id, type.Value);

                var mandatory = GuiControls.DrawLabeledCheckbox(gui, "Mandatory", field.IsMandatory, !editable);
                if (mandatory.Changed)
                    draft.SetFieldMandatory(field.Id, mandatory.Value);

                var indexed = GuiControls.DrawLabeledCheckbox(gui, "Indexed", field.IsIndexed, !editable);
                if (indexed.Changed)
                    draft.SetFieldIndexed(field.Id, indexed.Value);

                if (editable && gui.IconButton(Icons.Trash, "Delete field"))
                    draft.DeleteField(field.Id);
            }

            // The field's control among those that draw its type; then the type's options, as its default control
            // edits them, and the chosen control's own.
            ControlChoice choice = field.GetDefaultControl();
            // Only controls that support the field's current type are offered; a null choice is
            // ignored.
            var control = DrawControlChoice(gui, collection, choice.Control, c => c.Supports(field.FieldType), !editable);
            if (control.Changed && control.Value != null)
                draft.SetFieldControl(field, control.Value);
            string? typeData = field.FieldTypeInfo.Data;
            // The type's options are drawn by the type's default control, whatever control the
            // field uses. The call reports a change through its return value and writes the new
            // data to typeData.
            if (field.FieldType.DefaultControl.ControlInstance.DrawFieldTypeDataOptions(gui, field, ref typeData, !editable))
                draft.SetFieldTypeData(field.Id, typeData);
            string? controlData = choice.Data;
            if (choice.Control.ControlInstance.DrawDataOptions(gui, field, ref controlData, !editable))
                draft.SetFieldControlData(field, controlData);
        }

        // Picking a type adds a field of that type, to be named in its row.
        using (gui.Node().FlowX().Gap(6).ContentAlignY(0.5f).Enter())
        {
            gui.DrawText("Add a field of type");
            // With no current value nothing shows as picked, so each pick adds another field named
            // "New field".
            var added = gui.DropDown<FieldType>(null!, CollectionsMarshal.AsSpan(fieldTypes), t => t.Name,
                new GuiControls.DropDownOptions { MinWidth = 120 });
            if (added.Changed && added.Value != null)
                draft.CreateField(entity, "New field", added.Value);
        }
    }

    private void DrawReferences(Gui gui, ModelDraft draft, ModelCollection collection, EntityDefinition entity)
    {
        gui.DrawFieldLabel("References");
        foreach (ReferenceField end in entity.ReferenceFields)
        {
            // As with fields, editability is decided by the model that holds this reference end.
            bool editable = draft.IsEditable(end.Model);
            using (gui.Node().FlowX().Width(Size.Expand()).Gap(6).ContentAlignY(0.5f).Enter())
            {
                var name = gui.TextInput(end.Name, new GuiControls.TextInputOptions { Readonly = !editable, Width = Size.Expand(), MinWidth = 80 });
                // An end is named by its reference's id plus which side it is, since both ends
                // belong to one reference.
                if (name.Changed)
                    draft.RenameReferenceField(end.Reference.Id, end.IsSource, name.Value);

                gui.DrawText("\u2192 " + end.OtherEntity.Name);

                var refType = gui.ValueDropDown(end.RefType, RefTypes, r => r.ToString(),
                    new GuiControls.DropDownOptions { Readonly = !editable, MinWidth = 120 });
                if (refType.Changed)
                    draft.SetReferenceType(end.Reference.Id, end.IsSource, refType.Value);

                // Deleting from either end removes the whole reference.
                if (editable && gui.IconButton(Icons.Trash, "Delete reference"))
                    draft.DeleteReference(end.Reference.Id);
            }

            // The end's control among those that draw its kind of reference, and the control's own options.
            ControlChoice choice = end.GetDefaultControl();
            var control = DrawControlChoice(gui, collection, choice.Control, c => c.Supports(end), !editable);
            if (control.Changed && control.Value != null)
                draft.SetReferenceControl(end, control.Value);
            string? controlData = choice.Data;
            if (choice.Control.ControlInstance.DrawDataOptions(gui, end, ref controlData, !editable))
                draft.SetReferenceControlData(end, controlData);
        }

        // Picking an entity adds a reference from this entity to it.
        _entityOptions.Clear();
        // Refilled with every entity, this one included, so a reference to itself can be picked.
        _entityOptions.AddRange(collection.EntityDefinitions);
        using (gui.Node().FlowX().Gap(6).ContentAlignY(0.5f).Enter())
        {
            gui.DrawText("Add a reference to");
            // As with fields, each pick adds a new reference, and the dropdown shows nothing
            // picked.
            var target = gui.DropDown<EntityDefinition>(null!, CollectionsMarshal.AsSpan(_entityOptions), e => e.Name,
                new GuiControls.DropDownOptions { MinWidth = 120 });
            if (target.Changed && target.Value != null)
                draft.CreateReference(entity, target.Value);
        }
    }

    /// <summary>
    /// Fills the shared control list with the controls that pass the filter and returns the
    /// dropdown's result, listed by key. The list is cleared on the next call, so the span lives
    /// only for this one.
    /// </summary>
    private IXDATOR.Ui.Controls.Control<Control> DrawControlChoice(Gui gui, ModelCollection collection, Control current, Func<Control, bool> supports, bool readOnly)
    {
        _controlOptions.Clear();
        _controlOptions.AddRange(collection.GetAll<Control>().Where(supports));
        using var _ = gui.Node().FlowX().Width(Size.Expand()).Gap(6).ContentAlignY(0.5f).Enter();
        gui.DrawText("Control");
        return gui.DropDown(current, CollectionsMarshal.AsSpan(_controlOptions), c => c.Key,
            new GuiControls.DropDownOptions { Readonly = readOnly, MinWidth = 120 });
    }

    public string GetIcon() => Icons.Graph;

    public string GetTitle() => "Model Graph";

    public string GetUri() => Uri;

    public static IPanel? ConstructFromUri(string uri, ClientState clientState)
    {
        // The match ignores case; any other address gives null.
        return uri.Equals(Uri, StringComparison.OrdinalIgnoreCase) ? new ModelGraphPanel(clientState) : null;
    }
}
