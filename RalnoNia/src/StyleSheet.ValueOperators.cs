/*
 * The operator half of the value expression parser: groupings, negation, the arithmetic binary
 * operators (by precedence climbing: '+' and '-' bind less tightly than '*' and '/'), swizzle
 * nodes, built-in size keywords and the value that stands in after an error. Operations on two
 * constants are folded into a constant; otherwise an expression node is built, its operands made
 * nodes first. A number may carry a unit ('%', 'px').
 */
using System.Numerics;

namespace RalnoNia;

public unsafe partial struct StyleSheet
{
    public static unsafe partial class Parser
    {
        /// <summary>Stands in for a value that could not be parsed, after its error was logged.</summary>
        internal static ValueExpressionParsingResult CreateNonExistentValue() =>
            new() { IsConstant = true, ConstantType = StyleVariableDataType.INVALID };

        /// <summary>
        /// Color counts as four components, so it passes the vector checks elsewhere, and Bool
        /// counts as one, so it passes the one-component checks. Any type not listed, such as
        /// Keyword, Percent, Pixels or INVALID, gives 0 and fails both.
        /// </summary>
        internal static int GetNumberOfComponentsInType(StyleVariableDataType type) => type switch
        {
            StyleVariableDataType.Float or StyleVariableDataType.Int or StyleVariableDataType.Bool => 1,
            StyleVariableDataType.Vector2 => 2,
            StyleVariableDataType.Vector3 => 3,
            StyleVariableDataType.Vector4 or StyleVariableDataType.Color => 4,
            _ => 0,
        };

        /// <summary>
        /// The xyzw and rgba letters share indices, so 'r' and 'x' both name component 0. Any other
        /// letter returns false with index -1.
        /// </summary>
        internal static bool TryGetComponentIndex(char component, out int index)
        {
            index = component switch
            {
                'x' or 'r' => 0,
                'y' or 'g' => 1,
                'z' or 'b' => 2,
                'w' or 'a' => 3,
                _ => -1,
            };
            return index >= 0;
        }

        /// <summary>
        /// Any count outside 1 to 3 maps to Vector4, including 0 and counts above 4.
        /// </summary>
        static StyleVariableDataType VectorTypeOf(int componentCount) => componentCount switch
        {
            1 => StyleVariableDataType.Float,
            2 => StyleVariableDataType.Vector2,
            3 => StyleVariableDataType.Vector3,
            _ => StyleVariableDataType.Vector4,
        };

        /// <summary>
        /// A dynamic value is already a node and comes back as it is. A constant gets a new
        /// Constant node carrying its type and raw data, with no type conversion.
        /// </summary>
        internal static ExpressionNode* ToNode(ref Reader reader, in ValueExpressionParsingResult value)
        {
            if (!value.IsConstant)
                return value.Node;
            var node = reader.ScratchArena.PushStructZeroed<ExpressionNode>();
            node->NodeType = ExpressionType.Constant;
            node->ValueType = value.ConstantType;
            node->Constant = value.ConstantData;
            return node;
        }

        /// <summary>
        /// Does the reverse of ToNode for dynamic values: wraps a node in a non-constant result.
        /// </summary>
        static ValueExpressionParsingResult NodeResult(ExpressionNode* node) => new() { IsConstant = false, Node = node };

        /// <summary>
        /// swizzle packs one source index per byte, lowest byte first. With componentCount 2 and
        /// swizzle 0x0102, result component 0 reads source index 2 and component 1 reads index 1,
        /// which is '.zy'.
        /// </summary>
        internal static ValueExpressionParsingResult CreateSwizzleNode(ref Reader reader, in ValueExpressionParsingResult source, int sourceComponentCount, int componentCount, int swizzle)
        {
            var type = VectorTypeOf(componentCount);
            if (source.IsConstant)
            {
                // The constant path reads the source data as four floats. sourceComponentCount is
                // only stored by the node path.
                var sourceData = source.ConstantData;
                var components = (float*)&sourceData;
                var result = new ValueExpressionParsingResult { IsConstant = true, ConstantType = type };
                var target = (float*)&result.ConstantData;
                for (var i = 0; i < componentCount; i++)
                    target[i] = components[(swizzle >> (i * 8)) & 0xFF];
                return result;
            }

            var node = reader.ScratchArena.PushStructZeroed<ExpressionNode>();
            node->NodeType = ExpressionType.Swizzle;
            node->ValueType = type;
            node->Swizzle.Value = source.Node;
            node->Swizzle.SourceComponentCount = sourceComponentCount;
            node->Swizzle.ComponentCount = componentCount;
            node->Swizzle.Components = swizzle;
            return NodeResult(node);
        }

        /// <summary>The size keywords (fit, expand...) are constants of their own type.</summary>
        internal static bool ParseBuildInValueType(ref Reader reader, string keyword, StyleVariableDataType type, out ValueExpressionParsingResult value)
        {
            if (!reader.EatIdentifierSemantic(keyword))
            {
                value = default;
                return false;
            }
            // An amount may follow, as in 'expand 2'; without one it is 1.
            value = new ValueExpressionParsingResult { IsConstant = true, ConstantType = type };
            // The amount is kept in the Float slot whatever the keyword's own type.
            value.ConstantData.Float = 1f;
            // If what follows is not a constant Float or Int, the reader goes back to just after
            // the keyword, so that text is parsed as if no amount had been written.
            var afterKeyword = reader.Pos;
            if (ParseValueExpression(ref reader, out var amount) && amount.IsConstant &&
                amount.ConstantType is StyleVariableDataType.Float or StyleVariableDataType.Int)
                value.ConstantData.Float = amount.AsConstantFloat();
            else
                reader.SetPos(afterKeyword);
            return true;
        }

        /// <summary>A unit after a number: '%' makes a fraction of the parent, 'px' pixels.</summary>
        internal static bool TryParsePostDescriptor(ref Reader reader, in ValueExpressionParsingResult value, out ValueExpressionParsingResult result)
        {
            result = default;
            // Units attach only to constant numbers. Dynamic values and other types return false
            // and leave the reader where it was.
            if (!value.IsConstant || value.ConstantType is not (StyleVariableDataType.Float or StyleVariableDataType.Int))
                return false;
            // '%' is tried before 'px' and divides by 100, so '50%' becomes the Percent 0.5. 'px'
            // keeps the number as it is, with an Int widened to Float.
            if (reader.EatSemantic('%'))
            {
                result = new ValueExpressionParsingResult { IsConstant = true, ConstantType = StyleVariableDataType.Percent };
                result.ConstantData.Float = value.AsConstantFloat() / 100f;
                return true;
            }
            if (reader.EatIdentifierSemantic("px"))
            {
                result = new ValueExpressionParsingResult { IsConstant = true, ConstantType = StyleVariableDataType.Pixels };
                result.ConstantData.Float = value.AsConstantFloat();
                return true;
            }
            return false;
        }

        internal static bool ParseValueGrouping(ref Reader reader, out ValueExpressionParsingResult value)
        {
            var start = reader.Pos;
            if (!reader.EatSemantic('('))
            {
                value = default;
                return false;
            }
            // A plain grouping yields the inner value itself; a ',' after that value turns the
            // parentheses into a tuple instead.
            if (!ParseValueExpression(ref reader, out value, 0, true))
            {
                reader.LogErrorAtPositionFromTo("Expected an expression after '('.", start, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }
            if (reader.PeekSemantic(','))
                ParseTupleTail(ref reader, value, start, out value);
            if (!reader.ExpectSemantic(')'))
                value = CreateNonExistentValue();
            return true;
        }

        /// <summary>
        /// Once a '-' is eaten it always returns true. Constants are folded, and dynamic values are
        /// wrapped in a Negate node of the same type.
        /// </summary>
        internal static bool ParseValueUnaryOps(ref Reader reader, out ValueExpressionParsingResult value)
        {
            var start = reader.Pos;
            if (!reader.EatSemantic('-'))
            {
                value = default;
                return false;
            }
            if (!ParseValueExpression(ref reader, out var operand))
            {
                reader.LogErrorAtPositionFromTo("Expected a value after '-'.", start, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            var type = operand.GetExprType();
            // Only numbers and vectors can be negated; Bool, Color and every other type are
            // rejected.
            if (type is not (StyleVariableDataType.Float or StyleVariableDataType.Int or StyleVariableDataType.Vector2 or StyleVariableDataType.Vector3 or StyleVariableDataType.Vector4))
            {
                reader.LogErrorAtPositionFromTo($"Cannot negate a value of type '{type}'.", start, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            // A constant vector is negated through its whole Vector4, all four lanes. '-3' stays
            // an Int, with value -3.
            if (operand.IsConstant)
            {
                value = operand;
                if (type == StyleVariableDataType.Int)
                    value.ConstantData.Int = -operand.ConstantData.Int;
                else if (type == StyleVariableDataType.Float)
                    value.ConstantData.Float = -operand.ConstantData.Float;
                else
                    value.ConstantData.Vector4 = -operand.ConstantData.Vector4;
                return true;
            }

            var node = reader.ScratchArena.PushStructZeroed<ExpressionNode>();
            node->NodeType = ExpressionType.UnaryOp;
            node->ValueType = type;
            node->UnaryOp.Op = UnaryOp.Negate;
            node->UnaryOp.Operand = operand.Node;
            value = NodeResult(node);
            return true;
        }

        /// <summary>
        /// Starting at minimum precedence 0 lets any of the four operators be taken.
        /// </summary>
        internal static bool ParseValueArithmeticBinaryOp(ref Reader reader, in ValueExpressionParsingResult currentValue, out ValueExpressionParsingResult value) =>
            TryParseBinaryOperatorExpression(ref reader, 0, currentValue, out value);

        internal static bool TryParsePrimaryValueExpression(ref Reader reader, out ValueExpressionParsingResult value) =>
            ParseValueExpression(ref reader, out value);

        internal static bool TryParseFixUpValueExpression(ref Reader reader, in ValueExpressionParsingResult currentValue, out ValueExpressionParsingResult value) =>
            ParseValueAccessors(ref reader, in currentValue, out value);

        /// <summary>
        /// Reads one operator and its right operand, if the operator binds at least as tightly as
        /// minPrecedence; the right operand takes the operators that bind more tightly.
        /// </summary>
        internal static bool TryParseBinaryOperatorExpression(ref Reader reader, int minPrecedence, in ValueExpressionParsingResult left, out ValueExpressionParsingResult value)
        {
            // The operator is only peeked, so one that binds too loosely stays unread for an outer
            // call to take.
            var start = reader.Pos;
            BinaryOp op;
            if (reader.PeekSemantic('+')) op = BinaryOp.Add;
            else if (reader.PeekSemantic('-')) op = BinaryOp.Subtract;
            else if (reader.PeekSemantic('*')) op = BinaryOp.Multiply;
            else if (reader.PeekSemantic('/')) op = BinaryOp.Divide;
            else
            {
                value = default;
                return false;
            }

            // '+' and '-' have precedence 1, '*' and '/' have 2. The right operand is parsed with
            // minimum precedence+1, so in 'a - b - c' any operator call made at minimum 2 refuses
            // the second '-', which is then applied to the result of 'a - b'.
            var precedence = op is BinaryOp.Add or BinaryOp.Subtract ? 1 : 2;
            if (precedence < minPrecedence)
            {
                value = default;
                return false;
            }
            reader.EatSemantic(op switch { BinaryOp.Add => '+', BinaryOp.Subtract => '-', BinaryOp.Multiply => '*', _ => '/' });

            // The operator has been eaten, so the call returns true even when the right operand is
            // missing.
            if (!ParseValueExpression(ref reader, out var right, precedence + 1, false))
            {
                reader.LogErrorAtPositionFromTo($"Expected a value after the operator '{op}'.", start, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            value = CombineBinary(ref reader, op, left, right, start);
            return true;
        }

        static ValueExpressionParsingResult CombineBinary(ref Reader reader, BinaryOp op, in ValueExpressionParsingResult left, in ValueExpressionParsingResult right, Reader.Position start)
        {
            // Only Float and Int count as scalars here, so Bool takes no part in arithmetic.
            var leftType = left.GetExprType();
            var rightType = right.GetExprType();
            var leftScalar = leftType is StyleVariableDataType.Float or StyleVariableDataType.Int;
            var rightScalar = rightType is StyleVariableDataType.Float or StyleVariableDataType.Int;
            var leftVector = GetNumberOfComponentsInType(leftType) > 1;
            var rightVector = GetNumberOfComponentsInType(rightType) > 1;

            StyleVariableDataType resultType;
            // Two scalars give an Int only when both are Int and a Float otherwise, so '1 + 2.5'
            // is a Float. Two vectors, Color included, must have the same type and keep it. A
            // vector and a scalar combine only under '*' or '/' and give the vector type, so '(1,
            // 2) * 2' is a Vector2 but '(1, 2) + 2' is an error.
            if (leftScalar && rightScalar)
                resultType = leftType == StyleVariableDataType.Int && rightType == StyleVariableDataType.Int ? StyleVariableDataType.Int : StyleVariableDataType.Float;
            else if (leftVector && leftType == rightType)
                resultType = leftType;
            else if ((leftVector && rightScalar || leftScalar && rightVector) && op is BinaryOp.Multiply or BinaryOp.Divide)
                resultType = leftVector ? leftType : rightType;
            else
            {
                reader.LogErrorAtPositionFromTo($"Cannot apply '{op}' to values of type '{leftType}' and '{rightType}'.", start, reader.Pos);
                return CreateNonExistentValue();
            }

            // Two constants are folded at once. Otherwise both operands go through ToNode, which
            // turns a constant side into a Constant node.
            if (left.IsConstant && right.IsConstant)
                return FoldBinary(op, left, right, resultType);

            var node = reader.ScratchArena.PushStructZeroed<ExpressionNode>();
            node->NodeType = ExpressionType.BinaryOp;
            node->ValueType = resultType;
            node->BinaryOp.Op = op;
            node->BinaryOp.Left = ToNode(ref reader, left);
            node->BinaryOp.Right = ToNode(ref reader, right);
            return NodeResult(node);
        }

        static ValueExpressionParsingResult FoldBinary(BinaryOp op, in ValueExpressionParsingResult left, in ValueExpressionParsingResult right, StyleVariableDataType resultType)
        {
            var result = new ValueExpressionParsingResult { IsConstant = true, ConstantType = resultType };
            // Int results use integer arithmetic, so '7 / 2' folds to 3.
            if (resultType == StyleVariableDataType.Int)
            {
                int a = left.ConstantData.Int, b = right.ConstantData.Int;
                result.ConstantData.Int = op switch { BinaryOp.Add => a + b, BinaryOp.Subtract => a - b, BinaryOp.Multiply => a * b, _ => a / b };
                return result;
            }

            var componentCount = GetNumberOfComponentsInType(resultType);
            // A scalar is broadcast into all four lanes, a vector is read as its Vector4 data, and
            // the operation then runs lane by lane.
            var l = GetNumberOfComponentsInType(left.ConstantType) == 1 ? new Vector4(left.AsConstantFloat()) : left.ConstantData.Vector4;
            var r = GetNumberOfComponentsInType(right.ConstantType) == 1 ? new Vector4(right.AsConstantFloat()) : right.ConstantData.Vector4;
            var v = op switch { BinaryOp.Add => l + r, BinaryOp.Subtract => l - r, BinaryOp.Multiply => l * r, _ => l / r };
            var components = (float*)&v;
            // Lanes beyond the result's component count are cleared, because broadcasting fills
            // them with values. '1 + 2.5' computes (3.5, 3.5, 3.5, 3.5) and stores (3.5, 0, 0, 0).
            for (var i = componentCount; i < 4; i++)
                components[i] = 0f;
            result.ConstantData.Vector4 = v;
            return result;
        }
    }
}
