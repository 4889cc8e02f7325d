/*
 * Plain data carriers for plugin loading: a set of model documents with plugin sources, each
 * source's key, generated namespace and arrays of source files, and a load result holding success,
 * loaded keys and diagnostics.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Linq.Expressions;
using MemoryPack;

namespace IXDATOR.Core;

public enum PluginDiagnosticSeverity {
    Info,
    Warning,
    Error,
}

public struct PluginSet {
    public string[] ModelDocuments;
    public PluginSource[] Plugins;
}

public struct PluginSource {
    public string Key;
    public string GeneratedNamespace;
    public string[] CustomDataTypesSources;
    public string[] SourceFiles;
    public string[] ClientSourceFiles;
}

public struct PluginLoadResult {
    public bool Success;
    public string[] LoadedPluginKeys;
    public PluginDiagnostic[] Diagnostics;
}
