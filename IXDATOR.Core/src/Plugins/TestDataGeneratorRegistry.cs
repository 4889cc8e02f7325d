/*
 * Collects test data generators by scanning a plugin assembly's types and creating one instance of
 * each concrete implementer through its parameterless constructor. Scan is called once per plugin
 * and appends each time. Generators therefore keeps plugin order, and within one assembly the
 * order the types were returned in.
 */
using System.Reflection;
using IXDATOR.Data;
using IXDATOR.Data.PluginInterfaces;

namespace IXDATOR.Core.Plugins;

/// <summary>
/// The test data generators the loaded plugins declared: one instance of every
/// concrete <see cref="ITestDataGenerator"/> found in a plugin assembly.
/// </summary>
public sealed class TestDataGeneratorRegistry
{
    private readonly List<ITestDataGenerator> _generators = [];

    /// <summary>Every declared generator, in the order its plugin scanned them.</summary>
    public IReadOnlyList<ITestDataGenerator> Generators => _generators;

    public void Scan(Assembly assembly, List<PluginDiagnostic> diagnostics, string pluginKey)
    {
        Type[] types;

        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            diagnostics.Add(PluginDiagnostic.Error(pluginKey,
                $"Some types in '{assembly.GetName().Name}' could not be loaded: {ex.Message}"));

            // When some types fail to load, the error is recorded and the scan continues over the
            // types that did load.
            types = ex.Types.Where(x => x is not null).ToArray()!;
        }

        foreach (var type in types)
        {
            if (type.IsAbstract || type.IsInterface || !typeof(ITestDataGenerator).IsAssignableFrom(type))
                continue;

            try
            {
                // A constructor that throws, or a missing public parameterless constructor,
                // records an error for that type and skips it.
                if (Activator.CreateInstance(type) is ITestDataGenerator generator)
                    _generators.Add(generator);
            }
            catch (Exception ex)
            {
                diagnostics.Add(PluginDiagnostic.Error(pluginKey,
                    $"Could not construct test data generator '{type.FullName}': {ex.Message}"));
            }
        }
    }
}
