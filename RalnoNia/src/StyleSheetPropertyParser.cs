/*
 * Parses property declarations written as name = value; and turns typed expressions into layout
 * values. ParsePropertyDeclaration reads the property name and rejects ':' with an error. On '='
 * it hands off to ReadAndApplyProperty, then expects the closing ';'. The size, margin, padding,
 * offset and gap helpers each get an expression from ExpectPropertyExpression and map its data
 * type onto a mode plus a number. For any type they don't accept, they log an error over the
 * expression and fail. Spacing and position type are matched against fixed keyword lists, and
 * effect values are dispatched by name to ParseEffectParameters with a signature table for each
 * effect kind.
 */
using RalnoNia.Internal;
using RalnoNia.Debugging;
using static RalnoNia.StyleSheet.Parser;

namespace RalnoNia;

public partial struct StyleSheet
{
    public static partial class Parser
    {
        public static bool ParsePropertyDeclaration(ref Reader reader)
        {
            // The position is taken before any skipping, so that rewinding to it hands the text
            // back exactly as the caller left it.
            var start = reader.Pos;
            reader.SkipToNextSemanticTokenOrFileEnd();
            // Both nameStart and setModeStart are passed to ReadAndApplyProperty, which receives
            // the position of the name and the position just after it.
            var nameStart = reader.Pos;
            // Read declaration, now expecting ':' or '='
            if (reader.TryReadIdentifierSemantic(out var name))
            {
                var setModeStart = reader.Pos;
                // A ':' after the name is treated as a wrong separator. An error is logged, the
                // statement is skipped, and true is still returned, so the statement counts as
                // handled rather than falling through to other parsers.
                if (reader.PeekSemantic(':'))
                {
                    // Show error and skip the statement
                    reader.LogErrorForNextSemanticToken($"Expected '=' but got ':' for declaration of property '{name}'.");
                    reader.SkipToEndOfCurrentStatement();
                    return true;
                }

                if (reader.EatSemantic('='))
                {
                    // Read and apply property value
                    if (!ReadAndApplyProperty(ref reader, name, nameStart, setModeStart))
                    {
                        // When applying fails partway through the value, the rest of the statement
                        // is skipped. This puts the ';' check on the terminator instead of on
                        // leftover value text.
                        reader.SkipToEndOfCurrentStatement();
                    }

                    reader.ExpectSemantic(';');
                    return true;
                }
                // An identifier followed by neither ':' nor '=' is not a property declaration.
                // Rewinding to start leaves the whole text unconsumed for the caller to try
                // something else.
                reader.SetPos(start);
                return false;
            }

            // Here no identifier was found; the skip done earlier is not undone.
            return false;
        }

        /// <summary>
        /// Succeeds only when a ';' is actually consumed; anything else leaves the reader where it
        /// was and returns false.
        /// </summary>
        public static bool ParseEmptyStatement(ref Reader reader)
        {
            // Just a ';'
            return reader.EatSemantic(';');
        }

        /// <summary>
        /// Reads an effect type name and parses its parameters against that type's signature table.
        /// Without an identifier it returns false and logs nothing. For an unknown name it logs an
        /// error but does not rewind the reader. In both failure cases effect is default.
        /// </summary>
        public static bool ParseEffectPropertyValue(ref Reader reader, out TempStyleEffect effect)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();
            var start = reader.Pos;
            if (reader.TryReadIdentifierSemantic(out var identifier))
            {
                // solidColor, stroke, outerShadow, innerShadow, linearGradient, radialGradient, grain
                var end = reader.Pos;
#pragma warning disable format
                // The switch first narrows on length and then compares text. For example, "stroke"
                // has length 6 and reaches only the stroke case. "outerShadow" and "innerShadow"
                // share length 11 and are told apart by the guard.
                switch (identifier.Length)
                {
                    case 10 when identifier.SequenceEqual("solidColor".AsSpan()):
                        return ParseEffectParameters(ref reader, EffectType.SolidColor, Fx_SolidColorSignatures, identifier, out effect);
                    case 6 when identifier.SequenceEqual("stroke".AsSpan()):
                        return ParseEffectParameters(ref reader, EffectType.Stroke,     Fx_StrokeSignatures,     identifier, out effect);
                    case 11 when identifier.SequenceEqual("outerShadow".AsSpan()):
                        return ParseEffectParameters(ref reader, EffectType.OuterShadow, Fx_OuterShadowSignatures, identifier, out effect);
                    case 11 when identifier.SequenceEqual("innerShadow".AsSpan()):
                        return ParseEffectParameters(ref reader, EffectType.InnerShadow, Fx_InnerShadowSignatures, identifier, out effect);
                    case 14 when identifier.SequenceEqual("linearGradient".AsSpan()):
                        return ParseEffectParameters(ref reader, EffectType.LinearGradient, Fx_LinearGradientSignatures, identifier, out effect);
                    case 14 when identifier.SequenceEqual("radialGradient".AsSpan()):
                        return ParseEffectParameters(ref reader, EffectType.RadialGradient, Fx_RadialGradientSignatures, identifier, out effect);
                    case 5 when identifier.SequenceEqual("grain".AsSpan()):
                        return ParseEffectParameters(ref reader, EffectType.Grain, Fx_GrainSignatures, identifier, out effect);
                }
#pragma warning restore format

                // The error range covers only the effect name, because end was captured right
                // after the identifier was read, before any parameters.
                reader.LogErrorAtPositionFromTo($"Unknown effect type '{identifier}'.", "Valid effect types are: solidColor, stroke, outerShadow, innerShadow, linearGradient, radialGradient, grain.", start, end);
            }

            effect = default;
            return false;
        }

        /// <summary>
        /// For example, 100% yields Percentage with Value 100, and expand 1 yields Expand carrying
        /// the expression's float. A plain float or a px value both become Pixels. On failure,
        /// value is default and an error spans from start to wherever the expression ended.
        /// </summary>
        public static bool ParseSizePropertyValue(ref Reader reader, StyleFlags property, out Size value)
        {
            var start = reader.Pos;

            if (!ExpectPropertyExpression(ref reader, property, out var expr))
            {
                value = default;
                return false;
            }

            // Every accepted type except Int takes its number from ConstantData.Float. The Int
            // case alone reads ConstantData.Int.
            switch (expr.GetExprType())
            {
                case StyleVariableDataType.FitContent:
                    // FitContent, FitLargestContentElement, Expand and Ratio are accepted here
                    // only; the margin, padding, offset and gap parsers send those types to their
                    // error branch.
                    value = new Size { Type = SizeMode.FitContent,               Value = expr.ConstantData.Float };
                    break;
                case StyleVariableDataType.FitLargestContentElement:
                    value = new Size { Type = SizeMode.FitLargestContentElement, Value = expr.ConstantData.Float };
                    break;
                case StyleVariableDataType.Expand:
                    value = new Size { Type = SizeMode.Expand,                   Value = expr.ConstantData.Float };
                    break;
                case StyleVariableDataType.Ratio:
                    value = new Size { Type = SizeMode.Ratio,                    Value = expr.ConstantData.Float };
                    break;
                case StyleVariableDataType.Percent:
                    value = new Size { Type = SizeMode.Percentage,               Value = expr.ConstantData.Float };
                    break;
                case StyleVariableDataType.Pixels:
                case StyleVariableDataType.Float:
                    value = new Size { Type = SizeMode.Pixels,                   Value = expr.ConstantData.Float };
                    break;
                case StyleVariableDataType.Int:
                    value = new Size { Type = SizeMode.Pixels,                   Value = expr.ConstantData.Int };
                    break;
                case StyleVariableDataType.Bool:
                case StyleVariableDataType.Vector3:
                default:
                    // Bool, Vector3 and any unlisted type land here. The error covers the text the
                    // expression parser consumed.
                    reader.LogErrorAtPositionFromTo($"Unexpected size property expression type '{expr.GetExprType()}'. Valid size expression are, for example: expand, expand 1, ratio 1, 100%, 100px, or a float or int expression.", start, reader.Pos);
                    value = default;
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts only percent, pixels, float and int. Percent becomes Percentage, and the other
        /// three become Pixels; everything else is logged as an error and returns false.
        /// </summary>
        public static bool ParseMarginPropertyValue(ref Reader reader, StyleFlags property, out Margin value)
        {
            var start = reader.Pos;


            if (!ExpectPropertyExpression(ref reader, property, out var expr))
            {
                value = default;
                return false;
            }

            switch (expr.GetExprType())
            {
                case StyleVariableDataType.Percent:
                    value = new Margin { Type = MarginMode.Percentage, Value = expr.ConstantData.Float };
                    break;
                case StyleVariableDataType.Pixels:
                case StyleVariableDataType.Float:
                    value = new Margin { Type = MarginMode.Pixels, Value = expr.ConstantData.Float };
                    break;
                case StyleVariableDataType.Int:
                    value = new Margin { Type = MarginMode.Pixels, Value = expr.ConstantData.Int };
                    break;
                case StyleVariableDataType.Bool:
                case StyleVariableDataType.Vector3:
                default:
                    reader.LogErrorAtPositionFromTo($"Unexpected margin property expression type '{expr.GetExprType()}'. Valid margin expression are, for example: expand, expand 1, 100%, 100px, or a float or int expression.", start, reader.Pos);
                    value = default;
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts percent, pixels, float and int, with the same split as margins: percent becomes
        /// Percentage and the rest become Pixels.
        /// </summary>
        public static bool ParsePaddingPropertyValue(ref Reader reader, StyleFlags property, out Padding value)
        {
            var start = reader.Pos;

            if (!ExpectPropertyExpression(ref reader, property, out var expr))
            {
                value = default;
                return false;
            }

            switch (expr.GetExprType())
            {
                case StyleVariableDataType.Pixels:
                case StyleVariableDataType.Float:
                    value = new Padding { Type = PaddingMode.Pixels, Value = expr.ConstantData.Float };
                    break;
                case StyleVariableDataType.Percent:
                    value = new Padding { Type = PaddingMode.Percentage, Value = expr.ConstantData.Float };
                    break;
                case StyleVariableDataType.Int:
                    value = new Padding { Type = PaddingMode.Pixels, Value = expr.ConstantData.Int };
                    break;
                case StyleVariableDataType.Bool:
                case StyleVariableDataType.Vector3:
                default:
                    reader.LogErrorAtPositionFromTo($"Unexpected padding property expression type '{expr.GetExprType()}'. Valid padding expression are, for example: 100%, 100px, or a float or int expression.", start, reader.Pos);
                    value = default;
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts percent, pixels, float and int, mapped onto OffsetMode the same way as padding.
        /// </summary>
        public static bool ParseOffsetPropertyValue(ref Reader reader, StyleFlags property, out Offset value)
        {
            var start = reader.Pos;

            if (!ExpectPropertyExpression(ref reader, property, out var expr))
            {
                value = default;
                return false;
            }

            switch (expr.GetExprType())
            {
                case StyleVariableDataType.Pixels:
                case StyleVariableDataType.Float:
                    value = new Offset { Type = OffsetMode.Pixels, Value = expr.ConstantData.Float };
                    break;
                case StyleVariableDataType.Percent:
                    value = new Offset { Type = OffsetMode.Percentage, Value = expr.ConstantData.Float };
                    break;
                case StyleVariableDataType.Int:
                    value = new Offset { Type = OffsetMode.Pixels, Value = expr.ConstantData.Int };
                    break;
                case StyleVariableDataType.Bool:
                case StyleVariableDataType.Vector3:
                default:
                    reader.LogErrorAtPositionFromTo($"Unexpected offset property expression type '{expr.GetExprType()}'. Valid offset expression are, for example: 100%, 100px, or a float or int expression.", start, reader.Pos);
                    value = default;
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts percent, pixels, float and int, mapped onto GapMode the same way as margins.
        /// </summary>
        public static bool ParseGapPropertyValue(ref Reader reader, StyleFlags property, out Gap value)
        {
            var start = reader.Pos;

            if (!ExpectPropertyExpression(ref reader, property, out var expr))
            {
                value = default;
                return false;
            }

            switch (expr.GetExprType())
            {
                case StyleVariableDataType.Percent:
                    value = new Gap { Type = GapMode.Percentage, Value = expr.ConstantData.Float };
                    break;
                case StyleVariableDataType.Pixels:
                case StyleVariableDataType.Float:
                    value = new Gap { Type = GapMode.Pixels, Value = expr.ConstantData.Float };
                    break;
                case StyleVariableDataType.Int:
                    value = new Gap { Type = GapMode.Pixels, Value = expr.ConstantData.Int };
                    break;
                case StyleVariableDataType.Bool:
                case StyleVariableDataType.Vector3:
                default:
                    reader.LogErrorAtPositionFromTo($"Unexpected gap property expression type '{expr.GetExprType()}'. Valid gap expression are, for example: expand, expand 1, 100%, 100px, or a float or int expression.", start, reader.Pos);
                    value = default;
                    return false;
            }

            return true;
        }

        public static bool ParseSpacingPropertyValue(ref Reader reader, StyleFlags property, out Spacing value)
        {
            var start = reader.Pos;

            // The keywords are tried in this order; the first one eaten decides the value.
            if (reader.EatIdentifierSemantic("none"))
                value = Spacing.None;
            else if (reader.EatIdentifierSemantic("space-around"))
                value = Spacing.SpaceAround;
            else if (reader.EatIdentifierSemantic("space-between"))
                value = Spacing.SpaceBetween;
            else if (reader.EatIdentifierSemantic("space-evenly"))
                value = Spacing.SpaceEvenly;
            else
            {
                // An unrecognised keyword returns false without logging an error.
                value = default;
                return false;
            }

            return true;
        }

        public static bool ParsePositionTypePropertyValue(ref Reader reader, StyleFlags property, out PositionType value)
        {
            var start = reader.Pos;

            // Each keyword maps straight onto a PositionType, and the plain relative-to keyword is
            // tried after the two longer relative-to forms.
            if (reader.EatIdentifierSemantic("part-of-layout"))
                value = PositionType.PartOfLayout;
            else if (reader.EatIdentifierSemantic("relative-to-root"))
                value = PositionType.RelativeToRoot;
            else if (reader.EatIdentifierSemantic("relative-to-parent"))
                value = PositionType.RelativeToParent;
            else if (reader.EatIdentifierSemantic("relative-to"))
            {
                // relative-to is not supported; fall back to part-of-layout and show a warning, as this may break a GUI
                reader.LogIssueAtPositionFromTo(IssueKind.Warning, "position-type: relative-to is not supported by stylesheets.", start, reader.Pos);
                // The declaration still succeeds with PartOfLayout after the warning, so the style
                // keeps a usable position type.
                value = PositionType.PartOfLayout;
            }
            else
            {
                // Nothing matched, so false is returned without logging an error.
                value = default;
                return false;
            }

            return true;
        }
    }
}
