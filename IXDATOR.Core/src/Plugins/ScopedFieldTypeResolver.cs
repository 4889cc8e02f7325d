/*
 * Looks up a type name in three tiers and returns the first hit. The tiers are the built-in
 * assemblies in their given order, then the model's own plugin assemblies, then each imported
 * plugin's assemblies in import order. Nothing outside these lists is consulted, and a miss
 * everywhere returns null.
 */
using System.Reflection;
using IXDATOR.Data.Model;

namespace IXDATOR.Core.Plugins;

/// <summary>
/// Resolves a `fullyQualifiedName` against exactly the assemblies one document
/// may see, never against every loaded assembly, so that an unrelated type of
/// the same name cannot silently supply a field type.
/// </summary>
/// <param name="builtIn">
/// The one case that stays global: anything every runtime has, in a fixed
/// preference order. BaseModel and the hostable defaults qualify; a
/// plugin's classes do not.
/// </param>
public sealed class ScopedFieldTypeResolver(
    IReadOnlyList<Assembly> builtIn,
    Func<string, IReadOnlyList<string>> importsOf,
    Func<string, IReadOnlyList<Assembly>> assembliesOf) : IFieldTypeResolver
{
    public Type? Resolve(string modelKey, string fullyQualifiedName)
    {
        if (Find(builtIn, fullyQualifiedName) is { } builtInHit)
            return builtInHit;

        // A plugin may implement its own types, so its own assemblies go
        // first: otherwise a plugin that declared a class whose name collides
        // with one in an imported model would silently resolve to the import.
        if (Find(assembliesOf(modelKey), fullyQualifiedName) is { } own)
            return own;

        // Imports are not followed transitively: only the direct imports of modelKey are searched.
        foreach (var key in importsOf(modelKey))
        {
            if (Find(assembliesOf(key), fullyQualifiedName) is { } hit)
                return hit;
        }

        return null;
    }

    private static Type? Find(IReadOnlyList<Assembly> assemblies, string fullyQualifiedName)
    {
        foreach (var assembly in assemblies)
        {
            // GetType with throwOnError false returns null for a missing name, so the first
            // assembly in list order that holds the name wins.
            if (assembly.GetType(fullyQualifiedName, throwOnError: false) is { } type)
                return type;
        }

        return null;
    }
}
