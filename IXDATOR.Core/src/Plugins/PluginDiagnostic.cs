/*
 * One finding of loading or compiling a plugin, with its source position when it has one.
 */
namespace IXDATOR.Core;

public struct PluginDiagnostic
{
    public string PluginKey;
    public PluginDiagnosticSeverity Severity;
    public string Code;
    public string Message;
    public string FilePath;
    public int Line;
    public int Character;

    /// <summary>
    /// Line and Character stay 0 and FilePath empty, so ToString leaves the location out.
    /// </summary>
    public static PluginDiagnostic Error(string pluginKey, string message) => new()
    {
        PluginKey = pluginKey,
        Severity = PluginDiagnosticSeverity.Error,
        Code = "",
        Message = message,
        FilePath = "",
    };

    public override string ToString()
    {
        // With Code X1, key p and file a.cs at 3,7 the text is "Error X1 [p] a.cs(3,7): msg"; with
        // empty Code and FilePath it is "Error [p]: msg".
        var location = string.IsNullOrEmpty(FilePath) ? "" : $" {FilePath}({Line},{Character})";
        var code = string.IsNullOrEmpty(Code) ? "" : $" {Code}";
        return $"{Severity}{code} [{PluginKey}]{location}: {Message}";
    }
}
