/*
 * Collectible load context that holds one plugin's images, loaded from byte arrays in order, with
 * a name map that decides how references from those images resolve. LoadImage adds an image to
 * both the list and the map. AddImport copies another context's assemblies into the map by simple
 * name. Load answers only from that map and otherwise returns null, so the default context
 * resolves the reference.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace IXDATOR.Core.Plugins;

/// <summary>
/// One plugin's copy of the generated model types. Collectible, so that a
/// future unload actually releases them.
///
/// This holds more than one image: the generated types and the plugin's own
/// classes can be separate assemblies, and carrying both here keeps the
/// assembly-relative type comparisons unchanged.
/// </summary>
public sealed class PluginAssemblyContext(string key) : AssemblyLoadContext(isCollectible: true)
{
    /// <summary>
    /// Keyed by simple assembly name only, so a later image or import with the same name replaces
    /// the earlier entry, and version and culture are ignored.
    /// </summary>
    private readonly Dictionary<string, Assembly> _resolvable =
        new(StringComparer.Ordinal);

    private readonly List<Assembly> _assemblies = [];

    public string PluginKey { get; } = key;

    public IReadOnlyList<Assembly> Assemblies => _assemblies;

    /// <summary>
    /// The shared image: the first image loaded into this context.
    /// </summary>
    public Assembly Shared => _assemblies[0];

    /// <summary>
    /// Call order matters: the first image loaded becomes Shared, and a stream that fails to load
    /// throws before anything is recorded.
    /// </summary>
    public void LoadImage(byte[] image)
    {
        using var stream = new MemoryStream(image);
        var assembly = LoadFromStream(stream);
        _assemblies.Add(assembly);

        var name = assembly.GetName().Name;

        if (name is not null)
            _resolvable[name] = assembly;
    }

    /// <summary>
    /// Lets this context's own references to generated types resolve to a
    /// dependency's copy rather than to a shared one - which is what an
    /// override structurally needs.
    /// </summary>
    public void AddImport(PluginAssemblyContext imported)
    {
        foreach (var assembly in imported.Assemblies)
        {
            var name = assembly.GetName().Name;
            if (name is not null)
                _resolvable[name] = assembly;
        }
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        var name = assemblyName.Name;
        return name is not null && _resolvable.TryGetValue(name, out var assembly) ? assembly : null;
    }
}
