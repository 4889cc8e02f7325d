/*
 * Shows one object from the client object store by its id, building the detail layout only once
 * the object has been found. Until then it draws a loading or not-found message, and the icon and
 * title follow the same lookup state. A field focus requested before the layout exists is stored
 * and applied when the layout is built. The panel's URI is the prefix followed by the object's
 * GUID, and ConstructFromUri parses that form back.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.Client.Session;
using IXDATOR.Client.Ui.Panels.Objects;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;
using System;

namespace IXDATOR.Client.Ui.Panels;

/**
 * Panel to view and edit an Obj of any kind (that is in BaseModel.Entities).
 */
internal class ObjectDetailPanel : IPanel
{
    public ObjectDetailPanel(Guid objId, ClientState clientState)
    {
        ObjId = objId;
        _clientState = clientState;
        _options = new ObjDetailLayout.ObjDetailOptions {ShowErrors = true, MarkMandatoryFields = false};
    }

    public ObjectDetailPanel(RootEntity obj, ClientState clientState)
        : this(obj.ObjId, clientState)
    {
    }

    public bool BreadcrumbContains(Guid obj)
    {
        // False while the layout has not been built yet.
        return _objDetailLayout?._breadcrumbs.Any(x => x.ObjId == obj) ?? false;
    }


    public string GetIcon()
    {
        // Looks the object up on every call, so the icon changes to the entity's own icon once
        // loading finishes.
        var (state, obj) = _clientState.ClientObjStore.GetObjByGuid(ObjId);
        return state == State.Found ? obj.GetEntityDefinition().Icon : Icons.Default;
    }

    public string GetTitle()
    {
        var (state, obj) = _clientState.ClientObjStore.GetObjByGuid(ObjId);
        // Any lookup state other than the three handled here throws.
        return state switch
        {
            State.Loading => "Loading...",
            State.Found => obj.DisplayName,
            State.NotFound => "Obj not found",
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    public void DrawGui(Gui gui, bool focused)
    {
        using var _ = gui.Node(Size.Expand()).Padding(10).Enter();
        var (state, obj) = _clientState.ClientObjStore.GetObjByGuid(ObjId);
        if (state == State.Loading)
        {
            gui.DrawText("Loading...");
            return;
        }

        if (state == State.NotFound)
        {
            gui.DrawText($"Object not found {ObjId}");
            return;
        }

        // Built on the first frame the object is found; later frames reuse the same layout.
        if (_objDetailLayout == null)
        {
            _objDetailLayout =
                new ObjDetailLayout(obj, _clientState, _clientState.BaseSession, _options);

            if (_pendingFocusField is { } fieldToFocus)
            {
                _objDetailLayout.TryFocusField(fieldToFocus);
            }

            // Cleared whether or not focusing succeeded, so a pending focus is tried at most once.
            _pendingFocusField = null;
        }

        // A true result from Draw starts a save of the object's session.
        if (_objDetailLayout.Draw(gui))
        {
            Saver.StartSave(obj.DbSession!, _clientState);
        }
    }

    public string GetUri()
    {
        return ConstructUri(ObjId);
    }

    public static string ConstructUri(RootEntity entity)
    {
        return ConstructUri(entity.ObjId);
    }

    public static string ConstructUri(Guid entityId)
    {
        return UriStart + entityId;
    }

    /**
     * Returns null on error.
     */
    public static IPanel? ConstructFromUri(string uri, ClientState clientState)
    {
        if (!uri.StartsWith(UriStart, StringComparison.OrdinalIgnoreCase))
            return null;

        // The text after the prefix must parse as a GUID; anything else yields null.
        if (Guid.TryParse(uri.AsSpan()[UriStart.Length..], out var entityId))
            return new ObjectDetailPanel(entityId, clientState);

        return null;
    }


    /// <summary>
    /// Before the layout exists the request is stored and reported as successful, even though it is
    /// only tried once the layout is built.
    /// </summary>
    public bool TryFocusField(Guid fieldId)
    {
        if (_objDetailLayout == null)
        {
            _pendingFocusField = fieldId;
            return true;
        }

        return _objDetailLayout.TryFocusField(fieldId);
    }

    public readonly Guid ObjId;
    private readonly ClientState _clientState;
    private ObjDetailLayout? _objDetailLayout;
    private ObjDetailLayout.ObjDetailOptions _options;
    private Guid? _pendingFocusField;
    public static string UriStart = "ixdator://obj/";
}
