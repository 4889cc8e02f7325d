/*
 * The leaves of value expressions: number literals (an int without a '.', a float with one),
 * colours (#RRGGBB, #RRGGBBAA and the named colours), true and false, reserved keywords, and
 * variable reads ('$name'): a declared variable is read through the style program, the reserved
 * names (width, height, content-width, content-height, time, cursor-position) load context values.
 * A tuple in parentheses, (x, y[, z[, w]]), makes a vector.
 */
using System.Globalization;
using System.Numerics;

namespace RalnoNia;

public unsafe partial struct StyleSheet
{
    public static unsafe partial class Parser
    {
        /// <summary>
        /// When it returns false nothing has been consumed. That happens when an identifier is none
        /// of true, false, a reserved keyword or a named colour, or when no identifier is found.
        /// </summary>
        internal static bool ParseValueLiteral(ref Reader reader, out ValueExpressionParsingResult value)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();
            value = default;
            var c = reader.Current;

            // A number may start with a digit or with a '.' followed by a digit, so '.5' is a
            // float literal but a lone '.' is not a number.
            if (char.IsAsciiDigit(c) || (c == '.' && char.IsAsciiDigit(reader.Peek(1))))
            {
                var length = 0;
                var isFloat = false;
                // At most one '.' is taken, and only when a digit follows it. '12.5' is a Float of
                // length 4, '1.2.3' stops after '1.2', and '5.' reads the Int 5 and leaves the '.'
                // unread.
                while (char.IsAsciiDigit(reader.Peek(length)) || (!isFloat && reader.Peek(length) == '.' && char.IsAsciiDigit(reader.Peek(length + 1))))
                {
                    isFloat |= reader.Peek(length) == '.';
                    length++;
                }
                var text = reader.Advance(length);
                value.IsConstant = true;
                if (isFloat)
                {
                    value.ConstantType = StyleVariableDataType.Float;
                    // The invariant culture fixes '.' as the decimal separator whatever the
                    // machine's locale.
                    value.ConstantData.Float = float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                else
                {
                    value.ConstantType = StyleVariableDataType.Int;
                    value.ConstantData.Int = int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
                }
                return true;
            }

            if (c == '#')
            {
                var start = reader.Pos;
                var length = 0;
                // Counts the hex digits after '#' without consuming them. Advance then takes the
                // '#' and the digits together, and Slice(1) drops the '#'.
                while (char.IsAsciiHexDigit(reader.Peek(1 + length)))
                    length++;
                var digits = reader.Advance(1 + length).Slice(1);
                if (length != 6 && length != 8)
                {
                    reader.LogErrorAtPositionFromTo($"Invalid colour '#{digits}'.", "Colours are written #RRGGBB or #RRGGBBAA.", start, reader.Pos);
                    value = CreateNonExistentValue();
                    return true;
                }
                var rgba = uint.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                // Six digits get a full alpha byte appended: '#FF8000' parses to 0xFF8000, which
                // the shift turns into 0xFF8000FF.
                if (length == 6)
                    rgba = rgba << 8 | 0xFF;
                value = new ValueExpressionParsingResult { IsConstant = true, ConstantType = StyleVariableDataType.Color };
                value.ConstantData.Color = new PgColor(rgba);
                return true;
            }

            // The identifier is only peeked here; it is consumed at the end once one of the
            // branches below accepts it.
            if (!reader.PeekValidIdentifierSemantic(out var identifier))
                return false;

            // true and false are checked before the keywords, and keywords before the named
            // colours, so a name found in both ReservedKeywords and NamedColors reads as a
            // keyword. Keyword matching ignores case; the true/false and colour comparisons do
            // not.
            if (identifier.SequenceEqual("true") || identifier.SequenceEqual("false"))
            {
                value = new ValueExpressionParsingResult { IsConstant = true, ConstantType = StyleVariableDataType.Bool };
                value.ConstantData.Boolean = identifier[0] == 't';
            }
            else if (Enum.TryParse<ReservedKeywords>(identifier, ignoreCase: true, out var keyword) && keyword != ReservedKeywords.None)
            {
                // ReservedKeywords.None is excluded above, so writing its name does not produce a
                // keyword.
                value = new ValueExpressionParsingResult { IsConstant = true, ConstantType = StyleVariableDataType.Keyword };
                value.ConstantData.Keyword = (int)keyword;
            }
            else
            {
                var found = false;
                foreach (var (name, color) in NamedColors)
                {
                    if (!identifier.SequenceEqual(name))
                        continue;
                    value = new ValueExpressionParsingResult { IsConstant = true, ConstantType = StyleVariableDataType.Color };
                    value.ConstantData.Color = color;
                    found = true;
                    break;
                }
                if (!found)
                    return false;
            }

            reader.TryReadIdentifierSemantic(out _);
            return true;
        }

        internal static bool ParseValueVariableUsageExpression(ref Reader reader, out ValueExpressionParsingResult value)
        {
            var start = reader.Pos;
            if (!reader.EatSemantic('$'))
            {
                value = default;
                return false;
            }
            if (!reader.TryReadIdentifier(out var name))
            {
                reader.LogErrorAtPositionFromTo("Expected a variable name after '$'.", start, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            // One node is pushed before the name is resolved and serves both the context-variable
            // branch and the declared-variable branch.
            var node = reader.ScratchArena.PushStructZeroed<ExpressionNode>();
            var contextVariable = name switch
            {
                WIDTH => ContextVariableFlags.Width,
                HEIGHT => ContextVariableFlags.Height,
                "content-width" => ContextVariableFlags.ContentWidth,
                "content-height" => ContextVariableFlags.ContentHeight,
                "time" => ContextVariableFlags.Time,
                "cursor-position" => ContextVariableFlags.CursorPosition,
                _ => ContextVariableFlags.None,
            };
            // Context names are matched first, so they win over declared variables with the same
            // name. cursor-position loads as a Vector2 and every other context value as a Float.
            if (contextVariable != ContextVariableFlags.None)
            {
                node->NodeType = ExpressionType.LoadContextVariable;
                node->ValueType = contextVariable == ContextVariableFlags.CursorPosition ? StyleVariableDataType.Vector2 : StyleVariableDataType.Float;
                node->LoadContextVariable.Variable = contextVariable;
                value = NodeResult(node);
                return true;
            }

            // Declared variables are looked up in the Modifier scope. The node takes the
            // variable's declared type and refers to it by its TagId.
            var id = TagId.FromString(name.ToString());
            if (!reader.TryGetVariable(id, out var variable, Reader.VariableLookupScope.Modifier))
            {
                reader.LogErrorAtPositionFromTo($"No variable '{name}' has been declared before this use.", start, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            node->NodeType = ExpressionType.LoadStyleVariable;
            node->ValueType = variable->Type;
            node->LoadStyleVariable.Name = id;
            value = NodeResult(node);
            return true;
        }

        /// <summary>A parenthesised list of two to four numbers makes a vector.</summary>
        static bool ParseTupleTail(ref Reader reader, in ValueExpressionParsingResult first, Reader.Position start, out ValueExpressionParsingResult value)
        {
            // The first item comes from ParseValueGrouping, and the span holds at most four items.
            // count is checked before parsing, so a fifth item logs the error instead of being
            // written past the span.
            Span<ValueExpressionParsingResult> items = stackalloc ValueExpressionParsingResult[4];
            items[0] = first;
            var count = 1;
            while (reader.EatSemantic(','))
            {
                if (count == 4 || !ParseValueExpression(ref reader, out items[count], 0, true) ||
                    GetNumberOfComponentsInType(items[count].GetExprType()) != 1)
                {
                    reader.LogErrorAtPositionFromTo("A tuple holds two to four numbers.", start, reader.Pos);
                    value = CreateNonExistentValue();
                    return true;
                }
                count++;
            }
            // The first item is checked only after the loop, so errors in later items are reported
            // first.
            if (GetNumberOfComponentsInType(first.GetExprType()) != 1)
            {
                reader.LogErrorAtPositionFromTo("A tuple holds two to four numbers.", start, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            var type = VectorTypeOf(count);
            var allConstant = true;
            for (var i = 0; i < count; i++)
                allConstant &= items[i].IsConstant;
            // When every item is constant the vector is folded: each item goes through
            // AsConstantFloat into the float slots of ConstantData in order, so '(1, 2.5)' becomes
            // the constant Vector2 (1, 2.5).
            if (allConstant)
            {
                var result = new ValueExpressionParsingResult { IsConstant = true, ConstantType = type };
                var components = (float*)&result.ConstantData;
                for (var i = 0; i < count; i++)
                    components[i] = items[i].AsConstantFloat();
                value = result;
                return true;
            }

            var node = reader.ScratchArena.PushStructZeroed<ExpressionNode>();
            // ParseValueGrouping calls this only when a ',' follows, so count is at least 2 here.
            // Writing through a pointer to X fills the fields that follow it by index.
            node->NodeType = count switch { 2 => ExpressionType.MakeVec2, 3 => ExpressionType.MakeVec3, _ => ExpressionType.MakeVec4 };
            node->ValueType = type;
            var fields = &node->MakeVec4.X;
            for (var i = 0; i < count; i++)
                fields[i] = ToFloatNode(ref reader, items[i]);
            value = NodeResult(node);
            return true;
        }

        /// <summary>
        /// Always returns a node whose value type is Float. Constants are converted before they
        /// become a Constant node, Float nodes pass through unchanged, and any other dynamic node
        /// is wrapped in a Cast.
        /// </summary>
        static ExpressionNode* ToFloatNode(ref Reader reader, in ValueExpressionParsingResult item)
        {
            if (item.IsConstant)
                return ToNode(ref reader, new ValueExpressionParsingResult { IsConstant = true, ConstantType = StyleVariableDataType.Float, ConstantData = new() { Float = item.AsConstantFloat() } });
            if (item.Node->ValueType == StyleVariableDataType.Float)
                return item.Node;
            var cast = reader.ScratchArena.PushStructZeroed<ExpressionNode>();
            cast->NodeType = ExpressionType.Cast;
            cast->ValueType = StyleVariableDataType.Float;
            cast->Cast.Operand = item.Node;
            return cast;
        }
    }
}
