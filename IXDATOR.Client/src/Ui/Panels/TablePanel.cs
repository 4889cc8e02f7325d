/*
 * Shows the objects matched by a table query as an editable grid, with an optional sidecar pane on
 * the right that details the selected cell. The constructor turns the query's entity definition,
 * sorts and groupings into a grid config and runs a first search. Each frame, DrawGui compares the
 * config's hash with the hash stored at the last search and searches again when they differ.
 * ExecuteSearch sends query text built from the config to the server asynchronously, merges the
 * returned objects into the base session and replaces objs. The panel's URI holds either the
 * escaped query text or a bare entity definition id, and ConstructFromUri accepts both.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Client.Commands;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.Querying;
using IXDATOR.Ui;
using IXDATOR.Ui.Host;
using RalnoNia;
using static IXDATOR.Client.Ui.Panels.Objects.ObjectGrid;

namespace IXDATOR.Client.Ui.Panels;

class TablePanel : IPanel
{
    /// <summary>
    /// GetUri and ConstructUri prepend this prefix, and ConstructFromUri returns null for any uri
    /// that does not start with it, ignoring case.
    /// </summary>
    public static string UriStart = "ixdator://table/";
    
    readonly ClientState _clientState;
    readonly DbSession _dbSession;

    /// <summary>
    /// Shared with the grid; when it reports changes, DrawGui clears the flag and starts one save.
    /// </summary>
    private EditContext _editContext = new();

    /// <summary>
    /// config holds the shown columns, sorts and groupings; configHash is config's hash at the last
    /// ExecuteSearch, so a mismatch means the config changed since then.
    /// </summary>
    Objects.ObjectGrid.ObjectGridConfig config;
    int configHash;
    /// <summary>
    /// Starts empty and is replaced as a whole when a search completes, so the grid shows no rows
    /// until the first result arrives.
    /// </summary>
    RootEntity[] objs = [];

    // Sidecar State
    public bool sideCarIsOpen;
    /// <summary>
    /// Passed by ref to the split each frame, so a dragged handle position persists between frames.
    /// </summary>
    Shared.ResizableSplitState sideCarSplitState = new(0.5f, false);
    /// <summary>
    /// Returns null when no cell is selected or its row lies outside objs. Returns the row's object
    /// with a null field when the cell has no column index, or when that index is outside
    /// DisplayColumns, for example after RemoveColumn. Otherwise it returns the field definition id
    /// of that column. Example: with 3 objs and 2 columns, row 2 and column 1 give (objs[2].ObjId,
    /// DisplayColumns[1].FieldDefinition.Id).
    /// </summary>
    public (Guid Obj, Guid? FldId)? GetSelectedCellObjAndFldId()
    {
        if(selectedCell == null) return null;
        var rowIdx = selectedCell.Value.RowIdx;
        if (!objs.ContainsIndex(rowIdx)) return null;
        var colIdx = selectedCell.Value.ColIdx;
        if (colIdx == null) return (objs[rowIdx].ObjId, null);
        var colId = colIdx.Value;
        if(!config.DisplayColumns.ContainsIndex(colId)) return (objs[rowIdx].ObjId, null);
        return (objs[rowIdx].ObjId, config.DisplayColumns[colId].FieldDefinition.Id);
    }

    public void DrawGui(Gui gui, bool focused)
    {
        var entityDefinition = _clientState.BaseSession.ModelCollection.GetById<EntityDefinition>(Query.EntityDefinitionId);

        // A change to the columns, sorts or groups since the last search shows up as a different
        // hash, which reruns the query.
        if (configHash != config.GetHash())
        {
            ExecuteSearch();
        }
        
        using (gui.Node(Size.Expand()).Padding(10).FlowX().Enter())
        {
            var container = gui.CurrentNode.GetInteractable();

            // The shortcut is honoured only while this panel has focus.
            if(focused && _clientState.Shortcuts.IsInvoked(gui, ShortcutActions.TogglePreview))
                ToggleSidecar();

            // sideCarIsOpen decides whether the secondary side is laid out at all; each side keeps
            // at least 100 units and the handle is 10 wide.
            var splitResult = Shared.ResizableSplit.Horizontal(gui, ref sideCarSplitState, sideCarIsOpen, new()
            {
                HandleWidth = 10,
                MinPrimaryWidth = 100,
                MinSecondaryWidth = 100,
                ControlledSide = Shared.ResizableSplitSide.Secondary,
                HandleColor = Colors.Gray12,
                HandleHoverColor = Colors.HoverBlue,
            });

            using (splitResult.Primary.Gap(10).Enter())
            {
                gui.SetClipRect(gui.CurrentNode.Rect);
                using(gui.Node().FlowX().Width(Size.Expand()).Enter())
                {
                    gui.DrawText(Query.SourceText);
                    if(!Query.IsEditable)
                    {
                        gui.DrawText($"Not editable: {Query.ReadOnlyReason}");
                    }

                    // This empty expanding node pushes the toggle button to the right end of the
                    // header row.
                    gui.Node().Width(Size.Expand());
                    using(gui.Node(20).ContentAlign(0.5f).Enter())
                    {
                        var interactable = gui.CurrentNode.GetInteractable();
                        if (interactable.OnClick(MouseButtons.Left))
                        {
                            ToggleSidecar();
                        }

                        if (interactable.OnHover())
                        {
                            gui.DrawSdBackgroundRect(5).SolidColor(Colors.Gray12);
                        }

                        gui.DrawIcon(Icons.OpenDetailsRight, 12);
                    }
                }

                Objects.ObjectGrid.DrawObjectGrid(gui, entityDefinition, new()
                {
                    Objs = objs,
                    AfterCount = 0,
                    BeforeCount = 0
                }, config, _clientState, this, _editContext);

                // The flag is cleared before the save starts, so each batch of grid edits triggers
                // exactly one save.
                if (_editContext.HasChanges)
                {
                    _editContext.HasChanges = false;
                    Client.Session.Saver.StartSave(_dbSession, _clientState);
                }
            }
            

            // (Sidecar)
            if (splitResult.ShouldDrawSecondary)
            {
                if(splitResult.ShouldDrawHandle)
                    splitResult.DrawHandle(gui, ref sideCarSplitState);
                
                using (splitResult.Secondary.Enter())
                {
                    gui.SetClipRect(gui.CurrentNode.Rect);
                    {
                        if (selectedCell != null)
                        {
                            // The sidecar is rebuilt only when none exists yet or the selection
                            // differs from the cell it was built for. Otherwise the same panel
                            // instance persists across frames and keeps its own state. When the
                            // selection becomes null, the last sidecar stays in place.
                            if (sidecarPanel == null || !sidecarCell.MemoryEquals(selectedCell.Value))
                            {
                                sidecarCell = selectedCell.Value;
                                (Guid Obj, Guid? FldId)? objAndFldId = GetSelectedCellObjAndFldId();
                                if (objAndFldId != null)
                                {
                                    // If the cell's field is a multiple reference, the sidecar
                                    // shows a nested table of the associated objects. A single
                                    // reference shows the referenced object, or a NewTabPanel when
                                    // it is empty. A plain field definition shows a
                                    // FieldValuePanel. An unknown field shows a NewTabPanel, and a
                                    // cell without a field shows the row object itself.
                                    if (objAndFldId.Value.FldId != null)
                                    {
                                        if (_clientState.BaseSession.ModelCollection.TryGetById(objAndFldId.Value.FldId.Value, out IField fld))
                                        {
                                            if (fld is ReferenceField refFld)
                                            {
                                                if (refFld.RefType == RefType.Multiple)
                                                {
                                                    // The nested table is rooted at this object's
                                                    // association through the reference field, so it
                                                    // lists only the objects linked from this row.
                                                    var aso = new ObjectAssocRoot(objAndFldId.Value.Obj, refFld.Id);
                                                    var queryModel = new IxdatorQueryModel(aso, []);
                                                    var tableQuery = IxdatorTableQuery.FromModel(_dbSession, queryModel);
                                                    sidecarPanel = new TablePanel(_clientState, _dbSession, tableQuery);
                                                }
                                                else
                                                {
                                                    var asoVal = _dbSession.GetSingleAsoValue(objAndFldId.Value.Obj,
                                                        objAndFldId.Value.FldId.Value);
                                                    if (asoVal != null)
                                                    {
                                                        sidecarPanel =
                                                            new ObjectDetailPanel(
                                                                _dbSession.GetObjFromGuid<RootEntity>(asoVal.Value).OrThrow(),
                                                                _clientState);
                                                    }
                                                    else
                                                    {
                                                        sidecarPanel = new NewTabPanel();
                                                    }
                                                }
                                            }
                                            else if (fld is FieldDefinition fd)
                                            {
                                                sidecarPanel = new FieldValuePanel(_clientState, objAndFldId.Value.Obj, fd.Id);
                                            }
                                            else
                                            {
                                                sidecarPanel = new NewTabPanel();
                                            }
                                        }
                                        else
                                        {
                                            sidecarPanel = new NewTabPanel();
                                        }
                                    }
                                    else
                                    {
                                        sidecarPanel = new ObjectDetailPanel(
                                            _dbSession.GetObjFromGuid<RootEntity>(objAndFldId.Value.Obj).OrThrow(), _clientState);
                                    }
                                }
                                else
                                {
                                    sidecarPanel = new NewTabPanel();
                                }
                            }
                        }

                        // The scope is keyed on the sidecar panel's hash code, or 0 when there is
                        // none, so replacing the panel gives it separate GUI state.
                        using (gui.EnterDataAndStateScope(sidecarPanel?.GetHashCode() ?? 0))
                        {
                            gui.SetClipRect(gui.CurrentNode.Rect);
                            using (gui.Node().Width(Size.Expand()).Enter())
                            using (gui.Node(20).ContentAlign(0.5f).Enter())
                            {
                                var interactable = gui.CurrentNode.GetInteractable();
                                if (interactable.OnClick(MouseButtons.Left))
                                {
                                    ToggleSidecar();
                                }

                                if (interactable.OnHover())
                                {
                                    gui.DrawSdBackgroundRect(5).SolidColor(Colors.Gray12);
                                }

                                gui.DrawIcon(Icons.Cross, 10);
                            }

                            if (sidecarPanel != null)
                            {
                                PanelHost.Draw(gui, sidecarPanel, false);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Row and optional column index into objs and config.DisplayColumns; it is public, so code
    /// outside this class can set it.
    /// </summary>
    public Cell? selectedCell;
    
    // Sidecar state
    IPanel? sidecarPanel;
    /// <summary>
    /// The selection the current sidecarPanel was built for; it is compared with selectedCell to
    /// detect a change.
    /// </summary>
    Cell sidecarCell;
    

    /// <summary>
    /// Creates one column for each field definition of the query's entity, in order, and copies the
    /// query's groupings and sorts. The grid may edit the query only when the query itself is
    /// editable. The final ExecuteSearch also records configHash, so the first frame does not
    /// search again.
    /// </summary>
    public TablePanel(ClientState clientState, DbSession dbSession, IxdatorTableQuery tableQuery)
    {
        _clientState = clientState;
        _dbSession = dbSession;
        Query = tableQuery;
        var def = clientState.BaseSession.ModelCollection.GetById<EntityDefinition>(tableQuery.EntityDefinitionId);
        
        
        config = new()
        {
            DisplayColumns = def.FieldDefinitions.Select(x => new Objects.ObjectGrid.ObjectGridConfig.Column()
            {
                FieldDefinition = x,
            }).ToArray(),

            GroupedBy = tableQuery.GroupedBy.Select(x => new Objects.ObjectGrid.ObjectGridConfig.GroupBy()
            {
                FldId = x.FieldId,
            }).ToArray(),
            Sorts = tableQuery.Sorts.Select(x => new Objects.ObjectGrid.ObjectGridConfig.Sort()
            {
                FldId = x.FieldId,
                Direction = x.Direction,
            }).ToArray(),
            
            CanEditQuery = tableQuery.IsEditable
        };
        
        ExecuteSearch();
    }

    public IxdatorTableQuery Query;

    void ExecuteSearch()
    {
        // The hash is recorded before the async work starts, so a config change during a pending
        // search still triggers another search on the next frame.
        configHash = config.GetHash();
        
        ClientData.RunAsync(async () =>
        {
            var qText = GetQueryTextFromConfig();
            var result = await _clientState.ServerProcedures.ExecuteQueryText(qText);
            // On a failed query, objs keeps its previous rows.
            if (!result.Success) return;
            
            if (result.Objects.Data.Length > 0)
            {
                NetworkObjContainer.UpdateSessionWithObjs(result.Objects, _clientState.BaseSession);
            }
            
            var refs = FlattenResultObjectIds(result);
            // Each id is resolved against the base session after the merge above.
            objs = refs.Select(x => _clientState.BaseSession.GetObjFromGuid<RootEntity>(x).OrThrow()).ToArray();
        });
    }

    /// <summary>
    /// For a non-editable query, returns the original text unchanged and ignores the grid's sorts
    /// and groupings. Otherwise it first overwrites Query.Sorts and Query.GroupedBy from the
    /// config, so calling it also updates Query before serializing.
    /// </summary>
    string GetQueryTextFromConfig()
    {
        if(!Query.IsEditable)
        {
            return Query.OriginalQueryText;
        }
        
        Query.Sorts = config.Sorts.Select(x => new TableQuerySort()
        {
            FieldId = x.FldId,
            Direction = x.Direction,
        }).ToArray();
        
        Query.GroupedBy = config.GroupedBy.Select(x => new TableQueryGroup()
        {
            FieldId = x.FldId,
        }).ToArray();
        
        return Query.ToQueryText(_dbSession);
    }

    /// <summary>
    /// Grouped results are flattened depth first, in group order. Example: groups A with ids [1,2]
    /// and B with [3] become [1,2,3]; nested groups recurse the same way.
    /// </summary>
    static Guid[] FlattenResultObjectIds(QueryResult result)
    {
        if (result.Kind == QueryResultKind.UngroupedObjects)
        {
            return result.ObjectIds;
        }

        return result.Groups.SelectMany(x => FlattenResultObjectIds(x.Items)).ToArray();
    }
    
    public string GetTitle()
    {
        // Appends "s" to the entity name, so an entity named Task is titled "Tasks".
        return _clientState.BaseSession.ModelCollection.GetById<EntityDefinition>(Query.EntityDefinitionId).Name + "s";
    }
    
    public string GetUri()
    {
        // Goes through GetQueryTextFromConfig, so the URI reflects the grid's current sorts and
        // groupings and also writes them into Query.
        return UriStart + Uri.EscapeDataString(GetQueryTextFromConfig());
    }
    
    
    public static string ConstructUri(EntityDefinition entityDefinition)
    {
        return ConstructUri(entityDefinition.Id);
    }

    /// <summary>
    /// Produces the bare-id form, which ConstructFromUri handles through its Guid.TryParse branch.
    /// </summary>
    public static string ConstructUri(Guid entityDefinitionId)
    {
        return UriStart + entityDefinitionId;
    }
    
    /// <summary>
    /// Strips the prefix and unescapes the rest. If that text is a Guid naming a known entity
    /// definition, a default query over that type is built. Anything else, including a Guid with no
    /// matching definition, is parsed as query text, and null is returned when the parse yields an
    /// empty EntityDefinitionId.
    /// </summary>
    public static IPanel? ConstructFromUri(string uri, ClientState clientState)
    {
        if (!uri.StartsWith(UriStart, StringComparison.OrdinalIgnoreCase))
            return null;

        var queryExprText = Uri.UnescapeDataString(uri.Substring(UriStart.Length));
        
        // Just guid?
        if (Guid.TryParse(queryExprText.AsSpan(), out Guid id) && clientState.BaseSession.ModelCollection.TryGetById<EntityDefinition>(id, out var entityDef))
        {
            var queryModel = new IxdatorQueryModel(new TypeRoot(entityDef.Id), []);
            var tableQuery = IxdatorTableQuery.FromModel(clientState.BaseSession, queryModel);
            return new TablePanel(clientState, clientState.BaseSession, tableQuery);
        }
        else
        {
            var tableQuery = IxdatorTableQuery.Parse(clientState.BaseSession, queryExprText);
            if (tableQuery.EntityDefinitionId != Guid.Empty)
            {
                return new TablePanel(clientState, clientState.BaseSession, tableQuery);
            }
            else
            {
                return null;
            }
        }
    }

    public void ToggleSidecar()
    {
        sideCarIsOpen = !sideCarIsOpen;
    }

    public void RemoveColumn(Objects.ObjectGrid.ObjectGridConfig.Column column)
    {
        // Removes every column whose FieldDefinition matches the given column's, not just the
        // first.
        config.DisplayColumns = config.DisplayColumns.Where(x => x.FieldDefinition != column.FieldDefinition).ToArray();
    }

    public void AddColumn()
    {
        // Offers only fields of the entity that have no column yet, matched by Id.
        var options = _clientState.BaseSession.ModelCollection.GetById<EntityDefinition>(Query.EntityDefinitionId).GetAllFields()
            .Where(x => !config.DisplayColumns.TryGetFirst(y => y.FieldDefinition.Id == x.Id, out _)).ToList();
        ClientData.RunAsync(async () =>
        {
            // The picker runs asynchronously, and the chosen field is appended as a new last
            // column once it resolves.
            var chosenField = await ClientData.PickFromList("Choose field", options.ToArray(), (x) => x.ToString(), (x) => x.TypeIcon);

            config.DisplayColumns = config.DisplayColumns.Add(new Objects.ObjectGrid.ObjectGridConfig.Column()
            {
                FieldDefinition = chosenField,
            });
        });
    }
}
