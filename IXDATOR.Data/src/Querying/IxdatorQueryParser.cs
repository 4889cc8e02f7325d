/*
 * Turns a dotted query string into an IxdatorQueryModel. The text is cut at dots outside
 * parentheses and quotes, and the leading piece, sometimes joined with the next one, becomes the
 * root. Each following piece must be a Where, OrderBy, ThenBy (plain or Descending) or GroupBy
 * call, and its lambda argument is split into parameter and body. All splitting and token searches
 * rely on IsTopLevelAt so that nested or quoted text is ignored.
 */
using System.Linq;
using IXDATOR.Data.Model;
namespace IXDATOR.Data.Querying;
internal static class IxdatorQueryParser
{
    public static IxdatorQueryModel Parse(string text)
    {
        var calls = SplitTopLevel(text, '.');
        if (calls.Count == 0 || string.IsNullOrWhiteSpace(calls[0])) throw new QueryParseException("Query text is empty.");
        var rootText = calls[0].Trim();
        var index = 1;
        // An obj(...) root is followed by the association to walk, either a bare key or aso(guid),
        // and that piece is merged back into the root. Example: obj(G).Orders.Where(o => o.Total >
        // 5) splits into obj(G), Orders and the Where call, so the root becomes obj(G).Orders and
        // operators start at index 2.
        if (rootText.StartsWith("obj(", StringComparison.Ordinal) && calls.Count > 1 && (!IsCall(calls[1]) || calls[1].TrimStart().StartsWith("aso(", StringComparison.Ordinal)))
        {
            rootText += "." + calls[1].Trim();
            index = 2;
        }
        var ops = new List<QueryOp>();
        for (var i = index; i < calls.Count; i++)
        {
            var (name, args) = ParseCall(calls[i]);
            if (name == "Where")
            {
                var (p, body) = ParseLambda(args);
                // Where keeps its whole body text and raw argument string; only sort and group
                // keys are reduced to a member name.
                ops.Add(new WhereOp(p, body, args));
            }
            else if (name is "OrderBy" or "OrderByDescending" or "ThenBy" or "ThenByDescending")
            {
                var (p, body) = ParseLambda(args);
                // The Then forms produce the same SortOp as OrderBy and differ only by their
                // position in ops.
                var dir = name.EndsWith("Descending", StringComparison.Ordinal) ? Dir.Descending : Dir.Ascending;
                ops.Add(new SortOp(p, SimpleMember(p, body), dir));
            }
            else if (name == "GroupBy")
            {
                var (p, body) = ParseLambda(args);
                ops.Add(new GroupByOp(p, SimpleMember(p, body)));
            }
            else throw new NotSupportedException($"Unsupported query operator '{name}'.");
        }
        return new IxdatorQueryModel(ParseRoot(rootText), ops);
    }
    private static QueryRoot ParseRoot(string text)
    {
        // objs() with nothing inside gives an empty list; otherwise every comma-separated item
        // must be a Guid or Guid.Parse throws.
        if (text.StartsWith("objs(", StringComparison.Ordinal) && text.EndsWith(')'))
        {
            var raw = text[5..^1]; if (string.IsNullOrWhiteSpace(raw)) return new ObjectListRoot([]);
            return new ObjectListRoot(SplitTopLevel(raw, ',').Select(x => Guid.Parse(x.Trim())).ToArray());
        }
        if (text.StartsWith("typ(", StringComparison.Ordinal) && text.EndsWith(')')) return new TypeRoot(Guid.Parse(text[4..^1]));
        // Any text that is not one of the bracketed forms is taken as a type key exactly as
        // written.
        if (!text.StartsWith("obj(", StringComparison.Ordinal)) return new TypeKeyRoot(text);
        // The first ')' ends the object id, and at least one character must follow the dot, so
        // obj(G) alone or obj(G). is rejected.
        var close = text.IndexOf(')'); if (close < 0 || close + 2 >= text.Length || text[close + 1] != '.') throw new QueryParseException("Expected object association root like obj(guid).Assoc.");
        var obj = Guid.Parse(text[4..close]); var member = text[(close + 2)..];
        return member.StartsWith("aso(", StringComparison.Ordinal) && member.EndsWith(')') ? new ObjectAssocRoot(obj, Guid.Parse(member[4..^1])) : new ObjectAssocKeyRoot(obj, member);
    }
    /// <summary>
    /// open &lt;= 0 rejects text with no '(' or with nothing before it; args are everything between
    /// the first '(' and the final ')'.
    /// </summary>
    private static (string name, string args) ParseCall(string text) { text = text.Trim(); var open = text.IndexOf('('); if (open <= 0 || !text.EndsWith(')')) throw new QueryParseException($"Expected method call, got '{text}'."); return (text[..open], text[(open + 1)..^1]); }
    /// <summary>
    /// Splits at the first '=&gt;' outside parentheses and quotes, so in o =&gt; o.Name ==
    /// "a=&gt;b" the quoted arrow stays in the body.
    /// </summary>
    internal static (string parameter, string body) ParseLambda(string text) { var i = IndexOfTopLevel(text, "=>"); if (i < 0) throw new QueryParseException($"Expected lambda expression, got '{text}'."); return (text[..i].Trim(), text[(i + 2)..].Trim()); }
    internal static string SimpleMember(string parameter, string body)
    {
        // Only parameter.Identifier is accepted: o.Date yields Date, while o.Date.Year fails
        // because the remainder contains a dot.
        var prefix = parameter + "."; if (!body.StartsWith(prefix, StringComparison.Ordinal) || body[prefix.Length..] is "" || body[prefix.Length..].Any(c => !char.IsLetterOrDigit(c) && c != '_')) throw new NotSupportedException($"Expected simple member access, got '{body}'.");
        return body[prefix.Length..];
    }
    private static bool IsCall(string text) => text.IndexOf('(') > 0 && text.TrimEnd().EndsWith(')');
    internal static List<string> SplitTopLevel(string text, char separator)
    {
        var result = new List<string>(); var start = 0;
        // Empty input still yields one empty piece, which Parse reports as an empty query.
        for (var i = 0; i < text.Length; i++) if (IsTopLevelAt(text, i) && text[i] == separator) { result.Add(text[start..i]); start = i + 1; }
        result.Add(text[start..]); return result;
    }
    internal static int IndexOfTopLevel(string text, string token)
    {
        for (var i = 0; i <= text.Length - token.Length; i++) if (IsTopLevelAt(text, i) && text.AsSpan(i, token.Length).SequenceEqual(token)) return i;
        return -1;
    }
    /// <summary>
    /// Rescans from the start on every call, counting paren depth outside double-quoted text. The
    /// character at index itself is not counted, so a '(' there is still top level.
    /// </summary>
    private static bool IsTopLevelAt(string text, int index)
    {
        var depth = 0; var inString = false;
        for (var i = 0; i < index; i++)
        {
            // A quote preceded by a backslash does not toggle the string state.
            var c = text[i]; if (c == '"' && (i == 0 || text[i - 1] != '\\')) inString = !inString;
            if (!inString) { if (c == '(') depth++; else if (c == ')') depth--; }
        }
        return depth == 0 && !inString;
    }
}
internal sealed class QueryParseException(string message) : Exception(message);
