/*
 * The operand level of the shape expression parser: a shape constructor call ('circle(10)'), a
 * prefixed shape ('+shape', or '-shape' for its inverse), a parenthesised shape expression, and
 * a declared shape or a shape macro by name. ParseShapeExpression reads one operand and then the
 * binary operators that follow it.
 */
namespace RalnoNia;

public unsafe partial struct StyleSheet
{
    public static unsafe partial class Parser
    {
        internal static bool TryParsePrimaryExpression(ref Reader reader, ref ShapeBuilder builder, out SdShapeData* value) =>
            ParseShape(ref reader, ref builder, out value);

        internal static bool TryParseBinaryOperators(ref Reader reader, ref ShapeBuilder builder, int minPrecedence, SdShapeData* left, out SdShapeData* value) =>
            ParseShapeBinaryOps(ref reader, ref builder, minPrecedence, left, out value);

        internal static bool ParseShapeFunc(ref Reader reader, ref ShapeBuilder builder, out SdShapeData* value) =>
            ParseShapeConstructorExpression(ref reader, ref builder, out value);

        internal static bool TryParseTransformOperator(ref Reader reader, ref ShapeBuilder builder, out SdShapeData* value) =>
            ParsePrefixedShape(ref reader, ref builder, out value);

        internal static bool TryParseGroupedShape(ref Reader reader, ref ShapeBuilder builder, out SdShapeData* value) =>
            ParseShapeGrouping(ref reader, ref builder, out value);

        internal static bool TryParsePrimaryShape(ref Reader reader, ref ShapeBuilder builder, out SdShapeData* value) =>
            ParseShapeAssetUse(ref reader, ref builder, out value) || ParseShapeMacro(ref reader, ref builder, out value);
    }
}
