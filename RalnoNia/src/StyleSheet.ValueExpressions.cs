/*
 * Parses value expressions by trying each form in a fixed order and returning the first that
 * succeeds. It also covers accessors and binary operators that extend a value already parsed.
 * Swizzles such as '.xy' check their components against the source type and pack the chosen
 * component indices into one integer, which is handed to CreateSwizzleNode.
 */
using RalnoNia.Internal;
using RalnoNia.Memory;
using System.Runtime.CompilerServices;

namespace RalnoNia;

public unsafe partial struct StyleSheet
{
    public static unsafe partial class Parser
    {
        /// <summary>
        /// Order matters: a form earlier in the list claims any text it can parse before later
        /// forms see it, and declarations are tried last. If nothing matches, the result is default
        /// and false is returned.
        /// </summary>
        internal static bool ParseValueExpression(ref Reader reader, out ValueExpressionParsingResult value)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();

            if (ParseValueLiteral(ref reader, out value))
                return true;

            if (ParseValueVariableUsageExpression(ref reader, out value))
                return true;

            if (ParseValueTernaryConditionalExpression(ref reader, out value))
                return true;

            if (ParseValueArrayReadExpression(ref reader, out value))
                return true;

            if (ParseValueUnaryOps(ref reader, out value))
                return true;

            if (ParseValueGrouping(ref reader, out value))
                return true;

            if (ParseValueConstructor(ref reader, out value))
                return true;

            if (ParseValueMacro(ref reader, out value))
                return true;

            if (ParseValueReflectiveCSharpMemberAccess(ref reader, out value))
                return true;

            // Build in values
            if (ParseBuildInValueType(ref reader, "fit", StyleVariableDataType.FitContent, out value))
                return true;

            if (ParseBuildInValueType(ref reader, "fit-largest", StyleVariableDataType.FitLargestContentElement, out value))
                return true;

            if (ParseBuildInValueType(ref reader, "expand", StyleVariableDataType.Expand, out value))
                return true;

            if (ParseBuildInValueType(ref reader, "ratio", StyleVariableDataType.Ratio, out value))
                return true;

            if (ParseValueDeclarationExpression(ref reader, out value))
                return true;

            value = default;
            return false;
        }

        /// <summary>
        /// Currently only swizzles are accessors. Returning false means no '.' follows, so the
        /// value is complete.
        /// </summary>
        internal static bool ParseValueAccessors(ref Reader reader, in ValueExpressionParsingResult currentValue, out ValueExpressionParsingResult value)
        {
            if (ParseValueSwizzleAccess(ref reader, in currentValue, out value))
                return true;

            return false;
        }

        /// <summary>
        /// Arithmetic operators are tried before comparison operators. The first one that accepts
        /// the following text builds the combined value.
        /// </summary>
        internal static bool ParseValueBinaryOps(ref Reader reader, in ValueExpressionParsingResult currentValue, out ValueExpressionParsingResult value)
        {
            if (ParseValueArithmeticBinaryOp(ref reader, in currentValue, out value))
                return true;

            if (ParseValueComparisonBinaryOp(ref reader, in currentValue, out value))
                return true;

            return false;
        }

        /// <summary>
        /// Returns false only when no '.' follows. Every error after the '.' logs a message and
        /// returns true with a non-existent value, so the caller treats the '.' as consumed and
        /// does not backtrack.
        /// </summary>
        internal static bool ParseValueSwizzleAccess(ref Reader reader, in ValueExpressionParsingResult currentValue, out ValueExpressionParsingResult value)
        {
            var startPos = reader.Pos;

            if (!reader.EatSemantic('.'))
            {
                value = default;
                return false;
            }

            var swizzleStartPos = reader.Pos;
            reader.SkipToNextSemanticTokenOrFileEnd();
            // The start is taken again after whitespace, so error ranges begin at the component
            // letters and not at the '.'.
            swizzleStartPos = reader.Pos;

            // Look for another symbol
            if (!reader.TryReadIdentifier(out var memberName))
            {
                reader.LogErrorAtPositionFromTo("Expected swizzle components after '.'.", startPos, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            // One to four letters, for example 'x' or 'xyzw'. A fifth letter has no byte left in
            // the packed result, and a result has at most four components.
            if (memberName.Length == 0 || memberName.Length > 4)
            {
                reader.LogErrorAtPositionFromTo($"Invalid swizzle '{memberName}'.", "Swizzles must contain between 1 and 4 components.", swizzleStartPos, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            var exprType = currentValue.GetExprType();
            // The number of source components bounds which letters are valid. For example, a
            // Vector2 cannot be swizzled with a third or fourth component.
            var componentCount = GetNumberOfComponentsInType(exprType);

            if (exprType != StyleVariableDataType.Color &&
                exprType != StyleVariableDataType.Vector2 &&
                exprType != StyleVariableDataType.Vector3 &&
                exprType != StyleVariableDataType.Vector4)
            {
                reader.LogErrorAtPositionFromTo($"Cannot swizzle value of type '{exprType}'.", "Only Color, Vector2, Vector3 and Vector4 values support component access.", startPos, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            int swizzle = 0;
            for (int i = 0; i < memberName.Length; i++)
            {
                if (!TryGetComponentIndex(memberName[i], out int componentIndex))
                {
                    reader.LogErrorAtPositionFromTo($"Invalid swizzle component '{memberName[i]}'.", "Allowed components are x/y/z/w or r/g/b/a.", swizzleStartPos, reader.Pos);
                    value = CreateNonExistentValue();
                    return true;
                }

                if (componentIndex >= componentCount)
                {
                    reader.LogErrorAtPositionFromTo($"Swizzle '{memberName}' accesses component '{memberName[i]}' that does not exist on type '{exprType}'.", swizzleStartPos, reader.Pos);
                    value = CreateNonExistentValue();
                    return true;
                }

                // Each component index takes one byte, with the first letter in the low byte. For
                // example, indices 2 then 0 pack to 2 | (0 << 8) = 2, and indices 0 then 1 pack to
                // 0 | (1 << 8) = 256.
                swizzle |= componentIndex << (i * 8);
            }

            // The component count of the source and the letter count are passed with the packed
            // indices, so the node knows the sizes of both its input and its output.
            value = CreateSwizzleNode(ref reader, currentValue, componentCount, memberName.Length, swizzle);
            return true;
        }

    }
}
