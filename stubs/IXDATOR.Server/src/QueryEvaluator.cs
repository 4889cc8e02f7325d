/*
 * Stand-in project server: runs a query text (IxdatorQueryParser's form: a root, then Where,
 * OrderBy/ThenBy and GroupBy steps) over the project's objects. Where bodies are the predicates
 * IxdatorQueryExpressionTranslator writes: member paths (x.Field, x.Reference.Field), literals
 * ("text", numbers, true/false, null, date("..."), obj(guid), guids), == != < <= > >=, && || !,
 * and the string methods Contains, StartsWith, EndsWith and a reference's Any(). A field's value
 * is read as text and compared as the type of the literal it meets.
 */
using System.Globalization;
using System.Text;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.Querying;

namespace IXDATOR.Server;

internal static class QueryEvaluator
{
    public static QueryResult Execute(DbSession session, string queryText)
    {
        try
        {
            var model = IxdatorQueryParser.Parse(queryText);
            var objIds = QueryContext.Create(session, model.Root).ObjectIds.AsEnumerable();
            var sorts = new List<SortOp>();
            GroupByOp? groupBy = null;
            foreach (var op in model.Operations)
            {
                switch (op)
                {
                    case WhereOp where:
                        var predicate = new Parser(where.Body).ParseAll();
                        objIds = objIds.Where(id => Truth(Eval(session, where.Parameter, predicate, id)));
                        break;
                    case SortOp sort:
                        sorts.Add(sort);
                        break;
                    case GroupByOp group:
                        groupBy = group;
                        break;
                }
            }

            var ids = objIds.ToArray();
            if (sorts.Count > 0)
                ids = ids.Order(Comparer<Guid>.Create((a, b) =>
                {
                    foreach (var sort in sorts)
                    {
                        var order = Compare(Member(session, a, sort.Member), Member(session, b, sort.Member));
                        if (order != 0) return sort.Direction == Dir.Descending ? -order : order;
                    }
                    return 0;
                })).ToArray();

            var result = Objects(ids);
            if (groupBy != null)
                result = new QueryResult
                {
                    Success = true,
                    Kind = QueryResultKind.Groups,
                    Groups = ids.GroupBy(id => Member(session, id, groupBy.Member))
                        .Select(g => new QueryGroup { Key = KeyOf(g.Key), Items = Objects(g.ToArray()) })
                        .ToArray(),
                };
            result.Objects = ProjectConnection.Rows(session, ids);
            return result;
        }
        catch (Exception e) when (e is QueryParseException or NotSupportedException or FormatException)
        {
            return new QueryResult { Success = false, Errors = [new QueryError { Code = e.GetType().Name, Message = e.Message }] };
        }
    }

    private static QueryResult Objects(Guid[] ids) =>
        new() { Success = true, Kind = QueryResultKind.UngroupedObjects, ObjectIds = ids };

    private static QueryValue KeyOf(object? value) => value switch
    {
        null => new QueryValue { Kind = QueryValueKind.Null },
        Guid guid => new QueryValue { Kind = QueryValueKind.ObjectId, GuidValue = guid },
        _ => new QueryValue { Kind = QueryValueKind.String, StringValue = (string)value },
    };

    /// <summary>A field's value as text (null when empty), or a single reference's object id.</summary>
    private static object? Member(DbSession session, Guid objId, string key)
    {
        var entity = session.ModelCollection.GetById<EntityDefinition>(session.GetTypId(objId));
        return entity.GetFieldWithKey(key) switch
        {
            FieldDefinition field => session.GetFldValueAsString(objId, field.Id) is { Length: > 0 } text ? text : null,
            ReferenceField reference => session.GetSingleAsoValue(objId, reference.Id),
            _ => throw new NotSupportedException($"'{entity.Key}' has no field '{key}'."),
        };
    }

    private static object? Eval(DbSession session, string parameter, Node node, Guid objId)
    {
        switch (node)
        {
            case Literal literal:
                return literal.Value;
            case Not not:
                return !Truth(Eval(session, parameter, not.Operand, objId));
            case Binary { Op: "&&" } and:
                return Truth(Eval(session, parameter, and.Left, objId)) && Truth(Eval(session, parameter, and.Right, objId));
            case Binary { Op: "||" } or:
                return Truth(Eval(session, parameter, or.Left, objId)) || Truth(Eval(session, parameter, or.Right, objId));
            case Binary binary:
                var left = Eval(session, parameter, binary.Left, objId);
                var right = Eval(session, parameter, binary.Right, objId);
                var order = Compare(left, right);
                return binary.Op switch
                {
                    "==" => order == 0,
                    "!=" => order != 0,
                    "<" => left != null && right != null && order < 0,
                    "<=" => left != null && right != null && order <= 0,
                    ">" => left != null && right != null && order > 0,
                    _ => left != null && right != null && order >= 0,
                };
            case Path path:
                if (path.Parts[0] != parameter) throw new NotSupportedException($"Unknown name '{path.Parts[0]}'.");
                object? value = objId;
                foreach (var part in path.Parts.Skip(1))
                    value = value is Guid id ? Member(session, id, part) : null;
                return value;
            case Call { Method: "Any" } any when any.Target is Path target:
                var owner = (Guid?)Eval(session, parameter, target with { Parts = target.Parts[..^1] }, objId);
                if (owner == null) return false;
                var entity = session.ModelCollection.GetById<EntityDefinition>(session.GetTypId(owner.Value));
                return entity.GetFieldWithKey(target.Parts[^1]) is ReferenceField field && session.GetAsoCount(owner.Value, field.Id) > 0;
            case Call call:
                var text = Eval(session, parameter, call.Target, objId) as string;
                var argument = call.Arguments.Length == 1 ? Eval(session, parameter, call.Arguments[0], objId) as string : null;
                if (text == null || argument == null) return false;
                return call.Method switch
                {
                    "Contains" => text.Contains(argument, StringComparison.OrdinalIgnoreCase),
                    "StartsWith" => text.StartsWith(argument, StringComparison.OrdinalIgnoreCase),
                    "EndsWith" => text.EndsWith(argument, StringComparison.OrdinalIgnoreCase),
                    _ => throw new NotSupportedException($"Unsupported method '{call.Method}'."),
                };
            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>A boolean field reads as its text.</summary>
    private static bool Truth(object? value) => value is true || value is string text && bool.TryParse(text, out var flag) && flag;

    /// <summary>Orders null first; a field's text is read as the type of the value it meets.</summary>
    private static int Compare(object? a, object? b)
    {
        if (a == null || b == null) return (a == null ? 0 : 1) - (b == null ? 0 : 1);
        if (a is string && b is not string) return -Compare(b, a);
        if (a is string x1 && b is string y1)
        {
            // Two values of one field: numbers and dates order as such, other text ordinally.
            if (decimal.TryParse(x1, NumberStyles.Any, CultureInfo.InvariantCulture, out var n)
                && decimal.TryParse(y1, NumberStyles.Any, CultureInfo.InvariantCulture, out var m))
                return n.CompareTo(m);
            if (DateTime.TryParse(x1, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d)
                && DateTime.TryParse(y1, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var e))
                return d.CompareTo(e);
            return string.Compare(x1, y1, StringComparison.Ordinal);
        }
        return a switch
        {
            decimal x => decimal.TryParse(b.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var y) ? x.CompareTo(y) : 1,
            bool x => bool.TryParse(b.ToString(), out var y) ? x.CompareTo(y) : 1,
            DateTime x => b is DateTime y || DateTime.TryParse(b.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out y)
                ? x.CompareTo(y) : 1,
            Guid x => b is Guid y || Guid.TryParse(b.ToString(), out y) ? x.CompareTo(y) : 1,
            _ => string.Compare(a.ToString(), b.ToString(), StringComparison.Ordinal),
        };
    }

    private abstract record Node;
    private sealed record Literal(object? Value) : Node;
    private sealed record Path(string[] Parts) : Node;
    private sealed record Not(Node Operand) : Node;
    private sealed record Binary(string Op, Node Left, Node Right) : Node;
    private sealed record Call(Node Target, string Method, Node[] Arguments) : Node;

    /// <summary>Recursive descent over the predicate text: || below &&, below !, below comparisons.</summary>
    private sealed class Parser(string text)
    {
        private static readonly string[] Comparisons = ["==", "!=", "<=", ">=", "<", ">"];
        private int _pos;

        public Node ParseAll()
        {
            var node = Or();
            Skip();
            if (_pos < text.Length) throw new QueryParseException($"Unexpected '{text[_pos..]}' in '{text}'.");
            return node;
        }

        private Node Or()
        {
            var node = And();
            while (Take("||")) node = new Binary("||", node, And());
            return node;
        }

        private Node And()
        {
            var node = Unary();
            while (Take("&&")) node = new Binary("&&", node, Unary());
            return node;
        }

        private Node Unary()
        {
            Skip();
            if (!At("!=") && Take("!")) return new Not(Unary());
            var left = Primary();
            foreach (var op in Comparisons)
                if (Take(op)) return new Binary(op, left, Primary());
            return left;
        }

        private Node Primary()
        {
            Skip();
            if (Take("("))
            {
                var inner = Or();
                Expect(")");
                return inner;
            }
            if (_pos < text.Length && text[_pos] == '"') return new Literal(String());
            if (_pos + 36 <= text.Length && Guid.TryParseExact(text.AsSpan(_pos, 36), "D", out var guid))
            {
                _pos += 36;
                return new Literal(guid);
            }
            if (_pos < text.Length && (char.IsDigit(text[_pos]) || text[_pos] == '-'))
            {
                var start = _pos++;
                while (_pos < text.Length && (char.IsDigit(text[_pos]) || text[_pos] == '.')) _pos++;
                return new Literal(decimal.Parse(text[start.._pos], CultureInfo.InvariantCulture));
            }
            var name = Identifier();
            switch (name)
            {
                case "true": return new Literal(true);
                case "false": return new Literal(false);
                case "null": return new Literal(null);
                case "date":
                    Expect("(");
                    var date = DateTime.Parse(String(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                    Expect(")");
                    return new Literal(date);
                case "obj":
                    Expect("(");
                    var id = Guid.Parse(Identifier(true));
                    Expect(")");
                    return new Literal(id);
            }
            Node node = new Path([name]);
            while (Take("."))
            {
                var member = Identifier();
                if (Take("("))
                {
                    var arguments = new List<Node>();
                    Skip();
                    if (!Take(")"))
                    {
                        do arguments.Add(Or());
                        while (Take(","));
                        Expect(")");
                    }
                    node = new Call(node, member, arguments.ToArray());
                }
                else if (node is Path path) node = new Path([.. path.Parts, member]);
                else throw new NotSupportedException($"Member '{member}' of a method result in '{text}'.");
            }
            return node;
        }

        private string String()
        {
            Expect("\"");
            var value = new StringBuilder();
            while (_pos < text.Length && text[_pos] != '"')
            {
                if (text[_pos] == '\\' && _pos + 1 < text.Length) _pos++;
                value.Append(text[_pos++]);
            }
            Expect("\"");
            return value.ToString();
        }

        /// <summary>A name; with guid, the letters, digits and hyphens of a Guid.</summary>
        private string Identifier(bool guid = false)
        {
            Skip();
            var start = _pos;
            while (_pos < text.Length && (char.IsLetterOrDigit(text[_pos]) || text[_pos] == '_' || guid && text[_pos] == '-')) _pos++;
            if (start == _pos) throw new QueryParseException($"Expected a name at {start} in '{text}'.");
            return text[start.._pos];
        }

        private void Skip()
        {
            while (_pos < text.Length && char.IsWhiteSpace(text[_pos])) _pos++;
        }

        private bool At(string token)
        {
            Skip();
            return string.CompareOrdinal(text, _pos, token, 0, token.Length) == 0;
        }

        private bool Take(string token)
        {
            if (!At(token)) return false;
            _pos += token.Length;
            return true;
        }

        private void Expect(string token)
        {
            if (!Take(token)) throw new QueryParseException($"Expected '{token}' at {_pos} in '{text}'.");
        }
    }
}
