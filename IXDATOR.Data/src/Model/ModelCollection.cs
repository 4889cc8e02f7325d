using IXDATOR.Data.PluginInterfaces;
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace IXDATOR.Data.Model;

/// <summary>
/// One fully linked version of the whole model.
///
/// An immutable snapshot: to change the model, a new one is built and swapped in as a single reference.
/// </summary>
public sealed class ModelCollection
{
	/// <summary>
	/// The key of the root entity in the base model, which every entity without an explicit
	/// parent inherits from.
	/// </summary>
	public const string RootEntityKey = BaseModelKey + ".RootEntity";

	public const string BaseModelKey = "BaseModel";
	public const string DefaultActiveModelKey = "LocalModel";

	/// <summary>
	/// What this snapshot was built from, retained so a changed model can rebuild with one model
	/// swapped in while the rest are carried straight across.
	/// </summary>
	internal ImmutableArray<ModelData> Sources { get; private set; }

	public ImmutableArray<Model> Models { get; private set; }
	public ImmutableArray<EntityDefinition> EntityDefinitions { get; private set; }

	/// <summary>
	/// The root entity, or null if no model defines it; see <see cref="RootEntityKey"/>.
	/// </summary>
	public EntityDefinition RootEntityDefinition { get; private set; } = null!;

	public ImmutableArray<FieldDefinition> FieldDefinitions { get; private set; }
	public ImmutableArray<ReferenceDefinition> References { get; private set; }
	/// <summary>The behaviour of every computed field, built once per field and keyed by the field's ID.</summary>
	internal FrozenDictionary<Guid, IComputedField> ComputedFields { get; private set; } = FrozenDictionary<Guid, IComputedField>.Empty;

	private FrozenDictionary<string, Model> _modelsByKey = FrozenDictionary<string, Model>.Empty;
	private FrozenDictionary<string, IModelItem> _itemsByKey = FrozenDictionary<string, IModelItem>.Empty;
	private FrozenDictionary<Guid, IModelItem> _itemsById = FrozenDictionary<Guid, IModelItem>.Empty;
	private FrozenDictionary<string, ImmutableArray<Model>> _importedBy = FrozenDictionary<string, ImmutableArray<Model>>.Empty;

	internal IFieldTypeResolver FieldTypeResolver { get; }

	private ModelCollection(IFieldTypeResolver fieldTypeResolver)
	{
		FieldTypeResolver = fieldTypeResolver;
	}

	/// <summary>
	/// Builds a snapshot from already loaded model metadata: wires the definitions together,
	/// checks that imports form a sensible graph, and instantiates the plugin features.
	/// </summary>
	/// <param name="fieldTypeResolver">Resolves a class name given in a model to a type.</param>
	/// <remarks>
	/// A collection is immutable once built. To change the model, build a new one with
	/// <see cref="WithModel(ModelData)"/> and swap it in as one unit.
	/// </remarks>
	internal static ModelCollection Create(
		ImmutableArray<ModelData> models,
		IFieldTypeResolver fieldTypeResolver)
	{
		using var trace = PerfTrace.Systrace.BeginEvent("Create ModelCollection");

		var collection = new ModelCollection(fieldTypeResolver);
		collection.Build(models);
		return collection;
	}

	/// <summary>
	/// Builds a snapshot whose plugin features are resolved from one assembly.
	/// </summary>
	internal static ModelCollection Create(
		ImmutableArray<ModelData> models,
		Assembly modelAssembly)
	{
		return Create(models, new AssemblyFieldTypeResolver(modelAssembly));
	}

	internal static ModelCollection Create(
		IEnumerable<ModelData> models,
		Assembly modelAssembly)
	{
		return Create(models.ToImmutableArray(), modelAssembly);
	}

	internal static ModelCollection Create(
		IEnumerable<ModelData> models,
		IFieldTypeResolver fieldTypeResolver)
	{
		return Create(models.ToImmutableArray(), fieldTypeResolver);
	}

	/// <summary>
	/// The snapshot with one model's definition replaced or introduced. All other model
	/// definitions are carried across from <see cref="Sources"/>.
	/// </summary>
	internal ModelCollection WithModel(ModelData model)
	{
		var sources = ImmutableArray.CreateBuilder<ModelData>(Sources.Length + 1);

		var replaced = false;

		foreach (var existing in Sources)
		{
			if (string.Equals(existing.Key, model.Key, StringComparison.Ordinal))
			{
				sources.Add(model);
				replaced = true;
			}
			else
			{
				sources.Add(existing);
			}
		}

		if (!replaced)
		{
			sources.Add(model);
		}

		return Create(sources.ToImmutable(), FieldTypeResolver);
	}

	/// <summary>The snapshot with a model's definition removed, or this one if it was not present.</summary>
	public ModelCollection WithoutModel(string key)
	{
		var sources = Sources.RemoveAll(x => string.Equals(x.Key, key, StringComparison.Ordinal));

		return sources.Length == Sources.Length ? this : Create(sources, FieldTypeResolver);
	}

	/// <summary>
	/// The snapshot with several models replaced or introduced. Definitions sharing a key are
	/// replaced, not merged.
	/// </summary>
	internal ModelCollection WithModels(IEnumerable<ModelData> models)
	{
		var sources = Sources.ToBuilder();
		var changed = false;

		foreach (var model in models)
		{
			var index = -1;

			for (var i = 0; i < sources.Count; i++)
			{
				if (string.Equals(sources[i].Key, model.Key, StringComparison.Ordinal))
				{
					index = i;
					break;
				}
			}

			if (index >= 0)
			{
				sources[index] = model;
			}
			else
			{
				sources.Add(model);
			}

			changed = true;
		}

		return changed ? Create(sources.ToImmutable(), FieldTypeResolver) : this;
	}

	/// <summary>
	/// Resolves a field type named in a model file and instantiates it, falling back to the
	/// resolver's stand-in when the class cannot be resolved.
	/// </summary>
	private IFieldType CreateFieldType(Model model, string fullKey, string className, string? data)
	{
		var type = FieldTypeResolver.Resolve(model.Key, className);

		if (type != null)
		{
			return Instantiate<IFieldType>(type, fullKey, data);
		}

		return FieldTypeResolver.CreateFieldTypeStandIn(fullKey, className, data)
			?? throw Unresolvable(fullKey, className);
	}

	private static T Instantiate<T>(Type type, string fullKey, string? data)
	{
		if (!typeof(T).IsAssignableFrom(type))
		{
			throw new InvalidDataException($"Type '{type.FullName}' behind '{fullKey}' does not implement {typeof(T).Name}.");
		}

		return string.IsNullOrEmpty(data)
			? (T)Activator.CreateInstance(type)!
			: (T)Activator.CreateInstance(type, data)!;
	}

	private static InvalidDataException Unresolvable(string fullKey, string className)
	{
		return new InvalidDataException($"'{fullKey}' refers to unknown type '{className}'.");
	}

	private void Build(ImmutableArray<ModelData> sources)
	{
		Sources = sources;

		var modelsByKey = new Dictionary<string, Model>(sources.Length, StringComparer.Ordinal);
		var itemsByKey = new Dictionary<string, IModelItem>(StringComparer.Ordinal);
		var itemsById = new Dictionary<Guid, IModelItem>();

		var modelBuilder = ImmutableArray.CreateBuilder<Model>(sources.Length);
		var entityBuilder = ImmutableArray.CreateBuilder<EntityDefinition>();
		var fieldDefinitionBuilder = ImmutableArray.CreateBuilder<FieldDefinition>();
		var referenceDefinitionBuilder = ImmutableArray.CreateBuilder<ReferenceDefinition>();

		foreach (var data in sources)
		{
			var model = new Model(data) { Collection = this };

			EnsureValidKey(data.Key, "Model key", allowDots: true);

			if (!modelsByKey.TryAdd(data.Key, model))
			{
				throw new InvalidDataException($"Duplicate model key '{data.Key}'.");
			}

			modelBuilder.Add(model);
		}

		Models = modelBuilder.MoveToImmutable();

		// Imports, and the reverse edges the DAG needs for invalidation.
		var importedByBuilder = new Dictionary<string, ImmutableArray<Model>.Builder>(StringComparer.Ordinal);

		foreach (var model in Models)
		{
			var imported = ImmutableArray.CreateBuilder<Model>(model.Data.ImportedModelKeys.Length);

			foreach (var key in model.Data.ImportedModelKeys)
			{
				if (!modelsByKey.TryGetValue(key, out var dependency))
				{
					throw new InvalidDataException($"Model '{model.Key}' imports unknown model '{key}'.");
				}

				imported.Add(dependency);

				if (!importedByBuilder.TryGetValue(key, out var dependents))
				{
					dependents = ImmutableArray.CreateBuilder<Model>();
					importedByBuilder.Add(key, dependents);
				}

				dependents.Add(model);
			}

			model.ImportedModels = imported.MoveToImmutable();
		}

		ValidateAcyclic();

		// New field types and controls before anything references them.
		foreach (var model in Models)
		{
			var types = ImmutableArray.CreateBuilder<FieldType>(model.Data.CustomFieldTypes.Length);
			var controls = ImmutableArray.CreateBuilder<Control>(model.Data.CustomControls.Length);

			foreach (var fieldType in model.Data.CustomFieldTypes)
			{
				var fullKey = ModelItemRef<FieldType>.Create(model.Key, fieldType.Key).Key;
				var className = fieldType.FieldTypeClass.FullyQualifiedName;

				var instance = CreateFieldType(model, fullKey, className, null);

				var type = new FieldType(fieldType)
				{
					FullKey = fullKey,
					Model = model,
					FieldTypeCSharp = instance.GetType(),
					FieldTypeInstance = instance,
					InstanceFactory = data => CreateFieldType(model, fullKey, className, data),
				};

				types.Add(type);
				Register(type.FullKey, type);
			}

			foreach (var control in model.Data.CustomControls)
			{
				var customControl = new Control(control)
				{
					FullKey = ModelItemRef<FieldType>.Create(model.Key, control.Key).Key,
					Model = model
				};

				controls.Add(customControl);
				Register(customControl.FullKey, customControl);
			}

			model.CustomFieldTypes = types.MoveToImmutable();
			model.Controls = controls.MoveToImmutable();
		}

		// Cross references once every type and control exists: a new type's default control may
		// be in another model.
		foreach (var model in Models)
		{
			foreach (var control in model.Controls)
			{
				var fieldTypes = ImmutableArray.CreateBuilder<FieldType>(control.Data.SupportedFieldTypes.Length);

				foreach (var fieldTypeRef in control.Data.SupportedFieldTypes)
				{
					var fieldType = ResolveItem<FieldType>(fieldTypeRef);

					CheckSees(model, fieldType.Model, fieldTypeRef.Key);

					fieldTypes.Add(fieldType);
				}

				control.SupportedFieldTypes = fieldTypes.MoveToImmutable();
			}

			foreach (var fieldType in model.CustomFieldTypes)
			{
				var @default = fieldType.Data.DefaultControl;
				var defaultControl = ResolveItem<Control>(@default);

				CheckSees(model, defaultControl.Model, @default.Key);

				if (!defaultControl.Supports(fieldType))
				{
					throw new InvalidDataException(
						$"Control '{defaultControl.FullKey}' is the default for field type '{fieldType.FullKey}', " +
						$"which it does not list as supported.");
				}

				fieldType.DefaultControl = defaultControl;
			}
		}

		// Entities.
		foreach (var model in Models)
		{
			var builder = ImmutableArray.CreateBuilder<EntityDefinition>(model.Data.TypeDefinitions.Length);

			foreach (var entityData in model.Data.TypeDefinitions)
			{
				EnsureValidKey(entityData.Key, "Entity key", allowDots: false);

				var fullKey = ModelItemRef<EntityDefinition>.Create(model.Key, entityData.Key).Key;

				var entity = new EntityDefinition(entityData)
				{
					FullKey = fullKey,
					Model = model,
				};

				builder.Add(entity);
				entityBuilder.Add(entity);

				Register(entity.FullKey, entity);
			}

			model.TypeDefinitions = builder.MoveToImmutable();
		}

		EntityDefinitions = entityBuilder.ToImmutable();

		// Fields, grouped by their owning entity rather than by the model that declares them.
		var fieldBuilders = new Dictionary<Guid, ImmutableArray<FieldDefinition>.Builder>();

		foreach (var model in Models)
		{
			foreach (var fieldData in model.Data.FieldDefinitions)
			{
				EnsureValidKey(fieldData.Key, "Field key");

				var owningEntity = ResolveItem<EntityDefinition>(fieldData.OwningEntityRef);

				CheckSees(model, owningEntity.Model, fieldData.OwningEntityRef.Key);

				var field = new FieldDefinition(fieldData)
				{
					FullKey = FieldFullKey(owningEntity, model, fieldData.Key),
					Model = model,
					OwningEntity = owningEntity,
				};

				fieldDefinitionBuilder.Add(field);
				Register(field.FullKey, field);

				if (!fieldBuilders.TryGetValue(owningEntity.Id, out var fields))
				{
					fields = ImmutableArray.CreateBuilder<FieldDefinition>();
					fieldBuilders.Add(owningEntity.Id, fields);
				}

				fields.Add(field);
			}
		}

		FieldDefinitions = fieldDefinitionBuilder.ToImmutable();

		foreach (var entity in EntityDefinitions)
		{
			if (fieldBuilders.TryGetValue(entity.Id, out var fields))
			{
				entity.FieldDefinitions = fields.ToImmutable();
			}
		}

		// References own two reference fields each (source and target). Build them before trees,
		// which may reference a reference field by its key rather than by its identity.
		var referenceFieldBuilders = new Dictionary<Guid, ImmutableArray<ReferenceField>.Builder>();

		foreach (var model in Models)
		{
			var referenceBuilder = ImmutableArray.CreateBuilder<ReferenceDefinition>(model.Data.References.Length);

			foreach (var referenceData in model.Data.References)
			{
				var reference = new ReferenceDefinition(referenceData) { Model = model };

				var source = CreateReferenceField(model, reference, referenceData.Source, isSource: true);
				var target = CreateReferenceField(model, reference, referenceData.Target, isSource: false);

				source.OtherReferenceField = target;
				target.OtherReferenceField = source;

				reference.Source = source;
				reference.Target = target;

				referenceBuilder.Add(reference);
				referenceDefinitionBuilder.Add(reference);
			}

			model.References = referenceBuilder.MoveToImmutable();
		}

		References = referenceDefinitionBuilder.ToImmutable();

		foreach (var entity in EntityDefinitions)
		{
			if (referenceFieldBuilders.TryGetValue(entity.Id, out var referenceFields))
			{
				entity.ReferenceFields = referenceFields.ToImmutable();
			}
		}

		foreach (var model in Models)
		{
			var treeBuilder = ImmutableArray.CreateBuilder<TreeDefinition>(model.Data.Trees.Length);

			foreach (var treeData in model.Data.Trees)
			{
				EnsureValidKey(treeData.Key, "Tree key", allowDots: false);

				var treeFullKey = ModelItemRef<TreeDefinition>.Create(model.Key, treeData.Key).Key;

				var treeRoot = ResolveItem<EntityDefinition>(treeData.RootEntityRef);

				CheckSees(model, treeRoot.Model, treeData.RootEntityRef.Key);

				var referenceBuilder = ImmutableArray.CreateBuilder<ReferenceField>(treeData.References.Length);

				foreach (var referenceRef in treeData.References)
				{
					var reference = ResolveItem<ReferenceField>(referenceRef);

					// The reference field is owned by the model that declared its reference, not by
					// any model whose tree happens to name it.
					CheckSees(model, reference.Model, referenceRef.Key);

					referenceBuilder.Add(reference);
				}

				var tree = new TreeDefinition(treeData)
				{
					FullKey = treeFullKey,
					Model = model,
					RootEntity = treeRoot,
					References = referenceBuilder.MoveToImmutable()
				};

				treeBuilder.Add(tree);
				Register(treeFullKey, tree);
			}

			model.Trees = treeBuilder.MoveToImmutable();
		}

		// Entity links and inheritance, once every entity exists.
		var childBuilders = new Dictionary<Guid, ImmutableArray<EntityDefinition>.Builder>();

		var rootEntity = itemsByKey.TryGetValue(RootEntityKey, out var rootItem) ? rootItem as EntityDefinition : null;

		RootEntityDefinition = rootEntity!;

		foreach (var entity in EntityDefinitions)
		{
			EntityDefinition? parent = null;

			if (entity.Data.ParentRef is { } parentRef)
			{
				parent = ResolveItem<EntityDefinition>(parentRef);

				CheckSees(entity.Model, parent.Model, parentRef.Key);
			}
			else if (rootEntity != null && !ReferenceEquals(entity, rootEntity))
			{
				parent = rootEntity;
			}

			if (parent != null)
			{
				entity.Parent = parent;

				if (!childBuilders.TryGetValue(parent.Id, out var children))
				{
					children = ImmutableArray.CreateBuilder<EntityDefinition>();
					childBuilders.Add(parent.Id, children);
				}

				children.Add(entity);
			}

			if (entity.Data.DisplayNameFieldRef is { } displayNameFieldRef)
			{
				var field = ResolveItem<FieldDefinition>(displayNameFieldRef);

				CheckSees(entity.Model, field.Model, displayNameFieldRef.Key);

				entity.DisplayNameField = field;
			}

			if (entity.Data.PrimaryNameFieldRef is { } primaryNameFieldRef)
			{
				var field = ResolveItem<FieldDefinition>(primaryNameFieldRef);

				CheckSees(entity.Model, field.Model, primaryNameFieldRef.Key);

				entity.PrimaryNameField = field;
			}

			if (entity.Data.IdentityFieldRef is { } identityFieldRef)
			{
				var field = ResolveItem<FieldDefinition>(identityFieldRef);

				CheckSees(entity.Model, field.Model, identityFieldRef.Key);

				entity.IdentityField = field;
			}

			if (entity.Data.StatusFieldRef is { } statusFieldRef)
			{
				var field = ResolveItem<FieldDefinition>(statusFieldRef);

				CheckSees(entity.Model, field.Model, statusFieldRef.Key);

				entity.StatusField = field;
			}
		}

		CheckAcyclicEntityHierarchy();

		foreach (var entity in EntityDefinitions)
		{
			if (childBuilders.TryGetValue(entity.Id, out var children))
			{
				entity.Children = children.ToImmutable();
			}
		}

		// The plugin features themselves. Each field's type is resolved here, against its own
		// model, and patched onto the built field.
		var computedFields = new Dictionary<Guid, IComputedField>();

		foreach (var field in FieldDefinitions)
		{
			var fieldType = ResolveItem<FieldType>(field.Data.FieldTypeInfo.Ref);

			CheckSees(field.Model, fieldType.Model, field.Data.FieldTypeInfo.Ref.Key);

			field.FieldType = fieldType;
			field.FieldTypeInstance = fieldType.CreateInstance(field.Data.FieldTypeInfo.Data);
			field.Search = field.FieldTypeInstance as ISearchableFieldType ?? new ConvertToStringSearch(field.FieldTypeInstance);

			if (field.Data.Computed is { } computed)
			{
				if (field.IsMandatory || field.IsIndexed)
				{
					throw new InvalidDataException(
						$"Field '{field.FullKey}' is computed, so it cannot be mandatory or indexed.");
				}

				var computedType = FieldTypeResolver.Resolve(field.Model.Key, computed.FullyQualifiedName)
					?? throw Unresolvable(field.FullKey, computed.FullyQualifiedName);

				field.ComputedInstance = Instantiate<IComputedField>(computedType, field.FullKey, null);
				computedFields.Add(field.Id, field.ComputedInstance);
			}

			if (field.Data.DefaultControl is { } defaultControlRef)
			{
				var defaultControl = ResolveItem<Control>(defaultControlRef.Ref);

				CheckSees(field.Model, defaultControl.Model, defaultControlRef.Ref.Key);

				if (!defaultControl.Supports(fieldType))
				{
					throw new InvalidDataException(
						$"Field '{field.FullKey}' names control '{defaultControl.FullKey}', which does not support " +
						$"'{fieldType.FullKey}'.");
				}
			}
		}

		foreach (var control in Models.SelectMany(c => c.Controls))
		{
			if (!control.IsWidget)
			{
				continue;
			}

			// A widget draws the object, so it carries no field or reference association:
			// Any of those is a model error rather than something to ignore.
			if (!(control.SupportedFieldTypes.IsEmpty && control.Data.SupportedReferenceTypes.IsEmpty))
			{
				throw new InvalidDataException(
					$"Control '{control.FullKey}' is a widget, so it draws the object rather than a field and " +
					$"must not declare supported field or reference types.");
			}
		}

		// A display name is a projection of the record rather than something to compute per
		// keystroke, so a computed field could not satisfy it.
		foreach (var entity in EntityDefinitions)
		{
			var displayNameField = entity.DisplayNameField;

			if (displayNameField != null && displayNameField.IsComputed)
			{
				throw new InvalidDataException(
					$"Entity '{entity.FullKey}' names computed field '{displayNameField.FullKey}' as its display name " +
					$"field.");
			}
		}

		// Status names a value of the `Enum` type, and nothing else: Any other field type could
		// not carry the transition the status drives, so a model that named one is wrong rather
		// than working.
		foreach (var entity in EntityDefinitions)
		{
			var statusField = entity.StatusField;

			if (statusField != null && !statusField.FieldType.Is(BuiltInFieldTypeRefs.Enum))
			{
				throw new InvalidDataException(
					$"Entity '{entity.FullKey}' names status field '{statusField.FullKey}', which is " +
					$"'{statusField.FieldType.FullKey}' rather than an enum.");
			}
		}

		foreach (var reference in References)
		{
			CheckDefaultControl(reference.Source);

			if (reference.OneWay)
			{
				// A one-way reference is not drawn at its target, so naming a default
				// control for that endpoint could never be used and is a model error.
				if (reference.Target.Data.DefaultControl != null)
				{
					throw new InvalidDataException(
						$"Reference '{reference}' is one-way, so its target endpoint '{reference.Target.Key}' " +
						$"is not drawn and cannot name control '{reference.Target.Data.DefaultControl.Ref.Key}'.");
				}
			}
			else
			{
				CheckDefaultControl(reference.Target);
			}
		}

		void CheckDefaultControl(ReferenceField field)
		{
			if (field.Data.DefaultControl is not { } controlRef)
			{
				return;
			}

			var control = ResolveItem<Control>(controlRef.Ref);

			CheckSees(field.Model, control.Model, controlRef.Ref.Key);

			if (!control.Supports(field.RefType))
			{
				throw new InvalidDataException(
					$"Reference field '{field.FullKey}' names control '{control.FullKey}', which does not " +
					$"support {field.RefType}.");
			}
		}

		_modelsByKey = modelsByKey.ToFrozenDictionary(StringComparer.Ordinal);
		_itemsByKey = itemsByKey.ToFrozenDictionary(StringComparer.Ordinal);
		_itemsById = itemsById.ToFrozenDictionary();
		ComputedFields = computedFields.ToFrozenDictionary();
		_importedBy = importedByBuilder.ToFrozenDictionary(
			pair => pair.Key,
			pair => pair.Value.ToImmutable(),
			StringComparer.Ordinal);

		// A reference's two endpoints are built like fields. The target endpoint of a one-way
		// reference is registered by its ID only and joins no entity's reference fields.
		ReferenceField CreateReferenceField(
			Model model,
			ReferenceDefinition reference,
			ReferenceFieldData data,
			bool isSource)
		{
			EnsureValidKey(data.Key, "Reference field key", allowDots: false);

			var owningEntity = ResolveItem<EntityDefinition>(data.EntityRef);

			CheckSees(model, owningEntity.Model, data.EntityRef.Key);

			var field = new ReferenceField(data)
			{
				FullKey = FieldFullKey(owningEntity, model, data.Key),
				IsSource = isSource,
				Model = model,
				OwningEntity = owningEntity,
				Reference = reference,
			};

			if (reference.OneWay && !isSource)
			{
				RegisterId(field);
				return field;
			}

			Register(field.FullKey, field);

			if (!referenceFieldBuilders.TryGetValue(owningEntity.Id, out var fields))
			{
				fields = ImmutableArray.CreateBuilder<ReferenceField>();
				referenceFieldBuilders.Add(owningEntity.Id, fields);
			}

			fields.Add(field);

			return field;
		}

		// A model's imports must not lead back to itself, however indirectly.
		void ValidateAcyclic()
		{
			var state = new Dictionary<Model, bool>(ReferenceEqualityComparer.Instance); // False = in progress, true = done.

			foreach (var model in Models)
			{
				Visit(model);
			}

			void Visit(Model model)
			{
				if (state.TryGetValue(model, out var done))
				{
					if (!done)
					{
						throw new InvalidDataException($"Model '{model.Key}' imports itself, directly or indirectly.");
					}

					return;
				}

				state[model] = false;

				foreach (var import in model.ImportedModels)
				{
					Visit(import);
				}

				state[model] = true;
			}
		}

		void CheckAcyclicEntityHierarchy()
		{
			foreach (var entity in EntityDefinitions)
			{
				var seenEntities = new HashSet<Guid> { entity.Id };

				var parent = entity.Parent;

				while (parent != null)
				{
					if (!seenEntities.Add(parent.Id))
					{
						throw new InvalidDataException(
							$"Entity '{entity.FullKey}' inherits from itself, directly or indirectly.");
					}

					parent = parent.Parent;
				}
			}
		}

		void Register(string fullKey, IModelItem item)
		{
			if (!itemsByKey.TryAdd(fullKey, item))
			{
				throw new InvalidDataException("Duplicate model item key '" + fullKey + "'.");
			}

			RegisterId(item);
		}

		void RegisterId(IModelItem item)
		{
			if (item is IHasId valueId && !itemsById.TryAdd(valueId.Id, item))
			{
				throw new InvalidDataException($"Duplicate model item ID '{valueId.Id}'.");
			}
		}

		T ResolveItem<T>(ModelItemRef<T> reference) where T : class, IModelItem
		{
			if (!itemsByKey.TryGetValue(reference.Key, out var item))
			{
				throw new InvalidDataException("Unknown model item '" + reference.Key + "'.");
			}

			if (item is not T typed)
			{
				throw new InvalidDataException(
					$"Model item '{reference.Key}' is '{item.GetType().Name}', not '{typeof(T).Name}'.");
			}

			return typed;
		}
	}

	/// <summary>
	/// A field's full key: the owning entity qualifies it, and so does the model that declared it.
	/// </summary>
	public static string FieldFullKey(EntityDefinition owningEntity, Model declaringModel, string fieldKey)
	{
		return owningEntity.FullKey + ":" + declaringModel.Key + "." + fieldKey;
	}

	private static void EnsureValidKey(string key, string what, bool allowDots = false)
	{
		var valid = key.Length > 0 && (char.IsLetter(key[0]) || key[0] == '_');

		for (var i = 1; valid && i < key.Length; i++)
		{
			valid = char.IsLetterOrDigit(key[i]) || key[i] == '_' || allowDots && key[i] == '.';
		}

		if (!valid)
		{
			throw new InvalidDataException(what + " '" + key + "' is not a valid key.");
		}
	}

	/// <summary>
	/// Throws unless the referencing model can see the model that holds the referenced item.
	/// </summary>
	internal static void CheckSees(Model referencingModel, Model referencedModel, string reference)
	{
		if (referencingModel.CanSee(referencedModel))
		{
			return;
		}

		throw new InvalidDataException(
			$"Model '{referencingModel.Key}' references '{reference}' in model '{referencedModel.Key}' " +
			$"but does not import that model, directly or through another import.");
	}

	/// <summary>The model with the given key.</summary>
	public Model GetModel(string key) => _modelsByKey[key];

	public bool TryGetModel(string key, out Model model)
	{
		if (_modelsByKey.TryGetValue(key, out var found))
		{
			model = found;
			return true;
		}

		model = null!;
		return false;
	}

	/// <summary>The item with the given full key, or null if there is none or it is of another kind.</summary>
	public T? GetByKey<T>(string key) where T : class, IModelItem
	{
		return _itemsByKey.TryGetValue(key, out var item) ? item as T : null;
	}

	public T Resolve<T>(ModelItemRef<T> reference) where T : class, IModelItem
	{
		return GetByKey<T>(reference.Key)
			?? throw new InvalidDataException("Unknown model item '" + reference.Key + "'.");
	}

	/// <summary>
	/// The model item with the given stable ID.
	/// </summary>
	public IModelItem GetById(Guid id) => _itemsById[id];

	public IEnumerable<T> GetAll<T>() where T : IModelItem
	{
		return _itemsById.Values.OfType<T>();
	}

	public T GetById<T>(Guid id) where T : IModelItem => (T)_itemsById[id];

	public bool TryGetById<T>(Guid id, out T value) where T : IModelItem
	{
		if (_itemsById.TryGetValue(id, out var found) && found is T typed)
		{
			value = typed;
			return true;
		}

		value = default!;
		return false;
	}

	/// <summary>
	/// The model that declares an item.
	/// </summary>
	public Model GetOwningModel(IHasId item)
	{
		var found = GetById<IModelItem>(item.Id);

		return found switch
		{
			EntityDefinition entity => entity.Model,
			FieldDefinition field => field.Model,
			ReferenceField referenceField => referenceField.Model,
			FieldType fieldType => fieldType.Model,
			_ => throw new InvalidOperationException($"Model item '{item.Id}' has no owning model."),
		};
	}

	/// <summary>
	/// The entity an item belongs to: the owner of a field or reference field, the item itself
	/// if it is an entity, or null otherwise.
	/// </summary>
	public EntityDefinition GetOwningEntity(IHasId item)
	{
		var found = GetById<IModelItem>(item.Id);

		return found switch
		{
			FieldDefinition field => field.OwningEntity,
			ReferenceField referenceField => referenceField.OwningEntity,
			EntityDefinition entity => entity,
			_ => null!,
		};
	}

	/// <summary>
	/// The models that import `model` directly — the next step along the DAG's reverse edge.
	/// </summary>
	public ImmutableArray<Model> GetDirectDependents(Model model) =>
		_importedBy.GetValueOrDefault(model.Key, ImmutableArray<Model>.Empty);

	/// <summary>
	/// Every model whose collection changes when `changedModel`'s does: that model itself, and
	/// whatever imports it, directly or transitively.
	/// </summary>
	public ImmutableHashSet<Model> GetInvalidationClosure(Model changedModel)
	{
		var closure = ImmutableHashSet.CreateBuilder<Model>(ReferenceEqualityComparer.Instance);
		var pending = new Queue<Model>();

		closure.Add(changedModel);
		pending.Enqueue(changedModel);

		while (pending.TryDequeue(out var model))
		{
			foreach (var dependent in GetDirectDependents(model))
			{
				if (closure.Add(dependent))
				{
					pending.Enqueue(dependent);
				}
			}
		}

		return closure.ToImmutable();
	}
}
