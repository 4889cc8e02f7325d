using RalnoNia.Memory;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Drawing;
using System.Globalization;
using System.Numerics;
using System.Reflection.Metadata.Ecma335;
using System.Xml.Linq;
using BindingFlags = System.Reflection.BindingFlags;

namespace RalnoNia;

partial struct StyleSheet
{
    public static unsafe partial class Parser
    {
        /// <summary>
        /// Reads one or two comma-separated floats. "0.5" gives parent and pivot offsets of 0.5
        /// each, while "0.2, 0.8" gives parent 0.2 and pivot 0.8. On any failure the reader is
        /// rewound to where it started and value is reset to default.
        /// </summary>
        public static bool ParseRelativePosPropertyValue(ref StyleSheet.Reader reader, StyleFlags property, out RelativePos value)
        {
            // Saved so both failure paths can rewind the reader to the start of the property
            // value.
            var pos = reader.Pos;
            
            // Both offsets start at zero before the float parses write into the fields through out
            // arguments.
            value = new RelativePos() 
            { 
                ParentPercentageOffset = 0, 
                PivotPercentageOffset = 0 
            };

            if (ParseFloatPropertyValue(ref reader, property, out value.ParentPercentageOffset))
            {
                reader.SkipToNextSemanticTokenOrFileEnd();
                if (reader.EatSemantic(','))
                {
                    reader.SkipToNextSemanticTokenOrFileEnd();
                    if (!ParseFloatPropertyValue(ref reader, property, out value.PivotPercentageOffset))
                    {
                        reader.LogErrorForNextSemanticToken($"Expected float value for pivot percentage offset in relative position after ','.");
                        reader.SetPos(pos);
                        value = default;
                        return false;
                    }
                }
                else
                {
                    // With no comma, the single value is reused for the pivot, so "1" means parent
                    // 1 and pivot 1.
                    value.PivotPercentageOffset = value.ParentPercentageOffset;
                }
            }
            else
            {
                reader.SetPos(pos);
                value = default;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts only the single semantic characters 'x' or 'y'. On failure it logs nothing and
        /// returns false with Axis.Y in value, so the caller must report the error.
        /// </summary>
        public static bool ParseAxisPropertyValue(ref StyleSheet.Reader reader, StyleFlags property, out Axis value)
        {
            if (reader.EatSemantic('x')) 
            {
                value = Axis.X;
                return true;
            }
            if (reader.EatSemantic('y'))
            {
                value = Axis.Y;
                return true;
            }
            value = Axis.Y;
            return false;
        }

        /// <summary>
        /// Maps true to ClipIfContentOverflow, false to None and the keyword forced to Forced. A
        /// dynamic bool expression comes back from ExpectPropertyExpression as a false constant, so
        /// at this point it selects None.
        /// </summary>
        public static bool ParseClipContentPropertyValue(ref StyleSheet.Reader reader, StyleFlags property, out ClipContentMode value)
        {
            var start = reader.Pos;
            if (!ExpectPropertyExpression(ref reader, property, out var r))
            {
                value = ClipContentMode.None;
                return false;
            }

            if (r.GetExprType() == StyleVariableDataType.Bool) // clip_content: true | false;
            {
                value = r.ConstantData.Boolean ? ClipContentMode.ClipIfContentOverflow : ClipContentMode.None;
                return true;
            }
            if (r.GetExprType() == StyleVariableDataType.Keyword) // clip_content: forced; 
            {
                if ((ReservedKeywords)r.ConstantData.Keyword == ReservedKeywords.Forced)
                {
                    value = ClipContentMode.Forced;
                    return true;
                }
            }

            // The error spans from the start of the expression to wherever the expression parser
            // stopped.
            reader.LogErrorAtPositionFromTo(
                "Unexpected clip content property value. Valid values are: true, false, forced.",
                start, reader.Pos);
            value = ClipContentMode.None;
            return false;
        }

        /// <summary>
        /// Accepts only a Bool-typed expression. A dynamic bool also succeeds here, with the
        /// placeholder value false, because its program has already been stored on the scope.
        /// </summary>
        public static bool ParseBoolPropertyValue(ref StyleSheet.Reader reader, StyleFlags property, out bool value)
        {
            var start = reader.Pos;
            if (!ExpectPropertyExpression(ref reader, property, out var r))
            {
                value = false;
                return false;
            }
            if (r.GetExprType() == StyleVariableDataType.Bool)
            {
                value = r.ConstantData.Boolean;
                return true;
            }
            reader.LogErrorAtPositionFromTo($"Unexpected bool property expression type '{r.GetExprType()}'. Valid bool expression are: true, false.", start, reader.Pos);
            value = false;
            return false;
        }

        /// <summary>
        /// Accepts three constant shapes. A Color is used directly, a Vector4 is converted as it
        /// stands, and a Vector3 gets alpha 1, so (0.2, 0.4, 0.6) becomes PgColor(0.2, 0.4, 0.6,
        /// 1).
        /// </summary>
        public static bool ParseColorPropertyValue(ref StyleSheet.Reader reader, StyleFlags property, out PgColor value)
        {
            var start = reader.Pos;
            if (!ExpectPropertyExpression(ref reader, property, out var r))
            {
                value = default;
                return false;
            }

            if (r.ConstantType == StyleVariableDataType.Color)
            {
                value = r.ConstantData.Color; 
            } 
            else if (r.ConstantType == StyleVariableDataType.Vector3) 
            {
                value = new PgColor(r.ConstantData.Vector3.X, r.ConstantData.Vector3.Y, r.ConstantData.Vector3.Z, 1);
            }
            else if (r.ConstantType == StyleVariableDataType.Vector4) 
            {
                value = new PgColor(r.ConstantData.Vector4);
            }
            else
            {
                reader.LogErrorAtPositionFromTo($"Expected Color, Vector3 or Vector4 expression ( #RRGGBB | #RRGGBBAA | rgb(r,g,b) | rgba(r,g,b,a) | (r,g,b) | (r,g,b,a) ), but got type '{r.ConstantType}'.", start, reader.Pos);
                value = default;
                return false;
            }
            return true;
        }

        
        /// <summary>
        /// Whitespace is skipped first so vstart marks the first token of the expression for error
        /// spans. A scalar is broadcast to both components, so 3 becomes (3, 3).
        /// </summary>
        public static bool ParseVector2PropertyValue(ref StyleSheet.Reader reader, StyleFlags property, out Vector2 value)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();
            var vstart = reader.Pos;
            if (!ExpectPropertyExpression(ref reader, property, out var r))
            {
                value = default;
                return false;
            }

            if (r.ConstantType == StyleVariableDataType.Vector2)
            {
                value = r.ConstantData.Vector2;
            }
            else if (r.ConstantType == StyleVariableDataType.Int || r.ConstantType == StyleVariableDataType.Float) 
            {
                value = new Vector2(r.AsConstantFloat());
            }
            else
            {
                reader.LogErrorAtPositionFromTo($"Expected Vector2, float or int expression but got expression of type '{r.ConstantType}'.", vstart, reader.Pos);
                value = default;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same scheme as the Vector2 parser but for four components, so 4 or 4.0 becomes (4, 4, 4,
        /// 4).
        /// </summary>
        public static bool ParseVector4PropertyValue(ref StyleSheet.Reader reader, StyleFlags property, out Vector4 value)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();
            var vstart = reader.Pos;
            if (!ExpectPropertyExpression(ref reader, property, out var r))
            {
                value = default;
                return false;
            }

            if (r.ConstantType == StyleVariableDataType.Vector4)
            {
                value = r.ConstantData.Vector4;
            }
            else if (r.ConstantType == StyleVariableDataType.Int || r.ConstantType == StyleVariableDataType.Float)
            {
                value = new Vector4(r.AsConstantFloat());
            }
            else
            {
                reader.LogErrorAtPositionFromTo($"Expected Vector4, float or int expression but got expression of type '{r.ConstantType}'.", vstart, reader.Pos);
                value = default;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads a double-quoted literal into a scratch list from reader.ScratchArena and returns a
        /// span over that list's values. Without an opening quote it returns false without logging
        /// or consuming anything but whitespace. Reaching end of file before the closing quote logs
        /// an error and returns false.
        /// </summary>
        public static bool ParseStringPropertyValue(ref StyleSheet.Reader reader, out ReadOnlySpan<char> text)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();
            if (reader.EatSemantic('"'))
            {
                // Characters are collected here, with escapes already decoded, until the closing
                // quote is reached.
                var sb = reader.ScratchArena.GetScratchList<char>();
                while (true)
                {
                    // A backslash followed by u starts a four-digit hex escape. A backslash
                    // followed by any other character pushes that character, so \" yields a quote
                    // instead of ending the string.
                    if (reader.Peek('\\'))
                    {
                        var escapeStart = reader.Pos;
                        reader.Eat('\\');
                        if (reader.Eat('u')) 
                        {
                            char v = '\0';
                            bool validEscape = true;
                            for (int i = 0; i < 4; i++)
                            {
                                char digit = reader.Current;
                                if (Char.IsAsciiHexDigit(digit))
                                {
                                    int num;
                                    // For '0' through '9' the difference is 0 to 9. Letters give
                                    // larger differences, for example 'F' - '0' is 22, so they
                                    // take the lowercase path, where 'a' to 'f' map to 10 to 15.
                                    if (digit - '0' <= 9)
                                    {
                                        num = digit - '0';
                                    }
                                    else
                                    {
                                        digit = Char.ToLowerInvariant(digit);
                                        num = digit - 'a' + 10;
                                    }
                                    v = (char)((v << 4) | num);
                                    reader.Advance(1);
                                }
                                else
                                {
                                    var escapeText = reader.Text.Slice(escapeStart.Index, 2 + i);
                                    reader.LogErrorAtPositionFromTo($"Invalid character escape sequence '{escapeText}'; precisely four hexademical characters are expected.", escapeStart, reader.Pos);
                                    // The malformed escape is kept as literal text. The continue
                                    // restarts the loop at the offending character, which is then
                                    // read as an ordinary character.
                                    sb.PushArray(escapeText);
                                    validEscape = false;
                                    break;
                                }
                            }
                            if (!validEscape)
                            {
                                continue;
                            }
                            sb.Push(v);
                        }
                        else
                        {
                            sb.PushArray(reader.Advance(1));
                        }
                    }

                    // This check also runs right after an escape, so a quote that follows a
                    // decoded escape still ends the string.
                    if (reader.Current == '"')
                    {
                        text = sb.GetValues().AsSpan();
                        reader.Advance(1);
                        return true;
                    }
                    sb.PushArray(reader.Advance(1));
                    if (reader.IsAtEndOfFile)
                    {
                        break;
                    }
                }
                reader.LogErrorAtCurrentPosition($"Unexpected end of file while reading string value.");
                text = default;
                return false;
            }
            else
            {
                text = default;
                return false;            
            }
        }

        /// <summary>
        /// Shared front end for property values. A leading ';' is reported as a missing expression.
        /// A constant result clears the scope's program for the property and is returned unchanged.
        /// A dynamic result is compiled, checked against the property's disallowed context
        /// dependencies, stored on the current scope, and replaced by a default constant of its
        /// type. Callers therefore always receive IsConstant results when this returns true.
        /// </summary>
        public static bool ExpectPropertyExpression(ref StyleSheet.Reader reader, StyleFlags property, out ValueExpressionParsingResult result)
        {
            // Builds the placeholder returned for dynamic expressions. It is marked constant with
            // the expression's type and zeroed data. Any type without its own case, such as
            // Keyword or Float, gets Float data set to 0.
            static ValueExpressionParsingResult CreateDefaultPropertyExpressionResult(StyleVariableDataType expressionType)
            {
                var defaultResult = new ValueExpressionParsingResult() { IsConstant = true, ConstantType = expressionType };
                switch (expressionType)
                {
                    case StyleVariableDataType.Bool:
                        defaultResult.ConstantData.Boolean = false;
                        break;
                    case StyleVariableDataType.Int:
                        defaultResult.ConstantData.Int = 0;
                        break;
                    case StyleVariableDataType.Color:
                        defaultResult.ConstantData.Color = default;
                        break;
                    case StyleVariableDataType.Vector2:
                        defaultResult.ConstantData.Vector2 = default;
                        break;
                    case StyleVariableDataType.Vector3:
                        defaultResult.ConstantData.Vector3 = default;
                        break;
                    case StyleVariableDataType.Vector4:
                        defaultResult.ConstantData.Vector4 = default;
                        break;
                    default:
                        defaultResult.ConstantData.Float = 0;
                        break;
                }
                return defaultResult;
            }

            var pos = reader.Pos;
            if (reader.PeekSemantic(';'))
            {
                reader.LogErrorForNextSemanticToken("Expected property expression.");
                result = default;
                return false;
            }
            // If expression parsing fails, its result and any logged errors are passed on as they
            // are.
            bool parsed = ParseValueExpression(ref reader, out result, 0, true); 
            if (!parsed)
            {
                return false;
            }
            if (result.IsConstant)
            {
                reader.CurrentScope_ClearPropertyProgram(property);
            }
            else 
            {
                // The builder writes into the scratch arena. Only AllocateFinalProgram copies the
                // program into reader.AllocationContext, so a failed WriteExpression returns
                // before anything is allocated there.
                var builder = new ProgramBuilder();
                builder.StartWriting(reader.ScratchArena);
                var writeRes = RalnoNia.Internal.Instructions.WriteExpression(ref builder, result.Node);
                if (!writeRes.Succeeded)
                {
                    reader.LogErrorAtPositionFromTo($"Could not compile dynamic property expression for '{property}'.", writeRes.Error, pos, reader.Pos);
                    return false;
                }
                var program = builder.AllocateFinalProgram(reader.AllocationContext);

                // Both values are bit sets. Any bit in both means the expression reads a
                // layout-result context variable that this property may not use. The error message
                // prints the overlapping bits.
                var layoutUnallowedDeps = RalnoNia.Internal.StylePropertyProgramStorage.GetDisallowedContextDependencies(property);
                var programDeps = program.GetRecursiveContextDependencies(reader.StyleSheet, reader.CurrentStyle, reader.CurrentModifier);

                if ((programDeps & layoutUnallowedDeps) != 0)
                {
                    reader.LogErrorAtPositionFromTo(
                        $"Invalid context dependency for dynamic style property '{property}'.",
                        $"This property expression depends on layout-result context variables '{programDeps & layoutUnallowedDeps}', which are not allowed for layout properties.",
                        pos, reader.Pos);
                    // The rejected program was already allocated from AllocationContext, so it is
                    // freed here before returning false.
                    program.FreeMemory(reader.AllocationContext);
                    return false;
                }

                var exprType = result.GetExprType();
                reader.CurrentScope_SetPropertyProgram(property, exprType, ref program);
                // The typed callers branch on ConstantType, so the placeholder keeps the dynamic
                // expression's type while its data is zero.
                result = CreateDefaultPropertyExpressionResult(exprType);
            }
            return true;
        }

        /// <summary>
        /// Accepts Float or Int constants, converting an int such as 3 to 3.0f. Any other type logs
        /// an error over the expression's span.
        /// </summary>
        public static bool ParseFloatPropertyValue(ref StyleSheet.Reader reader, StyleFlags property, out float value)
        {
            var start = reader.Pos;
            if (!ExpectPropertyExpression(ref reader, property, out var v))
            {
                value = default;
                return false;
            }
            if (v.ConstantType == StyleVariableDataType.Float)
            {
                value = v.ConstantData.Float;
                return true;
            }
            if (v.ConstantType == StyleVariableDataType.Int)
            {
                value = v.ConstantData.Int;
                return true;
            }
            reader.LogErrorAtPositionFromTo($"Expected numeric constant expression, but got expression of type '{v.ConstantType}'.", start, reader.Pos);
            value = default;
            return false;
        }

        /// <summary>
        /// Float constants are converted with a C# cast, which truncates toward zero: 2.9 becomes 2
        /// and -2.9 becomes -2.
        /// </summary>
        public static bool ParseInt32PropertyValue(ref StyleSheet.Reader reader, StyleFlags property, out int value)
        {
            var start = reader.Pos;
            if (!ExpectPropertyExpression(ref reader, property, out var v))
            {
                value = default;
                return false;
            }
            if (v.ConstantType == StyleVariableDataType.Float)
            {
                value = (int)v.ConstantData.Float;
                return true;
            }
            if (v.ConstantType == StyleVariableDataType.Int)
            {
                value = v.ConstantData.Int;
                return true;
            }
            reader.LogErrorAtPositionFromTo($"Expected numeric constant expression, but got expression of type '{v.ConstantType}'.", start, reader.Pos);
            value = default;
            return false;
        }

        /// <summary>
        /// Both numeric kinds are converted with plain casts, so 7 gives 7u and 3.5 gives 3u.
        /// </summary>
        public static bool ParseUInt32PropertyValue(ref StyleSheet.Reader reader, StyleFlags property, out uint value)
        {
            var start = reader.Pos;
            if (!ExpectPropertyExpression(ref reader, property, out var v))
            {
                value = default;
                return false;
            }
            if (v.ConstantType == StyleVariableDataType.Float)
            {
                value = (uint)v.ConstantData.Float;
                return true;
            }
            if (v.ConstantType == StyleVariableDataType.Int)
            {
                value = (uint)v.ConstantData.Int;
                return true;
            }
            reader.LogErrorAtPositionFromTo($"Expected numeric constant expression, but got expression of type '{v.ConstantType}'.", start, reader.Pos);
            value = default;
            return false;
        }

        /// <summary>
        /// The builder starts out as default and is filled by ParseShapeExpression, starting at
        /// level 0. The parsed root is kept in TempRootShape only when the whole expression parses.
        /// </summary>
        public unsafe static bool ParseShape(ref StyleSheet.Reader reader, out ShapeBuilder builder)
        {
            builder = default;

            reader.SkipToNextSemanticTokenOrFileEnd();
            if (!ParseShapeExpression(ref reader, ref builder, out var root, 0))
            {
                return false;
            }
            builder.TempRootShape = root;
            return true;
        }

        /// <summary>
        /// Reads an optional parenthesized, comma-separated list holding at most one duration and
        /// one easing, in any order, such as (250ms) or (0.5s, name). It returns false without
        /// consuming input when no '(' follows. Once the '(' is eaten it returns true, even after
        /// logging errors. Fields not given in the list keep their incoming values.
        /// </summary>
        public static bool ParseTransitionParamsIfAny(ref StyleSheet.Reader reader, ref StyleSheet.TransitionParams transitionParams)
        {
            

            if (reader.EatSemantic('(')) 
            {
                int n_durations = 0;
                int n_easings = 0;
                do
                {
                    reader.SkipToNextSemanticTokenOrFileEnd();
                    // A digit or leading dot starts a duration. Anything else is tried as an
                    // easing identifier.
                    if (Char.IsDigit(reader.Current) || reader.Current == '.')
                    {
                        // get duration
                        int tlen = 0;
                        // The duration token is scanned as digits, an optional dot and more
                        // digits, so ".5" and "12." are both accepted by the scan.
                        while (Char.IsDigit(reader.Peek(tlen)))
                        {
                            tlen++;
                        }
                        if (reader.Peek(tlen) == '.')
                        {
                            tlen++;
                            while (Char.IsDigit(reader.Peek(tlen)))
                            {
                                tlen++;
                            }
                        }
                        // Advance both consumes the scanned characters and returns them for
                        // parsing with the invariant culture, so a comma is never read as a
                        // decimal point.
                        if (!double.TryParse(reader.Advance(tlen), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double duration))
                        {
                            reader.LogErrorAtCurrentPosition("Invalid duration value in transition parameters.", tlen);
                            reader.SkipToSemanticScopeEnd('(', ')');
                            break;
                        }
                        // The unit is optional. "250ms" gives 250 / 1000 = 0.25 seconds, while
                        // "0.25", "0.25s" and ".25" all give 0.25 seconds.
                        if (reader.EatIdentifierSemantic("ms"))
                        {
                            // Widens the highlighted span of the duplicate-duration error to
                            // include the ms suffix.
                            tlen += 2;
                            duration /= 1000.0;
                        }
                        else
                        {
                            reader.EatIdentifierSemantic("s");
                        }

                        // A second duration is reported and the rest of the list is skipped.
                        if (n_durations >= 1)
                        {
                            reader.LogErrorAtCurrentPosition("Too many duration values in transition parameters (expected no more than one).", tlen);
                            reader.SkipToSemanticScopeEnd('(', ')');
                            break;
                        }
                        else if (n_durations == 0)
                        {
                            transitionParams.Duration = (float)duration;
                            n_durations++;
                        }
                    }
                    else
                    {
                        if (reader.TryReadIdentifierSemantic(out var easing)) 
                        {
                            // The identifier span is converted to a string for the EasingMap
                            // lookup. The error message lists every key of the map as the valid
                            // choices.
                            if (!EasingMap.TryGetValue(easing.ToString(), out var easingType))
                            {
                                var validEasings = string.Join(", ", EasingMap.Keys);
                                reader.LogErrorAtCurrentPosition($"Invalid easing type '{easing}'.", $"Valid easings are as follows: {validEasings}", easing.Length);
                                reader.SkipToSemanticScopeEnd('(', ')');
                                break;
                            }
                            // A second easing is reported like a second duration, and parsing
                            // skips to the closing parenthesis.
                            if (n_easings == 1)
                            {
                                reader.LogErrorAtCurrentPosition("Too many easing values in transition parameters (expected no more than one).", easing.Length);
                                reader.SkipToSemanticScopeEnd('(', ')');
                                break;
                            }
                            else if (n_easings == 0)
                            {
                                transitionParams.Easing = easingType;
                                n_easings++;
                            }
                        }
                    }
                    if (n_durations >= 2 && n_easings >= 2)
                    {
                        reader.SkipToEndOfCurrentStatement();
                        return true;
                    }
                    reader.SkipToNextSemanticTokenOrFileEnd();
                }
                while (reader.EatSemantic(','));
                // Reached after the last entry, or after an error skip ends the loop. In both
                // cases a closing parenthesis is expected here.
                reader.ExpectSemantic(')');
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
