/*
 * Draws an interactive tree of objects each frame and lets the user select, expand, edit, drag and
 * drop them. Draw starts from the owner object's reference field, and DrawObjs recurses
 * depth-first through each object's matching tree reference, adding one Row per drawn entry. After
 * the rows are drawn, keyboard handling moves the selection through that list. Selection, expanded
 * ids and any active inline edit are kept in fields across frames; rows, the ancestor path and
 * dropValid are rebuilt on every Draw. Drag and drop moves an object by unlinking it from its old
 * parent field and linking it under the new parent.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;
using RalnoNia.Internal;

namespace IXDATOR.BaseModel.Ui.Controls;

// Tree control. It lists the objects of a reference field and expands each object through the
// first of the tree definition's references that its entity has.
public class TreeView
{
	/// <summary>
	/// Ids of objects the user has opened, kept across frames. SetOpen adds an id only when it is
	/// absent, so each id appears at most once.
	/// </summary>
	private readonly List<Guid> extended = new();
	/// <summary>
	/// Rows drawn in the current frame, in display order. Arrow keys move by index through this
	/// list, so it must match the visual order.
	/// </summary>
	private readonly List<Row> rows = new();
	private const float RowHeight = 24f;
	private const float IndentWidth = 20f;
	private const string PinScope = "Tree";
	private const float TitleBarHeight = 30f;
	private const string DragTag = "ixdator-tree-node";
	/// <summary>
	/// Guid.Empty means nothing is selected, and IndexOf then returns -1.
	/// </summary>
	private Guid selected;
	/// <summary>
	/// Cache key for ResolveTree. optionsRead tells a cached null apart from never having read
	/// anything.
	/// </summary>
	private string? optionsData;
	private TreeDefinition? tree;
	private bool optionsRead;
	// Keyboard and mouse interactions are taken from the same interactable.
	private Interactable treeActable;
	// Ancestors of the row being rendered. It stops cycles from expanding endlessly and prevents dropping
	// an object below one of its own descendants.
	private readonly List<Guid> path = new();
	// Reused during drag and drop to show whether the hovered target can accept the object.
	private bool dropValid;
	// Temporary editor of a newly created object. It is null unless such an editor is active.
	private InlineEdit? inlineEdit;
	// Set on the frame a temporary editor begins so RalnoNia focuses the field when it exists.
	private bool inlineEditNeedsFocus;

	/// <summary>
	/// Returns the cached definition when data equals the last string seen, including a cached null
	/// result. The cache is keyed only by data, so the collection is consulted only when the string
	/// changes.
	/// </summary>
	internal TreeDefinition? ResolveTree(ModelCollection collection, string? data)
	{
		if (optionsRead && data == optionsData)
			return tree;
		optionsData = data;
		optionsRead = true;
		tree = ReadTree(collection, data);
		return tree;
	}

	/// <summary>
	/// Returns null for null or empty data, malformed JSON, or a missing or empty key. Only
	/// JsonException is caught here.
	/// </summary>
	internal static TreeDefinition? ReadTree(ModelCollection collection, string? data)
	{
		if (string.IsNullOrEmpty(data))
			return null;
		try
		{
			var opts = JsonSerializer.Deserialize<TreeOptions>(data);
			var key = opts?.Tree.Key;
			if (key is not null && key.Length > 0)
				return collection.GetByKey<TreeDefinition>(key);
		}
		catch (JsonException) { }
		return null;
	}

	/// <summary>
	/// Writes only the definition's full key, in the shape that ReadTree reads back.
	/// </summary>
	internal static string WriteTree(TreeDefinition value) =>
		JsonSerializer.Serialize(new TreeOptions(new ModelItemRef<TreeDefinition>(value.FullKey)));

	/// <summary>
	/// Snapshot of one visible row. HasChildren comes from the child count, and IsOpen is the open
	/// state before any click on that row in the same frame.
	/// </summary>
	private readonly struct Row(Guid objId, Guid parentObjId, bool hasChildren, bool isOpen)
	{
		public readonly Guid ObjId = objId, ParentObjId = parentObjId;
		public readonly bool HasChildren = hasChildren, IsOpen = isOpen;
	}

	/// <summary>
	/// minHeight covers the title bar as well, so the body's minimum is minHeight minus 30, clamped
	/// at zero. For example, 100 gives 70 and 20 gives 0.
	/// </summary>
	public void Draw(Gui gui, DbSession session, TreeDefinition treeDefinition, Guid ownerObjId,
		ReferenceField ownerField, float minHeight)
	{
		rows.Clear();
		path.Clear();
		dropValid = false;
		using (gui.Node(Size.Expand(), Size.Fit).Enter())
		{
			gui.DrawSdBackgroundRect(4f).SolidColor(Colors.White);
			DrawTitleBar(gui, ownerField.Name);
			using (gui.Node(Size.Expand(), Size.Fit).MinHeight(Math.Max(0f, minHeight - TitleBarHeight))
				.PaddingY(4f).Enter())
			{
				var bodyNode = gui.CurrentNode;
				// Assigned before any row is drawn, because TakeFocusOnPointerDown in each row
				// focuses this interactable.
				treeActable = bodyNode.GetInteractable().MakeFocusable(default, FocusReason.Navigation);
				TakeFocusOnPointerDown(gui, treeActable);
				// The child spans are allocated from this scratch arena and live only until the
				// scope ends. Nested levels use the same arena.
				using (var scratch = session.Arena.Scope())
				{
					DrawObjs(gui, session, session.GetAsoValues(ownerObjId, ownerField.Id, scratch.Arena), ownerObjId,
						ownerField.Id, ownerField.OtherReferenceField, treeDefinition, 0, scratch.Arena);
				}
				// Dropping on the body rather than on a row makes the object a top-level entry of
				// the owner field.
				if (gui.DragAndDrop.HasActivePayload<DragPayload>((TagId)DragTag) && treeActable.OnHover())
					HandleRootDrop(gui, session, bodyNode, ownerObjId, ownerField);
				// Right-click on empty body space opens the menu of the listed collection.
				if (treeActable.OnContextClick())
				{
					selected = Guid.Empty;
					OpenBackgroundMenu(gui, session, ownerObjId, ownerField);
				}
				// Keyboard shortcuts are honored when the tree itself or one of its children is focused.
				if (inlineEdit is null && (treeActable.HasFocus() || treeActable.OnChildAny(Interactions.HasFocus)))
					HandleKeyboard(gui, treeActable);
			}
			gui.DrawSdBackgroundRect(4f).Stroke(Colors.BorderGray, 1f);
		}
		// The ghost and the move cursor are shown only while a tree drag payload is active.
		if (!gui.DragAndDrop.HasActivePayload<DragPayload>((TagId)DragTag))
			return;
		gui.SetCursor(PgCursor.Move);
		DrawDragGhost(gui, session);
	}

	// Header with the field name, a New button and search and more buttons.
	private static void DrawTitleBar(Gui gui, string title)
	{
		using var bar = gui.Node(Size.Expand(), TitleBarHeight).FlowX().PaddingX(8f).Gap(4f)
			.ContentAlignY(0.5f).Enter();
		var rect = gui.CurrentNode.Rect;
		// One-pixel separator along the bottom edge of the bar.
		gui.DrawRect(rect.X, rect.Bottom - 1f, rect.Width, 1f, Colors.Gray12);
		gui.SetTextFont(Fonts.FontMedium);
		gui.DrawText(title);
		gui.SetTextFont(Fonts.FontRegular);
		// Empty expanding node that pushes the buttons to the right edge.
		using (gui.Node(Size.Expand(), Size.Fit).Enter())
		{
		}
		DrawNewButton(gui);
		gui.IconButton(Icons.Search, new Tooltip("Search"), 22f);
		gui.IconButton(Icons.ThreeDots, default, 22f);
	}

	private static void DrawNewButton(Gui gui)
	{
		using var button = gui.Node(Size.Fit, 22f).FlowX().PaddingX(7f).Gap(4f).ContentAlignY(0.5f)
			.Enter();
		var actable = gui.CurrentNode.GetInteractable();
		// A held button gets the darker Gray11 background, a hovered one Gray12.
		if (actable.OnHold(MouseButtons.Left))
			gui.DrawSdBackgroundRect(3f).SolidColor(Colors.Gray11);
		else if (actable.OnHover())
			gui.DrawSdBackgroundRect(3f).SolidColor(Colors.Gray12);
		gui.SetTextColor(Colors.Gray4);
		gui.DrawIcon(Icons.Plus, 12f);
		gui.DrawText("New");
		gui.DrawIcon(Icons.ChevronDown, 10f);
	}

	/// <summary>
	/// A press on any row or on the body focuses the whole tree, and only when the current focus
	/// navigation scope is active.
	/// </summary>
	private void TakeFocusOnPointerDown(Gui gui, Interactable actable)
	{
		if (!actable.OnPointerDown(MouseButtons.Left) || !gui.State.CurrentFocusNavigationScope.IsActive())
			return;
		treeActable!.RequestFocus(FocusReason.Navigation);
	}

	/// <summary>
	/// index is -1 when nothing is selected or the selected row is hidden. In that case ArrowDown
	/// selects row 0, and ArrowUp tries -2, which Select ignores. All keys in one frame start from
	/// the same index.
	/// </summary>
	private void HandleKeyboard(Gui gui, Interactable treeActable)
	{
		int index = IndexOf(rows, selected);
		if (treeActable.OnKeyDownWithRepeat(Key.ArrowDown, KeyPropagationSettings.PassThrough))
			Select(gui, index + 1);
		if (treeActable.OnKeyDownWithRepeat(Key.ArrowUp, KeyPropagationSettings.PassThrough))
			Select(gui, index - 1);
		if (treeActable.OnKeyDownWithRepeat(Key.ArrowRight, KeyPropagationSettings.PassThrough) && index >= 0)
		{
			if (rows[index].HasChildren && !rows[index].IsOpen)
				SetOpen(gui, selected, true);
			else
				Select(gui, index + 1);
		}
		if (treeActable.OnKeyDownWithRepeat(Key.ArrowLeft, KeyPropagationSettings.PassThrough) && index >= 0)
		{
			// ArrowLeft on a closed row jumps to its parent's row. A top-level row's parent is the
			// owner, which has no row, so IndexOf gives -1 and nothing changes.
			if (rows[index].IsOpen)
				SetOpen(gui, selected, false);
			else
				Select(gui, IndexOf(rows, rows[index].ParentObjId));
		}
		if (treeActable.OnKeyDown(Key.Enter, KeyPropagationSettings.PassThrough) && index >= 0
			&& rows[index].HasChildren)
			SetOpen(gui, selected, !rows[index].IsOpen);
	}

	/// <summary>
	/// Ignores indexes out of range and the row that is already selected. Otherwise it requests
	/// another pass so the highlight moves.
	/// </summary>
	private void Select(Gui gui, int index)
	{
		if (index < 0 || index >= rows.Count || rows[index].ObjId == selected)
			return;
		selected = rows[index].ObjId;
		gui.RequestPass("tree selection changed");
	}

	/// <summary>
	/// Linear scan that returns the first match. The same object can appear under several parents,
	/// and then the topmost row wins.
	/// </summary>
	private int IndexOf(List<Row> myRows, Guid obj)
	{
		for (int i = 0; i < myRows.Count; i++)
			if (myRows[i].ObjId == obj)
				return i;
		return -1;
	}

	/// <summary>
	/// Depth-first, so each row is added before its children. This keeps rows in the same order as
	/// the screen.
	/// </summary>
	private void DrawObjs(Gui gui, DbSession session, Span<Guid> objs, Guid parentObjId, Guid parentFldId,
		ReferenceField fieldPointingUp, TreeDefinition treeDefinition, int indentation, Arena arena)
	{
		foreach (var obj in objs)
		{
			// An object already on the ancestor path is drawn but not expanded. For A → B → A, the
			// inner A is a row without children.
			bool open = IsExtended(obj) && !Contains(path, obj);
			var reference = GetRelevantReference(session, obj, treeDefinition);
			int childCount = reference is null ? 0 : session.GetAsoCount(obj, reference.Id);
			rows.Add(new Row(obj, parentObjId, childCount > 0, open));
			// open is passed by ref so an arrow or double click in this frame immediately shows or
			// hides the children below.
			DrawEntry(gui, session, treeDefinition, obj, parentObjId, parentFldId, fieldPointingUp, childCount > 0, ref open, indentation);
			if (!open || reference is null)
				continue;
			// path holds the ancestors while the children are drawn and is popped afterwards, so
			// sibling rows see only their own ancestors.
			path.Add(obj);
			DrawObjs(gui, session, session.GetAsoValues(obj, reference.Id, arena), obj, reference.Id,
				reference.OtherReferenceField, treeDefinition, indentation + 1, arena);
			path.RemoveAt(path.Count - 1);
		}
	}

	// The configured references are shared by fields from many entities. Each object kind can use only
	// one of them, so expansion asks which one applies to the object currently being rendered.
	private static ReferenceField? GetRelevantReference(DbSession session, Guid obj,
		TreeDefinition treeDefinition)
	{
		// An object that isn't loaded has no reference and is drawn as a leaf.
		var entity = session.GetObjFromGuid<RootEntity>(obj);
		if (entity is null)
			return null;
		var fields = entity.Value.GetEntityDefinition().GetAllReferenceFields();
		// The order of the definition's references decides which one wins when an entity has
		// several.
		foreach (var reference in treeDefinition.References)
			if (fields.Contains(reference))
				return reference;
		return null;
	}

	private void DrawEntry(Gui gui, DbSession dbSession, TreeDefinition treeDefinition, Guid obj, Guid parentObjId,
		Guid parentFldId, ReferenceField fieldPointingUp, bool showArrow, ref bool open, int indentationLevel)
	{
		// Indent is level × 20 + 7, so a level-2 row starts at 47.
		using var wrapper = gui.Node(Size.Expand(), RowHeight).FlowX().PaddingLeft(indentationLevel * IndentWidth + 7f)
			.Gap(4f).ContentAlignY(0.5f).Enter();
		var rect = gui.CurrentNode.Rect;
		var actable = gui.CurrentNode.GetInteractable();
		TakeFocusOnPointerDown(gui, actable);
		bool hovered = actable.OnHover() || actable.OnChildAny(Interactions.Hover);
		if (selected == obj)
			gui.DrawBackgroundRect(Colors.BlueHighlightedEntry);
		else if (hovered)
			gui.DrawBackgroundRect(Colors.Gray13);
		if (indentationLevel > 0)
			gui.DrawLinesX(new Vector2(rect.X + 14f, rect.Top), IndentWidth, rect.Height, indentationLevel,
				Colors.Gray12, 1.0f);
		// The payload records the row's parent and parent field. Reparent later uses them to
		// remove the old link.
		if (actable.IsDragging())
		{
			var payload = new DragPayload
			{
				ObjId = obj,
				ParentObjId = parentObjId,
				ParentFldId = parentFldId
			};
			gui.DragAndDrop.SetPayload((TagId)DragTag, ref payload);
		}
		if (actable.OnDragEnd(MouseButtons.Left))
			gui.DragAndDrop.DropPayload<DragPayload>();
		if (gui.DragAndDrop.HasActivePayload<DragPayload>((TagId)DragTag) && actable.OnHover())
			HandleRowDrop(gui, dbSession, treeDefinition, obj, rect);
		// Row body: a single click selects (and focuses the tree), a double click opens/closes the row.
		if (!actable.IsDragging())
		{
			if (actable.OnClick(2, MouseButtons.Left))
			{
				open = !open;
				SetOpen(gui, obj, open);
			}
			if (actable.OnClick(MouseButtons.Left))
				selected = obj;
		}
		if (actable.OnContextClick())
		{
			selected = obj;
			OpenRowMenu(gui, dbSession, treeDefinition, obj, fieldPointingUp);
		}
		if (showArrow)
		{
			using (gui.Node(16f, 16f).Enter())
			{
				if (gui.CurrentNode.GetInteractable().OnClick(MouseButtons.Left))
				{
					open = !open;
					SetOpen(gui, obj, open);
				}
				gui.DrawIcon(open ? Icons.ChevronDown : Icons.ChevronRight, 16f);
			}
		}
		else
		{
			gui.DrawIcon(Icons.None, 16f);
		}
		// Unloaded objects are requested and shown as "Loading..." with the default icon until
		// they arrive.
		var entity = dbSession.GetObjFromGuid<RootEntity>(obj);
		if (entity is null)
			ClientData.RequestObj(obj);
		gui.DrawIcon(entity?.GetEntityDefinition().Icon ?? Icons.Default, 14);
		// The inline editor replaces the name, the pinned actions and the menu button of this row.
		var edit = inlineEdit;
		if (edit is not null && edit.ObjId == obj)
		{
			DrawInlineEditor(gui, dbSession, edit);
			return;
		}
		gui.DrawText(entity?.DisplayName ?? "Loading...");
		using var rightSlot = gui.Node().Width(Size.Expand()).FlowX().Height(Size.Expand()).ContentAlignY(0.5f)
			.Gap(6f).PaddingRight(7f).ContentAlignX(1f).Enter();
		// Pinned actions appear only on the hovered or selected row.
		if (hovered || selected == obj)
			DrawPinnedActions(gui, obj, fieldPointingUp);
		if (gui.DrawIcon(Icons.ThreeDots, 14).GetInteractable().OnClick(MouseButtons.Left))
			OpenRowMenu(gui, dbSession, treeDefinition, obj, fieldPointingUp);
	}

	// Pinned commands of the tree's pin scope for one object, drawn as icon buttons.
	private void DrawPinnedActions(Gui gui, Guid obj, ReferenceField fieldPointingUp)
	{
		// Disabled entries are drawn gray, ignore clicks, and show their reason, or else their
		// title, as the tooltip.
		foreach (var entry in PinnedCommands.Resolve(PinScope, RowCommandContext(gui, fieldPointingUp), obj))
		{
			var button = gui.DrawIcon(entry.Icon ?? Icons.Default, 14f, entry.Disabled ? Colors.Gray9 : null);
			var buttonActable = button.GetInteractable();
			gui.AddTooltip(button, new Tooltip(entry.Disabled ? entry.DisabledReason ?? entry.Title : entry.Title));
			if (buttonActable.OnHover() && !entry.Disabled)
				gui.SetCursor(PgCursor.Hand);
			if (!entry.Disabled && buttonActable.OnClick(MouseButtons.Left))
				entry.Execute();
		}
	}

	private void DrawInlineEditor(Gui gui, DbSession session, InlineEdit edit)
	{
		// The edit is dropped if its field can't be found, is read-only, or is computed.
		if (!session.ModelCollection.TryGetById<FieldDefinition>(edit.FldId, out var field) || field.IsReadOnly || field.IsComputed)
		{
			inlineEdit = null;
			return;
		}
		using var editorNode = gui.Node(Size.Expand(), Size.Fit).Enter();
		var editorActable = gui.CurrentNode.GetInteractable();
		// StartFocused is true only on the first frame after BeginInlineEdit.
		var editContext = new EditContext { StartFocused = inlineEditNeedsFocus };
		inlineEditNeedsFocus = false;
		field.FieldType.DefaultControl.ControlInstance
			.DrawTableCell(gui, session, edit.ObjId, field, editContext);
		// Enter and Escape apply only while a control inside the editor has focus.
		if (!editorActable.OnChildAny(Interactions.HasFocus))
			return;
		if (gui.Input.OnKeyDown(Key.Enter))
			CommitInlineEdit(gui, session);
		if (gui.Input.OnKeyDown(Key.Escape))
			CancelInlineEdit(gui);
	}

	private void BeginInlineEdit(Gui gui, InlineEdit edit)
	{
		inlineEdit = edit;
		inlineEditNeedsFocus = true;
		selected = edit.ObjId;
		// Selecting the edited object keeps its row highlighted while the editor is open.
		gui.RequestPass("tree inline edit started", true);
	}

	private void CommitInlineEdit(Gui gui, DbSession session)
	{
		var edit = inlineEdit;
		if (edit is null)
			return;
		// An empty or whitespace-only value cancels the edit, running its OnCancel callback,
		// instead of saving.
		if (string.IsNullOrWhiteSpace(session.GetStringFldValue(edit.ObjId, edit.FldId)))
		{
			CancelInlineEdit(gui);
			return;
		}
		inlineEdit = null;
		ClientData.TrySave();
		gui.RequestPass("tree inline edit committed", true);
	}

	private void CancelInlineEdit(Gui gui)
	{
		// inlineEdit is cleared before the callback runs, so the callback sees no active edit.
		var onCancel = inlineEdit?.OnCancel;
		inlineEdit = null;
		onCancel?.Invoke();
		gui.RequestPass("tree inline edit cancelled", true);
	}

	// Right-click on empty body space offers the list commands of the listed collection.
	private void OpenBackgroundMenu(Gui gui, DbSession session, Guid ownerObj, ReferenceField ownerField)
	{
		gui.OpenContextMenu((ContextMenuBuilder menu) =>
		{
			// The background belongs to the collection the tree is listing.
			menu.ListCommands(ListCommandContext(gui, session, ownerObj), ownerObj, ownerField);
		});
	}

	// Both menus start inline editing, and a newly created object is selected with its parent expanded.
	private CommandContext ListCommandContext(Gui gui, DbSession session, Guid parentObj) => new()
	{
		Session = session,
		OnInlineEdit = edit => BeginInlineEdit(gui, edit),
		OnCreated = created =>
		{
			// The parent is expanded so the new child is visible, then selected.
			if (!Contains(extended, parentObj))
				extended.Add(parentObj);
			selected = created.ObjId;
			gui.RequestPass("tree object created", true);
		}
	};

	// Row commands know the list the row belongs to and use the tree's pin scope.
	private CommandContext RowCommandContext(Gui gui, ReferenceField fieldPointingUp) => new()
	{
		InList = fieldPointingUp,
		OnInlineEdit = edit => BeginInlineEdit(gui, edit),
		PinScope = PinScope
	};

	/// <summary>
	/// The row's own child list comes first, with the row as parent, followed by commands on the
	/// row within the list that shows it.
	/// </summary>
	private void OpenRowMenu(Gui gui, DbSession session, TreeDefinition treeDefinition,
		Guid obj, ReferenceField fieldPointingUp)
	{
		gui.OpenContextMenu((ContextMenuBuilder menu) =>
		{
			var itemField = GetRelevantReference(session, obj, treeDefinition);
			if (itemField is not null)
				menu.ListCommands(ListCommandContext(gui, session, obj), obj, itemField);
			menu.ObjectCommands(RowCommandContext(gui, fieldPointingUp), new[] { obj });
		});
	}

	// Dropping on a row links the dragged object below it through the first tree reference that accepts it.
	private void HandleRowDrop(Gui gui, DbSession session, TreeDefinition treeDefinition, Guid target, PgRect rect)
	{
		if (!gui.DragAndDrop.PeekPayloadData<DragPayload>((TagId)DragTag, out var drag))
			return;
		// Refuses a drop onto the object itself, onto its current parent, or below its own
		// descendant. path holds the target row's ancestors, so dragging A onto grandchild C sees
		// path [A, B] and refuses.
		if (target == drag.ObjId || target == drag.ParentObjId || Contains(path, drag.ObjId))
			return;
		var field = FindConnectingReference(session, treeDefinition, target, drag.ObjId);
		if (field is null)
			return;
		// dropValid colors the ghost's border. It is reset in Draw, and the ghost is drawn after
		// the rows in the same frame.
		dropValid = true;
		gui.DrawSdRect(rect, 3f).Stroke(Colors.Blue4, 2f);
		if (gui.DragAndDrop.AcceptPayload<DragPayload>((TagId)DragTag))
			Reparent(gui, session, drag, target, field);
	}

	private void HandleRootDrop(Gui gui, DbSession session, LayoutNode body, Guid ownerObjId, ReferenceField ownerField)
	{
		// Refuses objects already at top level under the owner and objects whose entity isn't a
		// subtype of the field's other entity.
		if (!gui.DragAndDrop.PeekPayloadData<DragPayload>((TagId)DragTag, out var drag)
			|| drag.ParentObjId == ownerObjId || !Accepts(session, ownerField, drag.ObjId))
			return;
		dropValid = true;
		gui.DrawSdRect(body.Rect, 4f).Stroke(Colors.Blue4, 2f);
		if (gui.DragAndDrop.AcceptPayload<DragPayload>((TagId)DragTag))
			Reparent(gui, session, drag, ownerObjId, ownerField);
	}

	private static void Reparent(Gui gui, DbSession session, DragPayload payload, Guid newParent, ReferenceField newField)
	{
		// The old link is removed only when the recorded parent field still resolves. The new link
		// is always added.
		if (session.ModelCollection.TryGetById<ReferenceField>(payload.ParentFldId, out var oldField))
			session.UnlinkAso(payload.ParentObjId, oldField.Id, payload.ObjId, oldField.OtherId);
		session.LinkAso(newParent, newField.Id, payload.ObjId, newField.OtherId);
		gui.RequestPass("tree item moved", true);
	}

	// Finds the tree reference of the parent object that accepts the child object.
	private static ReferenceField? FindConnectingReference(DbSession session, TreeDefinition treeDefinition,
		Guid parentObj, Guid childObj)
	{
		var parent = session.GetObjFromGuid<RootEntity>(parentObj);
		// An unloaded parent accepts nothing.
		if (parent is null)
			return null;
		var fields = parent.Value.GetEntityDefinition().GetAllReferenceFields();
		foreach (var field in treeDefinition.References)
			if (fields.Contains(field) && Accepts(session, field, childObj))
				return field;
		return null;
	}

	private static bool Accepts(DbSession session, ReferenceField field, Guid childObj)
	{
		var child = session.GetObjFromGuid<RootEntity>(childObj);
		// An unloaded child is never accepted.
		return child is not null && child.Value.GetEntityDefinition().IsSubtypeOf(field.OtherEntity);
	}

	private void DrawDragGhost(Gui gui, DbSession session)
	{
		if (!gui.DragAndDrop.PeekPayloadData<DragPayload>((TagId)DragTag, out var drag))
			return;
		// The base state scope and z-index 1000 lift the ghost above the tree. It follows the
		// mouse at a 12-pixel offset, relative to the root.
		using var scope = gui.EnterStateScope(gui.State.BaseState);
		gui.SetZIndex(1000);
		using var ghost = gui.Node(Size.Fit, RowHeight).FlowX().PaddingX(8f).Gap(4f).ContentAlignY(0.5f)
			.SelfOffset(gui.Input.MousePosition + new Vector2(12f, 12f)).PositionRelativeToRoot().Enter();
		gui.DrawSdBackgroundRect(3f).SolidColor(Colors.White).Stroke(dropValid ? Colors.Blue4 : Colors.BorderGray, 1f);
		gui.DrawIcon(Icons.Default, 14f);
		// Shows an empty label when the dragged object isn't loaded.
		gui.DrawText(session.GetObjFromGuid<RootEntity>(drag.ObjId)?.DisplayName ?? "");
	}

	private void SetOpen(Gui gui, Guid obj, bool open)
	{
		if (open)
		{
			if (!IsExtended(obj))
				extended.Add(obj);
		}
		else
		{
			// Removes the single entry, since SetOpen never stores duplicates.
			for (int i = 0; i < extended.Count; i++)
				if (extended[i] == obj)
				{
					extended.RemoveAt(i);
					break;
				}
		}
		gui.RequestPass("tree expansion changed", true);
	}

	private bool IsExtended(Guid obj) => Contains(extended, obj);

	private bool Contains(List<Guid> list, Guid obj)
	{
		for (int i = 0; i < list.Count; i++)
			if (list[i] == obj)
				return true;
		return false;
	}

	private struct DragPayload
	{
		/// <summary>
		/// ParentFldId is the field on the parent through which the object was listed, or the owner
		/// field for top-level rows.
		/// </summary>
		public Guid ObjId, ParentObjId, ParentFldId;
	}
}
