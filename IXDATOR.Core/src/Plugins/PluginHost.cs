/*
 * Loads a compiled plugin set once. Each plugin with a non-empty shared image gets its own
 * PluginAssemblyContext, wired to the contexts of the imports loaded before it, and is then
 * scanned for validators and test data generators. After the loop, the model documents are
 * deserialized with this host as the field type resolver, so resolution sees every loaded plugin.
 * Load failures become diagnostics rather than exceptions, and the result's Success is false if
 * any error was recorded. The host also acts as the object validator by forwarding to the current
 * validator registry.
 */
using System.Reflection;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;

namespace IXDATOR.Core.Plugins;

/// <summary>
/// Turns a <see cref="CompiledPluginSet"/> into the model, one collectible
/// assembly context per plugin, and a resolver over them.
///
/// Two models that both define the same field can be compiled on their own,
/// and then refused here, when they are loaded together.
/// </summary>
public sealed class PluginHost : IFieldTypeResolver, IObjectValidator
{
    /// <summary>BaseModel is not a plugin, but it resolves like one.</summary>
    private readonly ScopedFieldTypeResolver _scoped;

    /// <summary>
    /// The hostable defaults every client has. Null on the server, which is
    /// not a GUI host and must not reference GUI controls at all.
    /// </summary>
    private readonly Assembly? _builtInControls;

    /// <summary>
    /// Maps a plugin key to its context. Only plugins whose shared image loaded are added. A
    /// non-empty map is what makes Load refuse a second call.
    /// </summary>
    private readonly Dictionary<string, PluginAssemblyContext> _contexts =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Replaced, not mutated, on each load. The resolver's lambdas read this field at call time, so
    /// they see the new map. It holds the imports of every plugin in the set, including plugins
    /// that were skipped, and duplicate plugin keys in the set make ToDictionary throw.
    /// </summary>
    private Dictionary<string, string[]> _imports =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The custom validators the loaded plugins declared, in one place.
    /// Empty until <see cref="Load"/> runs and is rebuilt from scratch on
    /// every load.
    /// </summary>
    public ValidatorRegistry Validators { get; private set; } = new();

    /// <summary>
    /// The test data generators the loaded plugins declared. Empty until <see cref="Load"/>
    /// runs and rebuilt from scratch on every load, exactly like <see cref="Validators"/>.
    /// </summary>
    public TestDataGeneratorRegistry TestDataGenerators { get; private set; } = new();

    public PluginHost(System.Reflection.Assembly? builtInControls = null)
    {
        _builtInControls = builtInControls;

        // BaseModel is always searched first. The controls assembly comes second, and only when
        // one was given.
        IReadOnlyList<System.Reflection.Assembly> builtIn = builtInControls is null
            ? [global::IXDATOR.BaseModel.BaseModelPlugin.Assembly]
            : [global::IXDATOR.BaseModel.BaseModelPlugin.Assembly, builtInControls];

        // The lambdas capture this host rather than a snapshot, so the resolver always sees the
        // current _imports and _contexts. An unknown key yields an empty list.
        _scoped = new ScopedFieldTypeResolver(
            builtIn,
            importsOf: key => _imports.GetValueOrDefault(key) ?? [],
            assembliesOf: key => _contexts.GetValueOrDefault(key)?.Assemblies ?? []);
    }

    /// <summary>What <see cref="Model"/> is built over once this is loaded.</summary>
    internal IFieldTypeResolver Resolver => this;

    public Type Resolve(string modelKey, string fullyQualifiedName) =>
        _scoped.Resolve(modelKey, fullyQualifiedName);

    /// <summary>
    /// A stand-in for a field type whose implementing plugin is not loaded:
    /// it only carries the definition.
    /// </summary>
    public global::IXDATOR.Data.PluginInterfaces.IFieldType CreateFieldTypeStandIn(string fullKey, string fullyQualifiedName, string data)
        => new UnavailableFieldType(fullKey, fullyQualifiedName);

    /// <summary>
    /// Routes entity validation through <see cref="Validators"/>.
    /// </summary>
    internal IObjectValidator Validator => this;

    /// <summary>
    /// Forwards to whichever registry the last Load created, since Validators is replaced on every
    /// load.
    /// </summary>
    void IObjectValidator.Validate(IXDATOR.Data.DatabaseLayer.DbSession session, Guid objId,
        List<IXDATOR.Data.PluginInterfaces.ValidationMessage> into)
        => Validators.Validate(session, objId, into);

    /// <summary>
    /// The model built by the last <see cref="Load"/>, or null until one
    /// succeeds in building it.
    /// </summary>
    public ModelCollection? Model { get; private set; }

    public IReadOnlyCollection<string> LoadedPluginKeys => _contexts.Keys;

    // ── Load ────────────────────────────────────────────────────────────────

    /// <summary>Logs every diagnostic and a one-line summary.</summary>
    public static void LogResult(PluginLoadResult result)
    {
        // Errors are logged as Critical and every other severity as Notification.
        foreach (var diagnostic in result.Diagnostics)
            Logging.Log(diagnostic.Severity == PluginDiagnosticSeverity.Error
                ? LogFlags.Critical
                : LogFlags.Notification,
                diagnostic.ToString());

        Logging.Log(LogFlags.Notification,
            result.LoadedPluginKeys.Length == 0
                ? "No plugins loaded."
                : "Loaded plugins: " + string.Join(", ", result.LoadedPluginKeys));
    }

    public PluginLoadResult Load(CompiledPluginSet set)
    {
        // Allows one load per host: once any plugin context exists, a second call throws.
        if (_contexts.Count > 0)
            throw new InvalidOperationException(
                "This host already has plugins loaded. Reloading means unloading first, " +
                "which does not exist yet - see notes/plugin-system-plan.md phase 3.");

        var diagnostics = new List<PluginDiagnostic>();

        // The registries are recreated before scanning, so entries from an earlier call that
        // loaded no plugin do not carry over.
        Validators = new ValidatorRegistry();
        TestDataGenerators = new TestDataGeneratorRegistry();

        _imports = set.Plugins.ToDictionary(x => x.Key, x => x.Imports, StringComparer.Ordinal);

        var loaded = new List<string>();

        // Order matters. Imports are wired only to contexts that already exist, so a plugin must
        // come after the plugins it imports. An import that comes later in the set, or that failed
        // to load, is not added to this context's map.
        foreach (var plugin in set.Plugins)
        {
            // A plugin without a compiled image is skipped.
            if (plugin.SharedImage.Length == 0)
                continue;

            var context = new PluginAssemblyContext(plugin.Key);

            foreach (var import in plugin.Imports)
            {
                if (_contexts.TryGetValue(import, out var imported))
                    context.AddImport(imported);
            }

            try
            {
                context.LoadImage(plugin.SharedImage);
            }
            catch (Exception ex)
            {
                // The context is unloaded, and the plugin is left out of loaded, _contexts and the
                // scans.
                diagnostics.Add(PluginDiagnostic.Error(
                    plugin.Key, $"Could not load the compiled assembly: {ex.Message}"));
                context.Unload();
                continue;
            }

            // The client-side half of a plugin that also ships custom controls,
            // only loaded where there is a controls host.
            if (_builtInControls is not null && plugin.ClientImage.Length > 0)
            {
                try
                {
                    // A client image failure is recorded as an error, but the plugin still counts
                    // as loaded with its shared image.
                    context.LoadImage(plugin.ClientImage);
                }
                catch (Exception ex)
                {
                    diagnostics.Add(PluginDiagnostic.Error(
                        plugin.Key, $"Could not load the compiled client assembly: {ex.Message}"));
                }
            }

            _contexts[plugin.Key] = context;
            loaded.Add(plugin.Key);

            // Only the shared image is scanned, so validators or generators in the client image
            // are not registered.
            Validators.Scan(context.Shared, diagnostics, plugin.Key);
            TestDataGenerators.Scan(context.Shared, diagnostics, plugin.Key);
        }

        // Runs even when some plugins failed. An exception while building leaves Model null and
        // adds an error.
        Model = BuildModel(set.ModelDocuments, diagnostics);

        return new PluginLoadResult
        {
            Success = diagnostics.All(x => x.Severity != PluginDiagnosticSeverity.Error),
            LoadedPluginKeys = loaded.ToArray(),
            Diagnostics = diagnostics.ToArray()
        };
    }

    /// <summary>
    /// Deliberately not folded into the per-plugin loop above. Building the
    /// model needs *every* plugin's types at once, because a base model's
    /// abstract properties are overridden by an entity that lives in another
    /// plugin.
    /// </summary>
    private ModelCollection? BuildModel(string[] modelDocuments, List<PluginDiagnostic> diagnostics)
    {
        try
        {
            return ModelJson.DeserializeCollection(modelDocuments, Resolver);
        }
        catch (Exception ex)
        {
            // The empty plugin key marks an error that belongs to the set as a whole rather than
            // to one plugin.
            diagnostics.Add(PluginDiagnostic.Error("", $"Could not build the model over the loaded plugins: {ex.Message}"));
            return null;
        }
    }
}
