/*
 * The plugins of a project as the server hands them out: each plugin's compiled shared image, its
 * client image (custom controls), the keys of the plugins it imports, and the model documents.
 */
using MemoryPack;

namespace IXDATOR.Core;

[MemoryPackable]
public partial struct CompiledPluginSet
{
    public string[] ModelDocuments;
    public CompiledPlugin[] Plugins;
}

[MemoryPackable]
public partial struct CompiledPlugin
{
    public string Key;
    public string[] Imports;
    public byte[] SharedImage;
    public byte[] ClientImage;
}
