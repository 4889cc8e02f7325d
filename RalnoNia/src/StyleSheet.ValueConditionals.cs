/*
 * The choosing forms of value expressions: comparisons ('==', '!=', '<', '<=', '>', '>='), the
 * ternary '(condition) ? a : b' and the array read '[a, b, c][index]'. Style programs have no
 * instruction that compares or chooses, so these are settled while parsing: a comparison of two
 * constants folds to a Bool constant, and a ternary or array read picks its value from a constant
 * condition or index (the picked value itself may be dynamic). A condition or index that is only
 * known at run time is reported at its place.
 */
using System.Numerics;

namespace RalnoNia;

public unsafe partial struct StyleSheet
{
    public static unsafe partial class Parser
    {
        internal static bool ParseValueComparisonBinaryOp(ref Reader reader, in ValueExpressionParsingResult currentValue, out ValueExpressionParsingResult value)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();
            var start = reader.Pos;
            // Two-character operators are matched before the single '<' and '>', so '<=' is never
            // read as '<' followed by '='. A lone '=' or '!' matches nothing and is left unread.
            var op = (reader.Current, reader.Peek(1)) switch
            {
                ('=', '=') => "==",
                ('!', '=') => "!=",
                ('<', '=') => "<=",
                ('>', '=') => ">=",
                ('<', _) => "<",
                ('>', _) => ">",
                _ => null,
            };
            if (op == null)
            {
                value = default;
                return false;
            }
            reader.Advance(op.Length);

            if (!ParseValueExpression(ref reader, out var right))
            {
                reader.LogErrorAtPositionFromTo($"Expected a value after the operator '{op}'.", start, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            var leftType = currentValue.GetExprType();
            var rightType = right.GetExprType();
            // Float, Int and Bool each count as one component, so any two of them can use every
            // operator; 'true == 1' is true once ScalarOf turns true into 1. Vectors and colours
            // allow only '==' and '!=', and only between two values of one type, so 'Vector2 <
            // Vector2' and 'Vector2 == Vector3' are both rejected.
            var scalars = GetNumberOfComponentsInType(leftType) == 1 && GetNumberOfComponentsInType(rightType) == 1;
            if (!scalars && (leftType != rightType || op is not ("==" or "!=")))
            {
                reader.LogErrorAtPositionFromTo($"Cannot compare values of type '{leftType}' and '{rightType}' with '{op}'.", start, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }
            // The type check runs first, so a mistyped comparison of dynamic values reports the
            // type error, not this one.
            if (!currentValue.IsConstant || !right.IsConstant)
            {
                reader.LogErrorAtPositionFromTo($"The comparison '{op}' needs values known while the stylesheet is read.", "Style programs have no instruction that compares values at run time.", start, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            bool result;
            if (scalars)
            {
                // Int operands widen through AsConstantFloat, so '3 >= 2.5' compares 3f with 2.5f.
                float a = ScalarOf(currentValue), b = ScalarOf(right);
                result = op switch { "==" => a == b, "!=" => a != b, "<" => a < b, "<=" => a <= b, ">" => a > b, _ => a >= b };
            }
            else
            {
                // Colours compare through PgColor.Equals. Every other same-typed pair compares all
                // four lanes of the shared Vector4 storage.
                var equal = leftType == StyleVariableDataType.Color
                    ? currentValue.ConstantData.Color.Equals(right.ConstantData.Color)
                    : currentValue.ConstantData.Vector4 == right.ConstantData.Vector4;
                // Turns equality into the operator's answer: for '==' the result is the equality
                // itself, for '!=' its negation, so two equal vectors under '!=' give false.
                result = equal == (op == "==");
            }

            value = new ValueExpressionParsingResult { IsConstant = true, ConstantType = StyleVariableDataType.Bool };
            value.ConstantData.Boolean = result;
            return true;
        }

        /// <summary>
        /// Bool constants read as 1 or 0, so they can stand beside numbers in an ordered
        /// comparison. Every other one-component constant goes through AsConstantFloat.
        /// </summary>
        static float ScalarOf(in ValueExpressionParsingResult value) =>
            value.ConstantType == StyleVariableDataType.Bool ? (value.ConstantData.Boolean ? 1f : 0f) : value.AsConstantFloat();

        /// <summary>
        /// Claims '(' only when its matching ')' is followed by '?', so a plain grouping is left to
        /// ParseValueGrouping untouched.
        /// </summary>
        internal static bool ParseValueTernaryConditionalExpression(ref Reader reader, out ValueExpressionParsingResult value)
        {
            // The first pass is only a lookahead. It skips to the matching ')' and checks for '?',
            // then SetPos returns to the start whatever the answer, so the real parse below begins
            // again at '('.
            reader.SkipToNextSemanticTokenOrFileEnd();
            var start = reader.Pos;
            value = default;
            if (!reader.EatSemantic('('))
                return false;
            reader.SkipToSemanticScopeEnd('(', ')');
            var isTernary = reader.EatSemantic(')') && reader.PeekSemantic('?');
            reader.SetPos(start);
            if (!isTernary)
                return false;

            // If parsing the condition stops before a comparison operator, the comparison is
            // applied here. So '(2 > 1) ? 10 : 20' ends with the Bool constant true as its
            // condition and yields 10.
            reader.EatSemantic('(');
            if (!ParseValueExpression(ref reader, out var condition))
            {
                reader.LogErrorAtPositionFromTo("Expected a condition after '('.", start, reader.Pos);
                reader.SkipToSemanticScopeEnd('(', ')');
                condition = CreateNonExistentValue();
            }
            else if (ParseValueComparisonBinaryOp(ref reader, in condition, out var compared))
                condition = compared;
            // Marks where the condition ends, so later condition errors underline only
            // '(condition)' and not the whole conditional.
            var conditionEnd = reader.Pos;
            if (!reader.ExpectSemantic(')'))
            {
                reader.SkipToSemanticScopeEnd('(', ')');
                reader.EatSemantic(')');
            }
            reader.EatSemantic('?');

            // Both branches are parsed and type-checked even though only one is kept, so an error
            // in the branch not taken is still reported.
            if (!ParseValueExpression(ref reader, out var whenTrue) || !reader.ExpectSemantic(':') ||
                !ParseValueExpression(ref reader, out var whenFalse))
            {
                reader.LogErrorAtPositionFromTo("A conditional is written '(condition) ? value : value'.", start, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            // An Int beside a Float is accepted and both become Float, so '(c) ? 1 : 2.5' yields
            // 1f or 2.5f, never an Int.
            if (!SameValueType(ref reader, ref whenTrue, ref whenFalse))
            {
                reader.LogErrorAtPositionFromTo($"Both values of a conditional must be of one type, but they are '{whenTrue.GetExprType()}' and '{whenFalse.GetExprType()}'.", start, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            var conditionType = condition.GetExprType();
            if (conditionType == StyleVariableDataType.INVALID)
                value = CreateNonExistentValue();
            else if (conditionType != StyleVariableDataType.Bool)
            {
                reader.LogErrorAtPositionFromTo($"A condition must be of type '{StyleVariableDataType.Bool}', but it is '{conditionType}'.", start, conditionEnd);
                value = CreateNonExistentValue();
            }
            else if (!condition.IsConstant)
            {
                reader.LogErrorAtPositionFromTo("The condition needs a value known while the stylesheet is read.", "Style programs have no instruction that chooses between values at run time.", start, conditionEnd);
                value = CreateNonExistentValue();
            }
            else
                value = condition.ConstantData.Boolean ? whenTrue : whenFalse;
            return true;
        }

        /// <summary>'[a, b, c][index]': the items share one type, and the index is a constant int.</summary>
        internal static bool ParseValueArrayReadExpression(ref Reader reader, out ValueExpressionParsingResult value)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();
            var start = reader.Pos;
            if (!reader.EatSemantic('['))
            {
                value = default;
                return false;
            }

            var items = new List<ValueExpressionParsingResult>();
            // Items are read for as long as a ',' follows them, and at least one item must parse.
            do
            {
                if (!ParseValueExpression(ref reader, out var item))
                {
                    reader.LogErrorAtPositionFromTo("Expected a value in the array.", start, reader.Pos);
                    // After a bad item the rest of the list is skipped and its ']' eaten, so the
                    // reader ends after the list.
                    reader.SkipToSemanticScopeEnd('[', ']');
                    reader.EatSemantic(']');
                    value = CreateNonExistentValue();
                    return true;
                }
                items.Add(item);
            } while (reader.EatSemantic(','));

            if (!reader.ExpectSemantic(']') || !reader.ExpectSemantic('['))
            {
                value = CreateNonExistentValue();
                return true;
            }
            var indexStart = reader.Pos;
            if (!ParseValueExpression(ref reader, out var index) || !reader.ExpectSemantic(']'))
            {
                reader.LogErrorAtPositionFromTo("Expected an index and ']' after '['.", indexStart, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            // Types are unified against the first item only after all the syntax has been read, so
            // every error below is logged with the reader already past the final ']'.
            // SameValueType may widen both sides to Float, which is why the changed copies are
            // written back: '[1.5, 2][1]' yields 2f, not the Int 2.
            var first = items[0];
            for (var i = 1; i < items.Count; i++)
            {
                var item = items[i];
                if (!SameValueType(ref reader, ref first, ref item))
                {
                    reader.LogErrorAtPositionFromTo($"All items of an array must be of one type, but '{items[0].GetExprType()}' and '{items[i].GetExprType()}' are mixed.", start, indexStart);
                    value = CreateNonExistentValue();
                    return true;
                }
                items[0] = first;
                items[i] = item;
            }

            // The index is checked in three steps: it must be an Int, then a constant, then in
            // range. With three items, an index of 3 or -1 fails the range step, and '[a, b,
            // c][2.0]' fails the type step because a Float index is not converted.
            if (index.GetExprType() != StyleVariableDataType.Int)
            {
                reader.LogErrorAtPositionFromTo($"An array index must be of type '{StyleVariableDataType.Int}', but it is '{index.GetExprType()}'.", indexStart, reader.Pos);
                value = CreateNonExistentValue();
            }
            else if (!index.IsConstant)
            {
                reader.LogErrorAtPositionFromTo("The array index needs a value known while the stylesheet is read.", "Style programs have no instruction that reads an array at run time.", indexStart, reader.Pos);
                value = CreateNonExistentValue();
            }
            else if (index.ConstantData.Int < 0 || index.ConstantData.Int >= items.Count)
            {
                reader.LogErrorAtPositionFromTo($"The index {index.ConstantData.Int} is outside the array of {items.Count} items.", indexStart, reader.Pos);
                value = CreateNonExistentValue();
            }
            else
                value = items[index.ConstantData.Int];
            return true;
        }

        /// <summary>
        /// True when both values are of one type; an Int beside a Float is made a Float.
        /// </summary>
        static bool SameValueType(ref Reader reader, ref ValueExpressionParsingResult a, ref ValueExpressionParsingResult b)
        {
            // Both values are left untouched when they already share a type or cannot be
            // reconciled. Only an Int/Float mix is rewritten: Int 2 and Float 0.5 become Float 2
            // and Float 0.5.
            var typeA = a.GetExprType();
            var typeB = b.GetExprType();
            if (typeA == typeB)
                return true;
            if (typeA is not (StyleVariableDataType.Float or StyleVariableDataType.Int) ||
                typeB is not (StyleVariableDataType.Float or StyleVariableDataType.Int))
                return false;
            // Both sides go through ToFloatValue. A Float constant stays a Float constant and a
            // dynamic Float node comes back unchanged, so in effect only the Int side changes.
            a = ToFloatValue(ref reader, a);
            b = ToFloatValue(ref reader, b);
            return true;
        }

        /// <summary>
        /// A constant is converted at once through AsConstantFloat; a dynamic value gets its Float
        /// node from ToFloatNode, which adds a Cast when it is not already Float.
        /// </summary>
        static ValueExpressionParsingResult ToFloatValue(ref Reader reader, in ValueExpressionParsingResult value) =>
            value.IsConstant
                ? new ValueExpressionParsingResult { IsConstant = true, ConstantType = StyleVariableDataType.Float, ConstantData = new() { Float = value.AsConstantFloat() } }
                : NodeResult(ToFloatNode(ref reader, value));
    }
}
