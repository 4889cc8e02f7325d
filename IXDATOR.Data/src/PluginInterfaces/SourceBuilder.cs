/*
 * Builds C# source text line by line at the current indentation, for the properties field types
 * generate.
 */
using System.Text;

namespace IXDATOR.Data.PluginInterfaces;

public sealed class SourceBuilder
{
    private readonly StringBuilder _text = new();
    private int _indent;

    public void AppendLine(string line = "")
    {
        if (line.Length > 0)
            _text.Append(' ', _indent * 4);
        _text.Append(line).Append('\n');
    }

    public void AddIndent() => _indent++;

    public void RemoveIndent() => _indent = Math.Max(0, _indent - 1);

    public override string ToString() => _text.ToString();
}
