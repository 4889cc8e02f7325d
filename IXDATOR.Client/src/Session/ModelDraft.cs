using System.Collections.Immutable;
using System.Text;
using IXDATOR.Core;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Host;

namespace IXDATOR.Client.Session;

/// <summary>
/// The client side of the model editor. This owns the model draft: the active model's definition with
/// the staged edits applied, the undo and redo history, and saving the staged edits to the server.
/// The draft is rebased only when the published model collection changes and there is nothing staged.
/// </summary>
internal sealed class ModelDraft
{
    ClientState _clientState;

    /// <summary>The definition the draft started from.</summary>
    ModelData _baseline;

    /// <summary>The model being edited: <c>_baseline</c> with the staged edits applied.</summary>
    ModelData _draft;

    /// <summary>The production model version the baseline was taken from.</summary>
    int _baseVersion;

    /// <summary>The production collection the baseline was taken from.</summary>
    ModelCollection _published;

    /// <summary>The collection the screens bind to: production with the draft model swapped in.</summary>
    ModelCollection _collection;

    /// <summary>Drafts that undo walks back through, oldest first.</summary>
    readonly List<ModelData> _undo = new List<ModelData>();

    /// <summary>Drafts that redo walks forward through; cleared by a fresh edit.</summary>
    readonly List<ModelData> _redo = new List<ModelData>();

    // The diff between the model and its baseline is at once the staged-change list, the dirty flag and
    // the thing checked before saving, so it is computed once per draft state and held until an edit or
    // discard replaces one of the two models.
    ModelData _diffBaseline;

    ModelData _diffDraft;

    (ImmutableArray<ModelEdit> Edits, string Blocked) _diff = (ImmutableArray<ModelEdit>.Empty, null);

    /// <summary>The collection <see cref="_fieldTypes" /> was gathered from; the list is rebuilt only when the collection changes.</summary>
    ModelCollection _fieldTypesFrom;

    /// <summary>Every field type in the collection, reused between repaints; it changes only with the models.</summary>
    readonly List<FieldType> _fieldTypes = new List<FieldType>();

    public ModelDraft(ClientState clientState)
    {
        _clientState = clientState;
        _baseVersion = -1;
    }

    /// <summary>Why the draft cannot be built into a collection, or null when it can.</summary>
    public string Error { get; private set; }

    public bool IsDirty
    {
        get
        {
            (ImmutableArray<ModelEdit> Edits, string Blocked) diff = Diff();
            return diff.Blocked != null || diff.Edits.Length > 0;
        }
    }

    (ImmutableArray<ModelEdit> Edits, string Blocked) Diff()
    {
        if (ReferenceEquals(_baseline, _diffBaseline) && ReferenceEquals(_draft, _diffDraft))
            return _diff;
        _diffBaseline = _baseline;
        _diffDraft = _draft;
        _diff = ReferenceEquals(_baseline, _draft)
            ? (ImmutableArray<ModelEdit>.Empty, (string)null)
            : ModelDiff.Between(_baseline, _draft);
        return _diff;
    }

    /// <summary>Whether there is a staged change to walk back.</summary>
    public bool CanUndo => _undo.Count > 0;

    /// <summary>Whether an undone change can be walked forward again.</summary>
    public bool CanRedo => _redo.Count > 0;

    public bool IsSaving { get; private set; }

    /// <summary>The model collection the screens bind to: the active model with every staged change applied.</summary>
    public ModelCollection Collection
    {
        get
        {
            Sync();
            return _collection;
        }
    }

    /// <summary>
    /// Whether <paramref name="model" /> may be edited: only the active model can be changed; the other
    /// models come from plugins.
    /// </summary>
    public bool IsEditable(Model model) => model.Key == _clientState.ActiveModelKey;

    /// <summary>
    /// Brings the draft up to the model the server has published. A changed collection is adopted, and
    /// the draft rebased onto the active model when there are no staged changes.
    /// </summary>
    void Sync()
    {
        ModelCollection published = _clientState.BaseSession.ModelCollection;
        if (ReferenceEquals(published, _published) && _baseline != null)
            return;
        _published = published;
        if (!published.TryGetModel(_clientState.ActiveModelKey, out Model model))
        {
            _collection = published;
            return;
        }
        if (_baseline == null || !IsDirty)
        {
            _baseline = model.Data;
            _draft = _baseline;
            _baseVersion = _clientState.BaseSession.DbEnvironment.ModelVersion;
            _undo.Clear();
            _redo.Clear();
        }
        Rebuild();
    }

    /// <summary>
    /// Applies an edit to the draft. An edit that leaves the draft equal to what it was is ignored;
    /// otherwise the previous draft joins the undo history.
    /// </summary>
    public void Edit(Func<ModelData, ModelData> update)
    {
        Sync();
        if (_draft == null)
            return;
        ModelData next = update(_draft);
        if (next == _draft)
            return;
        _undo.Add(_draft);
        _redo.Clear();
        _draft = next;
        Rebuild();
    }

    public Guid CreateEntity(string name)
    {
        Sync();
        if (_draft == null)
            return Guid.Empty;
        Guid id = Guid.NewGuid();
        string key = DeriveKey(name, candidate => _draft.TypeDefinitions.Any(e => string.Equals(e.Key, candidate, StringComparison.Ordinal)));
        Edit(model => ModelEdits.AddEntity(model, new EntityData { Id = id, Name = name, Key = key }));
        return id;
    }

    bool IsNewEntity(Guid id) =>
        _baseline != null && _draft.TypeDefinitions.Any(e => e.Id == id) && !_baseline.TypeDefinitions.Any(e => e.Id == id);

    bool IsNewField(Guid id) =>
        _baseline != null && _draft.FieldDefinitions.Any(f => f.Id == id) && !_baseline.FieldDefinitions.Any(f => f.Id == id);

    bool IsNewReference(Guid id) =>
        _baseline != null && _draft.References.Any(r => r.Id == id) && !_baseline.References.Any(r => r.Id == id);

    public void RenameEntity(Guid entityId, string name)
    {
        Sync();
        if (_draft == null)
            return;
        if (!IsNewEntity(entityId))
        {
            Edit(model => ModelEdits.WithEntity(model, entityId, entity => entity with { Name = name }));
            return;
        }
        Edit(model =>
        {
            // A new entity's key is re-derived from the name while the entity has not been saved yet.
            EntityData current = model.TypeDefinitions.First(e => e.Id == entityId);
            string key = DeriveKey(name, candidate => model.TypeDefinitions.Any(e => e.Id != entityId && string.Equals(e.Key, candidate, StringComparison.Ordinal)));
            if (key == current.Key)
                return ModelEdits.WithEntity(model, entityId, e => e with { Name = name });
            // Fields, references and the parent references of entities inheriting from it carry the key as well.
            string from = model.Key + "." + current.Key, to = model.Key + "." + key;
            model = ModelEdits.WithEntity(model, entityId, e => e with { Name = name, Key = key });
            foreach (FieldData field in model.FieldDefinitions.Where(f => f.OwningEntityRef.Key == from).ToList())
                model = ModelEdits.WithField(model, field.Id, f => f with { OwningEntityRef = new ModelItemRef<EntityDefinition>(to) });
            foreach (EntityData child in model.TypeDefinitions.Where(e => e.ParentRef?.Key == from).ToList())
                model = ModelEdits.WithEntity(model, child.Id, c => c with { ParentRef = new ModelItemRef<EntityDefinition>(to) });
            foreach (ReferenceData reference in model.References.Where(r => r.Source.EntityRef.Key == from || r.Target.EntityRef.Key == from).ToList())
                model = ModelEdits.WithReference(model, reference.Id, r => r with
                {
                    Source = r.Source.EntityRef.Key == from ? r.Source with { EntityRef = new ModelItemRef<EntityDefinition>(to) } : r.Source,
                    Target = r.Target.EntityRef.Key == from ? r.Target with { EntityRef = new ModelItemRef<EntityDefinition>(to) } : r.Target
                });
            return model;
        });
    }

    public void SetEntityAbstract(Guid entityId, bool isAbstract) =>
        Edit(model => ModelEdits.WithEntity(model, entityId, entity => entity with { IsAbstract = isAbstract }));

    public void SetEntityIcon(Guid entityId, string icon) =>
        Edit(model => ModelEdits.WithEntity(model, entityId, entity => entity with { Icon = icon }));

    /// <summary>
    /// Removes the entity and its own fields and references; entities inheriting from it take over its
    /// parent. Anything that still lands on it from a model other than the active one is reported
    /// rather than removed.
    /// </summary>
    public string DeleteEntity(Guid entityId)
    {
        Sync();
        if (_draft == null || !_collection.TryGetById(entityId, out EntityDefinition entity))
            return "That entity is not in the model any more.";
        if (!IsEditable(entity.Model))
            return $"'{entity.Name}' belongs to '{entity.Model.Key}', which comes from a plugin.";
        string fullKey = entity.FullKey;
        string blocker = Blocker(fullKey);
        if (blocker != null)
            return blocker;
        Edit(model =>
        {
            foreach (FieldData field in model.FieldDefinitions.Where(f => f.OwningEntityRef.Key == fullKey).ToList())
                model = ModelEdits.RemoveField(model, field.Id);
            foreach (ReferenceData reference in model.References.Where(r => r.Source.EntityRef.Key == fullKey || r.Target.EntityRef.Key == fullKey).ToList())
                model = ModelEdits.RemoveReference(model, reference.Id);
            foreach (EntityData child in model.TypeDefinitions.Where(e => e.ParentRef?.Key == fullKey).ToList())
                model = ModelEdits.WithEntity(model, child.Id, c => c with { ParentRef = entity.Data.ParentRef });
            return ModelEdits.RemoveEntity(model, entityId);
        });
        return null;
    }

    /// <summary>What still lands on <paramref name="fullKey" />, held by a model other than the active one.</summary>
    string Blocker(string fullKey)
    {
        foreach (FieldDefinition field in _collection.FieldDefinitions)
            if (field.Data.OwningEntityRef.Key == fullKey && !IsEditable(field.Model))
                return $"Field '{field.Name}' in '{field.Model.Key}' is on this entity.";
        foreach (EntityDefinition child in _collection.EntityDefinitions)
            if (child.Data.ParentRef?.Key == fullKey && !IsEditable(child.Model))
                return $"Entity '{child.Name}' in '{child.Model.Key}' inherits from it.";
        foreach (ReferenceDefinition reference in _collection.References)
            if ((reference.Data.Source.EntityRef.Key == fullKey || reference.Data.Target.EntityRef.Key == fullKey) && !IsEditable(reference.Model))
                return $"Reference '{reference.Source.Name}' in '{reference.Model.Key}' points at it.";
        return null;
    }

    public Guid CreateField(EntityDefinition owner, string name, FieldType fieldType)
    {
        Sync();
        if (_draft == null)
            return Guid.Empty;
        Guid id = Guid.NewGuid();
        string ownerKey = owner.FullKey;
        string key = DeriveKey(name, candidate => EndpointKeyTaken(ownerKey, candidate));
        Edit(model =>
        {
            model = WithImport(model, owner.Model.Key);
            model = WithImport(model, fieldType.Model.Key);
            return ModelEdits.AddField(model, new FieldData
            {
                Id = id,
                Name = name,
                Key = key,
                OwningEntityRef = new ModelItemRef<EntityDefinition>(ownerKey),
                FieldTypeInfo = new FieldTypeInfo { Ref = new ModelItemRef<FieldType>(fieldType.FullKey) }
            });
        });
        return id;
    }

    public void RenameField(Guid fieldId, string name)
    {
        Sync();
        if (_draft == null)
            return;
        // A new field is simply re-keyed from its name.
        bool isNew = IsNewField(fieldId);
        Edit(model => ModelEdits.WithField(model, fieldId, field =>
        {
            if (!isNew)
                return field with { Name = name };
            string key = DeriveKey(name, candidate => EndpointKeyTaken(field.OwningEntityRef.Key, candidate, fieldId));
            return field with { Name = name, Key = key };
        }));
    }

    public void SetFieldMandatory(Guid fieldId, bool mandatory) =>
        Edit(model => ModelEdits.WithField(model, fieldId, field => field with { IsMandatory = mandatory }));

    public void SetFieldIndexed(Guid fieldId, bool indexed) =>
        Edit(model => ModelEdits.WithField(model, fieldId, field => field with { IsIndexed = indexed }));

    public void SetFieldType(Guid fieldId, FieldType fieldType)
    {
        Edit(model => ModelEdits.WithField(WithImport(model, fieldType.Model.Key), fieldId,
            field =>
            {
                ControlInfo defaultControl = field.DefaultControl;
                return field with
                {
                    FieldTypeInfo = new FieldTypeInfo { Ref = new ModelItemRef<FieldType>(fieldType.FullKey) },
                    DefaultControl = defaultControl == null || _collection.GetByKey<Control>(defaultControl.Ref.Key) is Control current && current.Supports(fieldType)
                        ? defaultControl
                        : null
                };
            }));
    }

    public void SetFieldTypeData(Guid fieldId, string data) =>
        Edit(model => ModelEdits.WithField(model, fieldId, field => field with { FieldTypeInfo = field.FieldTypeInfo with { Data = data } }));

    /// <summary>Sets the default control, discarding any previously configured data — it belonged to the old control.</summary>
    public void SetFieldControl(FieldDefinition field, Control control)
    {
        if (!ReferenceEquals(control, field.GetDefaultControl().Control))
            SetFieldControlInfo(field, control, null);
    }

    public void SetFieldControlData(FieldDefinition field, string data) =>
        SetFieldControlInfo(field, field.GetDefaultControl().Control, data);

    void SetFieldControlInfo(FieldDefinition field, Control control, string data)
    {
        ControlInfo info = ControlInfoFor(control, data, ReferenceEquals(control, field.FieldType.DefaultControl));
        Edit(model => ModelEdits.WithField(info == null ? model : WithImport(model, control.Model.Key), field.Id,
            fieldData => fieldData with { DefaultControl = info }));
    }

    /// <summary>
    /// The control recorded on the model: none at all when it is the type's default with nothing
    /// configured.
    /// </summary>
    static ControlInfo ControlInfoFor(Control control, string data, bool isDefaultControl) =>
        isDefaultControl && data == null ? null : new ControlInfo { Ref = new ModelItemRef<Control>(control.FullKey), Data = data };

    public void DeleteField(Guid fieldId) =>
        Edit(model => ModelEdits.RemoveField(model, fieldId));

    /// <summary>
    /// Every field type the collection defines, sorted by name; the list is reused between repaints and
    /// rebuilt only when the collection changes.
    /// </summary>
    public List<FieldType> FieldTypes()
    {
        Sync();
        if (ReferenceEquals(_fieldTypesFrom, _collection))
            return _fieldTypes;
        _fieldTypes.Clear();
        foreach (Model model in _collection.Models)
            foreach (FieldType fieldType in model.CustomFieldTypes)
                _fieldTypes.Add(fieldType);
        _fieldTypes.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        _fieldTypesFrom = _collection;
        return _fieldTypes;
    }

    public Guid CreateReference(EntityDefinition source, EntityDefinition target)
    {
        Sync();
        if (_draft == null)
            return Guid.Empty;
        Guid id = Guid.NewGuid();
        string sourceKey = DeriveKey(target.Name, candidate => EndpointKeyTaken(source.FullKey, candidate));
        string targetKey = DeriveKey(source.Name, candidate => EndpointKeyTaken(target.FullKey, candidate) || (source == target && candidate == sourceKey));
        Edit(model =>
        {
            model = WithImport(model, source.Model.Key);
            model = WithImport(model, target.Model.Key);
            return ModelEdits.AddReference(model, new ReferenceData
            {
                Id = id,
                Source = new ReferenceFieldData { Id = Guid.NewGuid(), Name = target.Name, Key = sourceKey, EntityRef = new ModelItemRef<EntityDefinition>(source.FullKey), RefType = RefType.Multiple },
                Target = new ReferenceFieldData { Id = Guid.NewGuid(), Name = source.Name, Key = targetKey, EntityRef = new ModelItemRef<EntityDefinition>(target.FullKey), RefType = RefType.SingleOptional }
            });
        });
        return id;
    }

    /// <summary>
    /// Whether <paramref name="candidate" /> is already a field or endpoint key on the entity, leaving
    /// alone the field or endpoint being renamed — which is allowed to keep its own key.
    /// </summary>
    bool EndpointKeyTaken(string entityFullKey, string candidate, Guid ignoredId = default)
    {
        foreach (FieldData field in _draft.FieldDefinitions)
            if (field.Id != ignoredId && field.OwningEntityRef.Key == entityFullKey && string.Equals(field.Key, candidate, StringComparison.Ordinal))
                return true;
        foreach (ReferenceData reference in _draft.References)
        {
            if (reference.Source.Id != ignoredId && reference.Source.EntityRef.Key == entityFullKey && string.Equals(reference.Source.Key, candidate, StringComparison.Ordinal))
                return true;
            if (reference.Target.Id != ignoredId && reference.Target.EntityRef.Key == entityFullKey && string.Equals(reference.Target.Key, candidate, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    public void RenameReferenceField(Guid referenceId, bool isSource, string name)
    {
        Sync();
        if (_draft == null)
            return;
        // A new reference is re-keyed from its names like any new model item; one that has already been
        // saved keeps its key and is only relabelled.
        bool isNew = IsNewReference(referenceId);
        Edit(model => ModelEdits.WithReference(model, referenceId, reference =>
        {
            ReferenceFieldData endpoint = isSource ? reference.Source : reference.Target;
            ReferenceFieldData next = endpoint with { Name = name };
            if (isNew)
                next = next with { Key = DeriveKey(name, candidate => EndpointKeyTaken(endpoint.EntityRef.Key, candidate, endpoint.Id)) };
            return isSource ? reference with { Source = next } : reference with { Target = next };
        }));
    }

    public void SetReferenceType(Guid referenceId, bool isSource, RefType refType) =>
        UpdateReferenceEndpoint(referenceId, isSource, endpoint =>
        {
            // A control that does not support the new type is dropped.
            ControlInfo defaultControl = endpoint.DefaultControl;
            return endpoint with
            {
                RefType = refType,
                DefaultControl = defaultControl == null || _collection.GetByKey<Control>(defaultControl.Ref.Key) is Control current && current.Supports(refType)
                    ? defaultControl
                    : null
            };
        });

    /// <summary>
    /// Sets the endpoint's default control, discarding the data left by the previous one — a control
    /// configures itself with its own opaque format, so its old value has no meaning on the new one.
    /// </summary>
    public void SetReferenceControl(ReferenceField referenceField, Control control)
    {
        if (!ReferenceEquals(control, referenceField.GetDefaultControl().Control))
            SetReferenceControlInfo(referenceField, control, null);
    }

    public void SetReferenceControlData(ReferenceField referenceField, string data) =>
        SetReferenceControlInfo(referenceField, referenceField.GetDefaultControl().Control, data);

    void SetReferenceControlInfo(ReferenceField referenceField, Control control, string data)
    {
        ControlInfo info = ControlInfoFor(control, data, control.FullKey == ReferenceField.DefaultControlRef(referenceField.RefType).Key);
        Edit(model => ModelEdits.WithReference(info == null ? model : WithImport(model, control.Model.Key), referenceField.Reference.Id,
            reference => WithEndpoint(reference, referenceField.IsSource, endpoint => endpoint with { DefaultControl = info })));
    }

    void UpdateReferenceEndpoint(Guid referenceId, bool isSource, Func<ReferenceFieldData, ReferenceFieldData> update) =>
        Edit(model => ModelEdits.WithReference(model, referenceId, reference => WithEndpoint(reference, isSource, update)));

    static ReferenceData WithEndpoint(ReferenceData reference, bool isSource, Func<ReferenceFieldData, ReferenceFieldData> update)
    {
        return isSource ? reference with { Source = update(reference.Source) } : reference with { Target = update(reference.Target) };
    }

    public void DeleteReference(Guid referenceId) =>
        Edit(model => ModelEdits.RemoveReference(model, referenceId));

    /// <summary>Sets or clears the entity's parent.</summary>
    public void SetEntityParent(Guid entityId, EntityDefinition parent)
    {
        Edit(model =>
        {
            if (parent != null)
                model = WithImport(model, parent.Model.Key);
            return ModelEdits.WithEntity(model, entityId, entity =>
            {
                EntityData edited = entity with { ParentRef = parent != null ? new ModelItemRef<EntityDefinition>(parent.FullKey) : null };
                return edited;
            });
        });
    }

    public void SetEntityDisplayNameField(Guid entityId, FieldDefinition field) =>
        SetEntityFieldRef(entityId, field, (entity, fieldRef) => entity with { DisplayNameFieldRef = fieldRef });

    public void SetEntityIdentityField(Guid entityId, FieldDefinition field) =>
        SetEntityFieldRef(entityId, field, (entity, fieldRef) => entity with { IdentityFieldRef = fieldRef });

    public void SetEntityStatusField(Guid entityId, FieldDefinition field) =>
        SetEntityFieldRef(entityId, field, (entity, fieldRef) => entity with { StatusFieldRef = fieldRef });

    void SetEntityFieldRef(Guid entityId, FieldDefinition field, Func<EntityData, ModelItemRef<FieldDefinition>?, EntityData> update)
    {
        Edit(model =>
        {
            // Naming a field from another model is an import like any other.
            if (field != null)
                model = WithImport(model, field.Model.Key);
            ModelItemRef<FieldDefinition>? fieldRef = field != null ? new ModelItemRef<FieldDefinition>(field.FullKey) : null;
            return ModelEdits.WithEntity(model, entityId, entity => update(entity, fieldRef));
        });
    }

    /// <summary>
    /// Adds <paramref name="importedKey" /> to <paramref name="model" />'s imports, unless it is the model
    /// itself, is already imported, or is already visible to the model.
    /// </summary>
    ModelData WithImport(ModelData model, string importedKey)
    {
        if (importedKey == model.Key || model.ImportedModelKeys.Contains(importedKey))
            return model;
        // A model that can already see the other one needs no import.
        if (_published.TryGetModel(model.Key, out Model owner)
            && _published.TryGetModel(importedKey, out Model imported)
            && owner.CanSee(imported))
            return model;
        return model with { ImportedModelKeys = model.ImportedModelKeys.Add(importedKey) };
    }

    /// <summary>
    /// A guess at a code name for a label: the label's letters, digits and underscores joined together,
    /// with <paramref name="taken" /> consulted so two fields or entities under one owner cannot clash.
    /// </summary>
    public static string DeriveKey(string name, Func<string, bool> taken)
    {
        StringBuilder sb = new StringBuilder(name.Length);
        foreach (char letter in name)
        {
            if (char.IsLetterOrDigit(letter) || letter == '_')
                sb.Append(letter);
        }
        if (sb.Length == 0 || (!char.IsLetter(sb[0]) && sb[0] != '_'))
            sb.Insert(0, '_');
        string key = sb.ToString();
        if (!taken(key))
            return key;
        for (int i = 2; ; i++)
        {
            string candidate = key + i;
            if (!taken(candidate))
                return candidate;
        }
    }

    /// <summary>Steps the draft back to its prior state.</summary>
    public void Undo()
    {
        if (_undo.Count == 0)
            return;
        _redo.Add(_draft);
        _draft = _undo[_undo.Count - 1];
        _undo.RemoveAt(_undo.Count - 1);
        Rebuild();
    }

    /// <summary>Steps the draft forward to a change undo walked back.</summary>
    public void Redo()
    {
        if (_redo.Count == 0)
            return;
        _undo.Add(_draft);
        _draft = _redo[_redo.Count - 1];
        _redo.RemoveAt(_redo.Count - 1);
        Rebuild();
    }

    /// <summary>Reverts every staged change, back to the baseline.</summary>
    public void Discard()
    {
        if (_baseline == null)
            return;
        _draft = _baseline;
        _undo.Clear();
        _redo.Clear();
        Rebuild();
    }

    /// <summary>
    /// The draft as the collection the screens bind to: the published collection with the draft model
    /// swapped in. A draft that cannot build a valid collection keeps the last good one and reports why.
    /// </summary>
    void Rebuild()
    {
        try
        {
            _collection = _published.WithModel(_draft);
            Error = null;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
    }

    /// <summary>
    /// Saves the staged changes. Only the edits travel, together with the model version they were made
    /// against; when the server reports that version as stale, the published model is fetched and the
    /// edits are replayed on it.
    /// </summary>
    public void Save()
    {
        Sync();
        if (!IsDirty || IsSaving || Error != null)
            return;
        (ImmutableArray<ModelEdit> edits, string blocked) = Diff();
        if (blocked != null)
        {
            _clientState.Notifications.Add(Notification.Create("Cannot save model changes", blocked, Icons.Error));
            return;
        }
        if (edits.Length == 0)
            return;
        IsSaving = true;
        ModelData sent = _draft;
        ClientData.RunAsync(async () =>
        {
            try
            {
                ModelSaveResult result = await _clientState.ServerProcedures.SaveModel(edits.AsSpan().ToArray(), _baseVersion);
                if (result.Success)
                {
                    // The same edits are applied locally, so the local model matches the server's
                    // without reading it back. Edits made since the save was sent stay staged.
                    _clientState.ModelApplier.ApplyEdits(edits.AsSpan().ToArray(), result.ModelVersion);
                    _baseline = sent;
                    _baseVersion = result.ModelVersion;
                    _undo.Clear();
                    _redo.Clear();
                    return;
                }
                if (!result.Stale)
                {
                    _clientState.Notifications.Add(Notification.Create("Model change rejected", result.Error, Icons.Error));
                    return;
                }
                // The model moved on: take the published model, then replay the staged edits on it, with
                // those made since the save was sent. Edits that no longer fit the published model are
                // dropped, telling the user why.
                _clientState.ModelApplier.Apply(await _clientState.ServerProcedures.GetModel());
                Rebase(Diff().Edits);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                _clientState.Notifications.Add(Notification.CreateFromException("Failed to save the model", ex));
            }
            finally
            {
                IsSaving = false;
            }
        });
    }

    /// <summary>Replays staged edits on the published model, or drops them when that fails.</summary>
    void Rebase(IReadOnlyList<ModelEdit> edits)
    {
        ModelCollection published = _clientState.BaseSession.ModelCollection;
        if (!published.TryGetModel(_clientState.ActiveModelKey, out Model model))
            return;
        try
        {
            ModelData draft = model.Data;
            foreach (ModelEdit edit in edits)
                draft = ModelEditing.Apply(draft, edit);
            _published = published;
            _baseline = model.Data;
            _draft = draft;
            _baseVersion = _clientState.BaseSession.DbEnvironment.ModelVersion;
            _undo.Clear();
            _redo.Clear();
            Rebuild();
            _clientState.Notifications.Add(Notification.Create("Model moved underneath these edits", "The staged changes were replayed onto the published model. Review them and save again.", Icons.Warning));
        }
        catch (Exception ex)
        {
            _published = published;
            _baseline = model.Data;
            _draft = _baseline;
            _undo.Clear();
            _redo.Clear();
            Rebuild();
            _clientState.Notifications.Add(Notification.Create("Staged model changes were dropped", "They no longer fit the published model: " + ex.Message, Icons.Error));
        }
    }
}
