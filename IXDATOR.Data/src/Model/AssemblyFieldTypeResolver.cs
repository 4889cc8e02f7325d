using System.Reflection;

namespace IXDATOR.Data.Model;

/// <summary>
/// Resolves field CLR types by probing a caller-supplied set of assemblies first, then falling
/// back to the global type lookup.
/// </summary>
internal sealed class AssemblyFieldTypeResolver : IFieldTypeResolver
{
    public AssemblyFieldTypeResolver(System.Collections.Immutable.ImmutableArray<Assembly> assemblies)
    {
        this.Assemblies = assemblies;
    }

    public System.Collections.Immutable.ImmutableArray<Assembly> Assemblies { get; }

    public AssemblyFieldTypeResolver(Assembly assembly)
        : this(System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray([assembly]))
    {
    }

    public System.Type? Resolve(string modelKey, string fullyQualifiedName)
    {
        foreach (var assembly in Assemblies)
        {
            if (assembly.GetType(fullyQualifiedName, throwOnError: false) is {} type)
            {
                return type;
            }
        }

        return System.Type.GetType(fullyQualifiedName, throwOnError: false);
    }
}
