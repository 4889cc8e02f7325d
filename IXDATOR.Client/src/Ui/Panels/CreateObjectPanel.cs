/*
 * Builds a new entity object in a private DbSession, shows it in an ObjLayoutView using the
 * create-new layout with mandatory fields marked, and hands the finished object to a callback. The
 * constructor creates the session and the object, runs initObj, and then builds the view. DrawGui
 * switches between layout editing and saving the object. On the merge path, saving goes through
 * Saver, and on success the object is fetched again from BaseSession by its ObjId before onCreated
 * runs and the popup closes. Dispose releases the private session when this panel owns it.
 */
using IXDATOR.BaseModel;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Client.Session;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;
using IXDATOR.Client.Ui.Panels.Objects;
using IXDATOR.Data.DatabaseLayer;
using static IXDATOR.Ui.Controls.GuiControls;

namespace IXDATOR.Client.Ui.Panels;

class CreateObjectPanel : IPanel, IDisposable
{
    private ClientState _clientState;
    /// <summary>
    /// Receives the created object once the user confirms, either after a successful save or
    /// directly on the Done path.
    /// </summary>
    private Action<RootEntity> _onCreated;

    private string titleText;
    private RootEntity newObject;
    private DbSession session;
    public Guid entityToCreateId;
    /// <summary>
    /// Set to true in the constructor. It selects between the "Save" path, which persists through
    /// Saver, and the "Done" path, which hands over the unsaved object.
    /// </summary>
    private bool mergeIntoBaseSession;
    /// <summary>
    /// Set to true in the constructor, where the session is created. Dispose frees the session only
    /// when this flag is set.
    /// </summary>
    private bool ownsSession;
    private ObjLayoutView _objDetailLayout;

    public CreateObjectPanel(EntityDefinition entityToCreate, ClientState clientState, Action<RootEntity> initObj, Action<RootEntity> onCreated)
    {
        entityToCreateId = entityToCreate.Id;
        _clientState = clientState;
        _onCreated = onCreated;
        titleText = $"Create {entityToCreate.Name}";
        session = new DbSession(clientState.BaseSession.DbEnvironment, clientState.UserId);
        Console.WriteLine("creating session");
        mergeIntoBaseSession = true;
        ownsSession = true;
        var newObjGuid = session.CreateObj(entityToCreate.Id);
        newObject = session.GetObjFromGuid<RootEntity>(newObjGuid)!.OrThrow();
        // initObj runs before the layout view is built, so any preset values are present from the
        // first draw.
        initObj(newObject);
        _objDetailLayout = new ObjLayoutView(
            newObject,
            clientState,
            session,
            new()
            {
                MarkMandatoryFields = true
            },
            clientState.LayoutManager.GetLayout(entityToCreate, ObjectLayout.KindEnum.CreateNew)
        );
        Console.WriteLine($"NewObjGuid {newObjGuid}, (Type: {entityToCreate.Id})");
    }

    public void DrawGui(Gui gui, bool focused)
    {
        gui.State.IsFirstPassThisFrame();
        _objDetailLayout.Draw(gui);

        using(gui.Node().FlowX().Gap(8f).Enter())
        {
            if (_objDetailLayout.IsEditMode)
            {
                if (gui.Button("Save Layout"))
                {
                    _objDetailLayout.CommitLayout();
                    // The edited layout is persisted through the config session, which is separate
                    // from the session that holds the new object.
                    Saver.StartSave(_clientState.ConfigSession, _clientState);
                }
                if(gui.Button("Cancel", false))
                {
                    _objDetailLayout.CancelEdit();
                }
            }
            else
            {
                // The button state is passed !HasChanges(), so it follows whether the new object
                // has any edits in its session.
                if (gui.Button(mergeIntoBaseSession ? "Save" : "Done", true, !session.HasChanges()))
                {
                    if (mergeIntoBaseSession)
                    {
                        // The save runs asynchronously. If it fails, nothing is closed and the
                        // popup keeps its edits.
                        Saver.StartSave(session, _clientState, success =>
                        {
                            if (success)
                            {
                                // The object is fetched again from BaseSession because newObject
                                // belongs to the private session. Callers therefore receive the
                                // base-session instance.
                                var obj = _clientState.BaseSession.GetObjFromGuid<RootEntity>(newObject.ObjId).OrThrow();
                                _onCreated(obj);
                                _clientState.Popups.Close(this);
                            }
                        });
                    }
                    else
                    {
                        // Without merging, the object from the private session is passed on as it
                        // is, without being saved.
                        var obj = newObject;
                        _onCreated(obj);
                        _clientState.Popups.Close(this);
                    }
                }
                if (gui.Button("Edit layout", false, icon: Icons.Edit))
                {
                    _objDetailLayout.EnterEditMode();
                }
            }
        }
    }

    public string GetTitle()
    {
        return titleText;
    }

    public static string UriStart = "ixdator://create/";

    public string GetUri()
    {
        return ConstructUri(entityToCreateId);
    }

    public static string ConstructUri(EntityDefinition entityDefinition)
    {
        return ConstructUri(entityDefinition.Id);
    }

    public static string ConstructUri(Guid entityDefinitionId)
    {
        return UriStart + entityDefinitionId.ToString();
    }

    public static new IPanel? ConstructFromUri(string uri, ClientState clientState)
    {
        // The prefix check ignores case. The remainder must parse as a Guid and match an
        // EntityDefinition in the model collection, and otherwise null is returned.
        if(!uri.StartsWith(UriStart, StringComparison.InvariantCultureIgnoreCase))
        {
            return null;
        }
        var cut = uri.AsSpan().Slice(UriStart.Length);
        if(Guid.TryParse(cut, out var objGuid) && clientState.BaseSession.ModelCollection.TryGetById<EntityDefinition>(objGuid, out var entityDef))
        {
            // A panel opened from a URI sets no initial values and, once the object is created,
            // opens it in the workspace.
            return new CreateObjectPanel(entityDef, clientState, _ => {  }, e => {
                clientState.Workspace.Open(e);
            });
        }

        return null;
    }

    public void Dispose()
    {
        // A session this panel does not own is left to its owner.
        if(ownsSession)
        {
            session.Dispose();
        }
    }
}
