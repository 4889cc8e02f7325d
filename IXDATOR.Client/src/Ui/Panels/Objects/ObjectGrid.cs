/*
 * Draws a table of records for one entity type as an immediate-mode UI: a header row of field
 * columns, then one row per loaded object, each row led by a 30-pixel handle column. The config
 * object is shared state across frames. Column weights, sort entries and the selected cell are
 * read and written on every frame, and the sort changes are applied after the frame ends. Keyboard
 * focus sits on the grid node, and arrow keys call MoveSelection, which updates
 * tablePanel.selectedCell. Each cell is drawn either by its field type's control or by the
 * reference-pill code, and header cells carry drag handles that resize pairs of adjacent columns.
 */
using RalnoNia;
using RalnoNia.Internal;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.Querying;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using IXDATOR.Client.Ui.Overlays;
using System.Numerics;

namespace IXDATOR.Client.Ui.Panels.Objects;

static class ObjectGrid
{
    public class ObjectGridConfig
    {
        public required Column[] DisplayColumns;
        public required Sort[] Sorts;
        public required GroupBy[] GroupedBy;
        public bool CanEditQuery;

        /// <summary>
        /// Mixes in only the sorts and the grouping, in order, so adding, reordering or changing
        /// any of them changes the hash. Columns and CanEditQuery do not affect it. With no sorts
        /// and no groupings the result stays 0.
        /// </summary>
        public int GetHash()
        {
            int hash = 0;
            foreach (var sort in Sorts)
            {
                hash = HashCode.Combine(hash, sort.Direction, sort.FldId);
            }

            foreach (var groupBy in GroupedBy)
            {
                hash = HashCode.Combine(hash, groupBy.FldId);
            }
            return hash;
        }

        public struct Column
        {
            public IField FieldDefinition;
            public float SizeWeight;
            public string Name;
            /// <summary>
            /// Counts frames, on the first pass of each frame, while SizeWeight is 0. Once it
            /// passes 1, the header loop turns the column's measured pixel width into its weight.
            /// For example, a fit-sized column measuring 120 pixels gets SizeWeight 120 on the
            /// frame where the count reaches 2.
            /// </summary>
            public int FramesSinceSizeWeightWasFirstZero;
        }


        public struct GroupBy
        {
            public Guid FldId;
        }

        public struct Sort
        {
            public Guid FldId;
            public Dir Direction;
        }
    }


    /// <summary>
    /// Describes a window into a longer result. Count includes the rows before and after the loaded
    /// Objs, and GetIdx shifts by BeforeCount. With BeforeCount 50, index 52 reads Objs[2].
    /// </summary>
    public struct SparseList
    {
        public int BeforeCount;
        public RootEntity[] Objs;
        public int AfterCount;

        public int Count()
        {
            return BeforeCount + Objs.Length + AfterCount;
        }

        public RootEntity GetIdx(int idx) => Objs[idx - BeforeCount];
    }


    /// <summary>
    /// A null ColIdx means the whole row is selected through its handle column. Otherwise ColIdx is
    /// a data-column index, not a table-column index.
    /// </summary>
    public struct Cell
    {
        public required int RowIdx;
        public required int? ColIdx;
    }

    const float lineWidth = 0.5f;
    const float pillInnerXPadding = 7f;

    /// <summary>
    /// Returns after one pass. Selection lives in tablePanel.selectedCell and column sizing lives
    /// in config.DisplayColumns, so both survive to the next frame.
    /// </summary>
    public static void DrawObjectGrid(Gui gui, EntityDefinition type, SparseList sparseList,
        ObjectGridConfig config, ClientState clientState, TablePanel tablePanel,
        EditContext editContext)
    {
        using (gui.Node().FlowX().Enter())
        {
            if (GuiControls.Button(gui, "Create New"))
            {
                clientState.Popups.Open(new CreateObjectPanel(type, clientState, _ => { }, _ => { }));
            }
        }


        // Includes BeforeCount and AfterCount, so the table rows and MoveSelection's row range
        // cover the whole sparse list.
        var count = sparseList.Count();

        using var _ = gui.Node().Width(Size.Expand()).Enter();

        var columns = config.DisplayColumns;

        using (gui.EnterDataScope("columns"))
        {
            // Both arrays are keyed by the "columns" data scope. Later frames of a column drag
            // read back the widths cached at drag start.
            var resizeStartColumnWidths = gui.Storage.GetArray<float>(columns.Length);
            var columnPixelWidths = gui.Storage.GetArray<float>(columns.Length);
            // Entry 0 is the fixed 30-pixel handle column. columnSizes2 views the rest, so data
            // column i is table column i + 1.
            var columnSizes = gui.Storage.Scratch.PushArray<Size>(1 + config.DisplayColumns.Length);
            columnSizes[0] = Size.Pixels(30);
            var columnSizes2 = columnSizes.Slice(1, config.DisplayColumns.Length);

            // Stays true only when every column has weight 0. In that case the last column is made
            // to expand so the table still fills the width.
            var first = true;
            for (int i = 0; i < columns.Length; i++)
            {
                var column = config.DisplayColumns[i];
                if (column.SizeWeight == 0)
                {
                    columnSizes2[i] = Size.Fit;

                    // Counts only on the first pass, so layout passes repeated within one frame
                    // don't speed up the switch to a fixed weight.
                    if (gui.State.IsFirstPassThisFrame())
                    {
                        config.DisplayColumns[i].FramesSinceSizeWeightWasFirstZero += 1;
                    }
                }
                else
                {
                    columnSizes2[i] = Size.Expand(column.SizeWeight);
                    first = false;
                }
            }

            if (first && columns.Length != 0)
            {
                columnSizes2[columns.Length - 1] = Size.Expand();
            }

            // The grid node takes focus only by click, and only while the surrounding focus
            // navigation scope is active. Arrow keys are read from it only while it holds focus.
            var gridActable = gui.CurrentNode.GetInteractable().MakeFocusable(focusReason: FocusReason.Interact)
                .IgnorePropagation();

            if (gridActable.OnClick(MouseButtons.Left) && gui.State.CurrentFocusNavigationScope.IsActive())
            {
                gridActable.RequestFocus(FocusReason.Interact);
            }

            if (gridActable.HasFocus())
            {
                if (gridActable.OnKeyDown(Key.ArrowLeft))
                {
                    MoveSelection(-1, 0);
                }

                if (gridActable.OnKeyDown(Key.ArrowRight))
                {
                    MoveSelection(1, 0);
                }

                if (gridActable.OnKeyDown(Key.ArrowUp))
                {
                    MoveSelection(0, -1);
                }

                if (gridActable.OnKeyDown(Key.ArrowDown))
                {
                    MoveSelection(0, 1);
                }
            }


            // count + 1 rows, because row 0 is the header.
            var table = gui.GetTableLayouter(count + 1, columnSizes);


            using (gui.Node().Width(Size.Expand()).Height(30.0f).FlowX().Enter())
            {
                // The header's handle-column cell gets the left border. The DrawTableCellGrid call
                // passes column 0, so no resize handle is drawn there.
                using (table.GetCellNode(0, 0).Height(Size.Expand()).ContentAlign(0.5f, 0.5f).Enter())
                {
                    gui.DrawBackgroundRect(Colors.Gray13);
                    DrawTableCellGrid(gui, gui.CurrentNode, 0, 0, true, columns, columnSizes2, resizeStartColumnWidths, columnPixelWidths);
                }

                for (int colIdx = 0; colIdx < columns.Length; colIdx++)
                {
                    var column = columns[colIdx];
                    var node = table.GetCellNode(colIdx + 1, 0).Padding(5);
                    var cellNode = GetTableCellWrapperNode(node, columnSizes2[colIdx]).Height(Size.Expand())
                        .ContentAlignY(0.5f);

                    // Records this frame's rendered width for the drag-start cache in
                    // DrawTableCellGrid.
                    columnPixelWidths[colIdx] = cellNode.Rect.Width;

                    // A fit-sized column is frozen to its measured width as an expand weight.
                    // After that it resizes proportionally like the rest, and its counter is
                    // reset.
                    if (config.DisplayColumns[colIdx].SizeWeight == 0 && config.DisplayColumns[colIdx].FramesSinceSizeWeightWasFirstZero > 1)
                    {
                        config.DisplayColumns[colIdx].SizeWeight = cellNode.Rect.Width;
                        columnSizes2[colIdx] = Size.Expand(cellNode.Rect.Width);
                        config.DisplayColumns[colIdx].FramesSinceSizeWeightWasFirstZero = 0;
                    }


                    var interactable = cellNode.GetInteractable();

                    if (config.CanEditQuery)
                    {
                        // Only sortable FieldDefinition columns respond to header clicks, and only
                        // when the query may be edited.
                        if (column.FieldDefinition is FieldDefinition fd && fd.FieldType is {SupportsSorting: true} &&
                            interactable.OnClick())
                        {
                            // Deferred to after the frame, so this frame's header chevrons still
                            // show the sort state from before the click. Each click moves the
                            // column one step through the cycle: none, then Asc, then Desc, then
                            // removed.
                            clientState.ManagedGui.RunAfterFrame(() =>
                            {
                                var idx = config.Sorts.FindIndex(x => x.FldId == column.FieldDefinition.Id);
                                if (idx != -1)
                                {
                                    var val = config.Sorts[idx];

                                    if (val.Direction == Dir.Ascending)
                                    {
                                        config.Sorts[idx] = val with
                                        {
                                            Direction = Dir.Descending,
                                        };
                                    }
                                    else if (val.Direction == Dir.Descending)
                                    {
                                        // Removes entry idx by copying every other entry into an
                                        // array one shorter, keeping the remaining sorts in their
                                        // order.
                                        var newSorts = new ObjectGridConfig.Sort[config.Sorts.Length - 1];
                                        var newIdx = 0;
                                        for (int i = 0; i < config.Sorts.Length; i++)
                                        {
                                            if (i != idx)
                                            {
                                                newSorts[newIdx] = config.Sorts[i];
                                                newIdx += 1;
                                            }
                                        }

                                        config.Sorts = newSorts;
                                    }
                                }
                                else if (column.FieldDefinition is FieldDefinition)
                                {
                                    // A column not yet sorted is appended at the end of the sort
                                    // list, ascending.
                                    config.Sorts = config.Sorts.Add(new ObjectGridConfig.Sort()
                                    {
                                        FldId = column.FieldDefinition.Id,
                                        Direction = Dir.Ascending,
                                    });
                                }
                            });
                        }
                    }


                    if (interactable.OnContextClick())
                    {
                        GuiControls.OpenContextMenu(gui, menu =>
                        {
                            menu.Add("Remove column", Icons.Cross, () => tablePanel.RemoveColumn(column));
                            menu.Add("Add column", Icons.Plus, () => tablePanel.AddColumn());

                            // Only FieldDefinition columns get the separator and the field entry;
                            // other field kinds show just the add and remove entries.
                            if (column.FieldDefinition is FieldDefinition)
                            {
                                menu.Separator();

                                menu.Add("Edit field", Icons.Edit, () => { });
                            }
                        });
                    }

                    using (node.Enter())
                    {
                        gui.CurrentNode.FlowX();

                        gui.DrawBackgroundRect(Colors.Gray13);


                        if (column.FieldDefinition is FieldDefinition f)
                        {
                            // The field's own icon is preferred. The field type's icon is used
                            // only when the field has none.
                            if (f.IconName is { } icon)
                            {
                                Icons.DrawIcon(gui, icon, 16);
                            }
                            else if (f.FieldType.IconName is { } typeIcon)
                            {
                                Icons.DrawIcon(gui, typeIcon, 16);
                            }
                        }

                        gui.SetTextColor(Colors.Gray2);


                        using (gui.Node().Width(Size.Expand()).Enter())
                        {
                            // Clips the name to the expanding node so long names don't run into
                            // the sort chevron or the next column.
                            gui.SetClipRect(gui.CurrentNode.Rect);
                            gui.DrawText(column.FieldDefinition.Name);
                        }


                        foreach (var sort in config.Sorts)
                        {
                            if (sort.FldId == column.FieldDefinition.Id)
                            {
                                // Asc shows a down chevron and Desc an up chevron. One is drawn
                                // per matching sort entry.
                                if (sort.Direction == Dir.Ascending)
                                {
                                    Icons.DrawIcon(gui, Icons.ChevronDown, 14);
                                }
                                else
                                {
                                    Icons.DrawIcon(gui, Icons.ChevronUp, 14);
                                }
                            }
                        }
                    }


                    DrawTableCellGrid(gui, cellNode, colIdx, 0, false, config.DisplayColumns, columnSizes2, resizeStartColumnWidths, columnPixelWidths);
                }
            }


            using (gui.Node().Width(Size.Expand()).Enter())
            {
                var rowIdx = 0;
                foreach (var enumerateObj in sparseList.Objs)
                {
                    // Errors are looked up once per row and then filtered per field below; a
                    // record with no entry gets an empty array.
                    var errors = clientState.BaseSession.ErrorsByObject.GetValueOrDefault(enumerateObj.ObjId, []);

                    using var __ = gui.Node().Width(Size.Expand()).Height(30).FlowX().Enter();

                    // Whole-row selection draws an outline above the cells by raising the z-index
                    // in a state scope, so it applies only to this outline. The top is moved up 1
                    // pixel to cover the border above.
                    if (tablePanel.selectedCell is { ColIdx: null } && tablePanel.selectedCell.Value.RowIdx == rowIdx)
                    {
                        using (gui.EnterStateScope())
                        {
                            gui.SetZIndex(gui.State.ZIndex + 2);
                            var rect = gui.CurrentNode.Rect;
                            rect.Top -= 1;

                            gui.DrawSdRect(rect, 2).Stroke(Colors.Blue4, 2);
                        }
                    }

                    var rowActable = gui.CurrentNode.GetInteractable();
                    if (rowActable.OnChildAny(Interactions.PointerEnter))
                    {
                        gui.DrawBackgroundRect(Colors.Gray13);
                    }

                    // Any selected cell in this row, including a single field cell, gives the
                    // whole row the hover background.
                    if (tablePanel.selectedCell.HasValue && tablePanel.selectedCell.Value.RowIdx == rowIdx)
                    {
                        gui.DrawBackgroundRect(Colors.Gray13);
                    }

                    using (table.GetCellNode(0, rowIdx + 1).Height(Size.Expand()).ContentAlign(0.5f, 0.5f)
                               .Enter())
                    {
                        var cellInteractable = gui.CurrentNode.GetInteractable();
                        // A left click or a context click on the handle selects the whole row. The
                        // context click also opens the command menu for this one object.
                        if (cellInteractable.OnClick(MouseButtons.Left))
                        {
                            tablePanel.selectedCell = new ObjectGrid.Cell()
                            {
                                RowIdx = rowIdx,
                                ColIdx = null,
                            };
                        }

                        if (cellInteractable.OnContextClick())
                        {
                            tablePanel.selectedCell = new ObjectGrid.Cell()
                            {
                                RowIdx = rowIdx,
                                ColIdx = null,
                            };
                            GuiControls.OpenContextMenu(gui, menu =>
                            {
                                menu.ObjectCommands(CommandContext.Default, [enumerateObj.ObjId]);
                            });
                        }


                        DrawTableCellGrid(gui, gui.CurrentNode, 0, rowIdx + 1, true, columns, columnSizes2, resizeStartColumnWidths, columnPixelWidths);
                    }

                    for (int colIdx = 0; colIdx < columns.Length; colIdx++)
                    {
                        var column = columns[colIdx];
                        // Table row 0 is the header, so data row rowIdx sits at table row rowIdx +
                        // 1, while Cell keeps the data-row index.
                        int tableRowIdx = rowIdx + 1;
                        var node = table.GetCellNode(colIdx + 1, tableRowIdx).Padding(5);
                        var cellNode = GetTableCellWrapperNode(node, columnSizes2[colIdx]).Height(Size.Expand())
                            .ContentAlignY(0.5f);

                        DrawTableCellGrid(gui, cellNode, colIdx, tableRowIdx, false, config.DisplayColumns, columnSizes2, resizeStartColumnWidths, columnPixelWidths);

                        var cell = new Cell()
                        {
                            RowIdx = rowIdx,
                            ColIdx = colIdx,
                        };

                        var selected = IsSelected(cell);

                        var errorsForField = GuiControls.GetErrorsForFld(errors, enumerateObj.ObjId, column.FieldDefinition.Id);
                        var hasError = errorsForField.Length != 0;

                        // Red wins over blue when both apply. The stroke is 2 when selected and 1
                        // when only in error, and the rect is shifted up and left by half a pixel
                        // to sit on the grid line.
                        if (selected || hasError)
                        {
                            var rect = cellNode.Rect;
                            rect.Left -= 0.5f * 1;
                            rect.Top -= 0.5f * 1;
                            gui.DrawSdRect(rect, 2).Stroke(hasError ? Colors.ErrorRed : Colors.Blue4, 0.5f * (selected ? 4 : 2));
                        }


                        // The id mixes the object and the field, so each cell keeps its own
                        // interaction state. The row is made its parent so that the row's
                        // OnChildAny hover check sees it.
                        var actable = cellNode.GetInteractable(HashCode.Combine(1, enumerateObj.ObjId, column.FieldDefinition));
                        actable.SetParent(rowActable);
                        actable.OnHover();
                        using (node.Enter())
                        {
                            // The error tooltip appears only on the selected cell, while the red
                            // outline shows on every cell in error.
                            if (hasError && selected)
                            {
                                GuiControls.DrawErrorTooltip(gui, errorsForField);
                            }

                            bool isDisabled = column.FieldDefinition is FieldDefinition { IsComputed: true } or FieldDefinition { IsReadOnly: true };

                            gui.SetClipRect(gui.CurrentNode.Rect);
                            // Every cell except the selected one is drawn disabled, so only the
                            // selected cell takes edits, clicks or Enter. Computed and read-only
                            // fields stay disabled even when selected. Fit-sized columns ask the
                            // cell to use its preferred width.
                            if (
                                DrawFldTableCell(gui, enumerateObj.ObjId, column.FieldDefinition, clientState.BaseSession,
                                    !selected || isDisabled, gridActable, actable, clientState,
                                    usePreferredWidth: column.SizeWeight == 0, editContext))
                            {
                                tablePanel.selectedCell = cell;
                            }
                        }

                        // Clicking the cell itself or anything inside it selects the cell.
                        if (actable.OnClick() || actable.OnChildAny(Interactions.Click))
                        {
                            tablePanel.selectedCell = cell;
                        }
                    }

                    bool IsSelected(Cell cell)
                    {
                        // No selection matches nothing. Otherwise the stored cell is compared with
                        // this cell as a whole, row and column together.
                        if (tablePanel.selectedCell is not { } selectedCell) return false;

                        return selectedCell.MemoryEquals(cell);
                    }

                    rowIdx += 1;
                }
            }
        }

        // Captures count, columns and tablePanel from the enclosing method. Rows are clamped to
        // [0, count - 1], and a grid with no rows or no columns ignores the keys.
        void MoveSelection(int dx, int dy)
        {
            if (count == 0 || columns.Length == 0)
            {
                return;
            }

            // The first arrow press with nothing selected always lands on row 0, column 0,
            // whatever the direction.
            if (tablePanel.selectedCell is not { } current)
            {
                tablePanel.selectedCell = new Cell()
                {
                    RowIdx = 0,
                    ColIdx = 0,
                };
                return;
            }

            var next = new Cell()
            {
                RowIdx = Math.Clamp(current.RowIdx + dy, 0, count - 1),
                ColIdx = null,
            };

            // Left from column 0 goes to the row handle, giving a null ColIdx. Right from the
            // handle enters column 0, and left or vertical moves on the handle keep the row
            // selection. For example, starting at row 3, column 0 and pressing Left gives row 3,
            // ColIdx null.
            if (current.ColIdx is { } currentColIdx)
            {
                if (currentColIdx == 0 && dx == -1)
                {
                    next.ColIdx = null;
                }
                else
                {
                    next.ColIdx = Math.Clamp(currentColIdx + dx, 0, columns.Length - 1);
                }
            }
            else if (dx == 1)
            {
                next.ColIdx = 0;
            }

            tablePanel.selectedCell = next;
        }
    }

    /// <summary>
    /// For text-sized columns the parent is used as the cell's wrapper, so outlines, grid lines and
    /// the measured width cover the whole table cell rather than the padded inner node.
    /// </summary>
    static LayoutNode GetTableCellWrapperNode(LayoutNode cellNode, Size columnSize)
    {
        if (columnSize.Type == SizeMode.FitContent)
        {
            return cellNode.Parent!;
        }

        return cellNode;
    }

    /// <summary>
    /// Draws hairlines of width lineWidth on the right and bottom of every cell, the left only for
    /// the first column and the top only for the header row. Header cells of data columns after the
    /// first also get a resize handle.
    /// </summary>
    static void DrawTableCellGrid(Gui gui, LayoutNode cellNode, int colIdx, int rowIdx, bool drawLeftBorder,
        ObjectGridConfig.Column[] columns, View<Size> columnSizes, View<float> resizeStartColumnWidths, View<float> columnPixelWidths)
    {
        var rect = cellNode.Rect;

        var color = Colors.Gray10;
        gui.DrawRect(rect.Right - lineWidth, rect.Top, lineWidth, rect.Height, color);
        gui.DrawRect(rect.Left, rect.Bottom - lineWidth, rect.Width, lineWidth, color);

        // colIdx is a data-column index here. The handle sits on the left edge of data column
        // colIdx and resizes columns colIdx - 1 and colIdx, so data column 0 has none.
        if (rowIdx == 0 && colIdx != 0)
        {
            // The 10-pixel strip is shifted left by half its width to centre it on the column
            // boundary. Its z-index is raised so it wins hit-testing over the cells.
            using var __ = gui.Node().Width(10).Height(Size.Expand())
                .SelfOffsetX(Offset.Percentage(-0.5f)).PositionRelativeTo(cellNode).Enter();
            gui.SetZIndex(gui.State.ZIndex + 10);

            var interactable = gui.CurrentNode.GetInteractable();
            var isDragging = interactable.OnDrag(out var dragArgs);

            if (interactable.OnHover() || interactable.IsDragging())
            {
                gui.SetCursor(PgCursor.ResizeWE);
            }

            if (interactable.OnDragStart())
            {
                // Cache all current widths so they stay constant during resize.
                for (int i = 0; i < columns.Length; i++)
                {
                    // Each column is given a minimum of 40 pixels, and its weight is set to its
                    // pixel width. All columns then become expand columns in proportion to their
                    // current widths, so starting a drag doesn't make them jump.
                    resizeStartColumnWidths[i] = Math.Max(columnPixelWidths[i], 40f);
                    columns[i].SizeWeight = resizeStartColumnWidths[i];
                    columnSizes[i] = Size.Expand(resizeStartColumnWidths[i]);
                }
            }

            if (isDragging)
            {
                int leftIdx = colIdx - 1;
                int rightIdx = colIdx;
                // The pair's combined width stays fixed, so only the two neighbours trade space.
                // minWidth drops below 40 only when the pair is narrower than 80 pixels.
                float pairWidth = resizeStartColumnWidths[leftIdx] + resizeStartColumnWidths[rightIdx];
                float minWidth = Math.Min(40f, pairWidth * 0.5f);

                // The accumulated delta is applied to the drag-start width, not to the last
                // frame's width. For example, left 100 and right 60 give pairWidth 160 and
                // minWidth 40, so a +50 drag clamps newLeft to 120 and newRight to 40.
                float newLeft = Math.Clamp(resizeStartColumnWidths[leftIdx] + dragArgs.AccumulatedDragDelta.X, minWidth, pairWidth - minWidth);
                float newRight = pairWidth - newLeft;

                // First reset everything to the resize-start baseline so there's no blink.
                for (int i = 0; i < columns.Length; i++)
                {
                    columns[i].SizeWeight = resizeStartColumnWidths[i];
                    columnSizes[i] = Size.Expand(resizeStartColumnWidths[i]);
                }

                // Then override just the two columns being resized.
                columns[leftIdx].SizeWeight = newLeft;
                // These writes go straight into the config's column array, so the new weights
                // persist across frames.
                columns[rightIdx].SizeWeight = newRight;
                columnSizes[leftIdx] = Size.Expand(newLeft);
                columnSizes[rightIdx] = Size.Expand(newRight);
            }
        }

        if (drawLeftBorder)
        {
            gui.DrawRect(rect.Left, rect.Top, lineWidth, rect.Height, color);
        }

        if (rowIdx == 0) gui.DrawRect(rect.Left, rect.Top, rect.Width, lineWidth, color);
    }


    // grid actable is for keyboard shortcuts inside a table, meanwhile cell actable is for cells themselves.
    static bool DrawFldTableCell(Gui gui, Guid objId, IField fld, DbSession session, bool isDisabled,
        Interactable tableInteractable,
        Interactable cellInteractable,
        ClientState clientState, bool usePreferredWidth, EditContext editContext)
    {
        // Keys each cell's control state by object and field, so the same control drawn in other
        // rows doesn't share state.
        using var n = gui.EnterDataScope(HashCode.Combine(objId, fld.Id));

        if (fld is FieldDefinition fd)
        {
            if (isDisabled)
            {
                gui.SetGuiDisabled();
            }

            // Every FieldDefinition cell is handed to its field type's default control.
            // SetGuiDisabled above applies to it when the cell is disabled.
            fd.FieldType.DefaultControl.ControlInstance.DrawTableCell(gui, session, objId, fd, editContext);

            return false;
        }
        else if (fld is ReferenceField rfd)
        {
            // Single-valued links show at most one pill, and clicking the cell or pressing Enter
            // opens a picker. Enter is read from the grid node, but a disabled cell skips the
            // check, so only the selected cell reacts.
            if (rfd.RefType is RefType.SingleMandatory or RefType.SingleOptional)
            {
                if (!isDisabled)
                {
                    if (tableInteractable.OnKeyDown(Key.Enter) || cellInteractable.OnClick() ||
                        cellInteractable.OnChildAny(Interactions.Click))
                    {
                        ClientData.RunAsync(async () =>
                        {
                            // The callback links any object created from inside the picker. The
                            // picked object is then linked too, once the prompt returns.
                            var pickedObj = await Prompts.Pick(clientState, rfd.OtherEntity, newObj =>
                            {
                                newObj.DbSession.LinkAso(objId, fld.Id, newObj.ObjId, rfd.OtherId);
                            });
                            session.LinkAso(objId, fld.Id, pickedObj.ObjId, rfd.OtherId);
                        });
                    }
                }

                if (session.GetSingleAsoValue(objId, rfd.Id) is { } guid)
                {
                    DrawObjPill(gui, clientState, session, guid);
                }
            }
            else
            {
                using var _ = gui.Node().FlowX().Gap(3f).ContentAlignY(0.5f).Enter();

                var count = session.GetAsoCount(objId, rfd.Id);

                // Names are gathered for at most ten linked objects, for width measurement only.
                // The loop breaks after storing index 9, so the array never overflows.
                var arr = new string[Math.Min(count, 10)];

                var i = 0;
                foreach (var asoEnumeratorObj in session.EnumerateAso(objId, rfd.Id))
                {
                    // Objects not yet loaded are measured by the "Loading" text that DrawObjPill
                    // shows for them.
                    arr[i] = session.GetObjFromGuid<RootEntity>(asoEnumeratorObj.ObjId) is { } obj ? obj.DisplayName : "Loading";
                    if (i == 9)
                    {
                        break;
                    }

                    i++;
                }

                // Measures against the parent's inner rect, the padded table cell, because this
                // FlowX node is sized by its contents.
                var availableWidth = gui.CurrentNode.Parent!.ComputeInnerRect().Width;
                // Fit-sized columns always show three pills, letting the column grow to them.
                // Otherwise only as many as fit are shown.
                var pillCount = usePreferredWidth
                    ? 3
                    : ComputeFittingPillCount(gui, availableWidth, 3f, pillInnerXPadding, arr, count);

                var c = 0;
                foreach (var asoEnumeratorObj in session.EnumerateAso(objId, rfd.Id))
                {
                    if (c == pillCount) break;
                    DrawObjPill(gui, clientState, session, asoEnumeratorObj.ObjId);
                    c++;
                }


                // A negative value, where pillCount exceeds the link count, shows no chip.
                var remaining = count - pillCount;
                if (remaining > 0)
                {
                    DrawTextPill(gui, $"{remaining} more");
                }
            }
        }

        return false;
    }

    static int ComputeFittingPillCount(Gui gui, float availableWidth, float gap, float paddingX,
        string[] firstNItems, int totalItemCount)
    {
        int n = totalItemCount;
        // A width of 0 or less means the layout has not been measured yet. The result is then
        // max(n, 3), and callers stop drawing at the end of the enumeration anyway.
        if (availableWidth <= 0) return Math.Max(n, 3);
        if (n == 0)
        {
            return 0;
        }

        int fitting = 0;
        float itemWidth = 0;
        // Tries k = 0 up to the number of measured names and keeps the largest k whose k pills,
        // gaps and "N more" chip fit within 0.1 pixels. For example, with a width of 200, gap 3,
        // 60-pixel pills, five links and a 50-pixel chip, k = 2 needs 176 and fits, while k = 3
        // needs 239, so 2 is returned.
        for (int k = 0; k <= firstNItems.Length; k++)
        {
            int remaining = n - k;

            // Start with the width of the k items placed so far.
            float totalWidth = itemWidth;
            // Add gaps between those items.
            if (k > 1) totalWidth += gap * (k - 1);
            // Add optional "more" chip if there are remaining items.
            if (remaining > 0)
            {
                if (k > 0) totalWidth += gap; // gap between last item and "more" chip
                totalWidth += MeasureChipWidth(gui, $"{remaining} more", paddingX);
            }

            // Stops at the first k that overflows, since each later k adds another pill and can
            // only be wider.
            if ((totalWidth - availableWidth) > 0.1f) break;
            fitting = k;

            // Advance itemWidth by the next item's width (for next iteration).
            if (k < firstNItems.Length) itemWidth += MeasureChipWidth(gui, firstNItems[k], paddingX);
        }

        return fitting;
    }

    /// <summary>
    /// Measures the text with no wrap limit and adds paddingX on both sides. With paddingX 7 this
    /// matches the pill's horizontal padding of 3.5 + 7 / 2 on each side.
    /// </summary>
    static float MeasureChipWidth(Gui gui, string text, float paddingX)
    {
        var size = gui.PrepareText(text, Vector2.Zero, float.MaxValue, gui.State.TextProperties).TextBounds.Width;
        return size + paddingX * 2;
    }

    static void DrawObjPill(Gui gui, ClientState clientState, DbSession dbSession, Guid objId)
    {
        using var _ = gui.Node().Padding(3.5f + pillInnerXPadding / 2, 4).Enter();
        gui.DrawSdBackgroundRect(6).SolidColor(Colors.Green9);

        // An object that isn't in the session yet is requested from the client store, and
        // "Loading" is drawn in its place.
        if (dbSession.GetObjFromGuid<RootEntity>(objId) is { } rootEntity)
        {
            gui.DrawText(rootEntity.DisplayName);
        }
        else
        {
            clientState.ClientObjStore.RequestObj(objId);
            gui.DrawText("Loading");
        }
    }

    /// <summary>
    /// Uses the same padding and background as the object pills, so the "N more" chip matches the
    /// measurement in ComputeFittingPillCount.
    /// </summary>
    static void DrawTextPill(Gui gui, string text)
    {
        using var _ = gui.Node().Padding(3.5f + pillInnerXPadding / 2, 4).Enter();
        gui.DrawSdBackgroundRect(6).SolidColor(Colors.Green9);
        gui.DrawText(text);
    }
}
