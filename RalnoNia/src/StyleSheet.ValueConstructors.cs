/*
 * Value constructors, 'name(arguments)': rgb(r, g, b) and rgba(r, g, b, a) make colours (int
 * channels count 0..255, float channels 0..1), and the math functions sin, cos, min, max and lerp
 * (with lerp-rgb, lerp-hsv, lerp-hsl and lerp-hcl for colours) build MathFunction nodes.
 */
using System.Numerics;
using static RalnoNia.StyleSheet.Parser.ExpressionNode.Data_MathFunction;

namespace RalnoNia;

public unsafe partial struct StyleSheet
{
    public static unsafe partial class Parser
    {
        /// <summary>
        /// A known name must be directly followed by '('. If it is not, or the name is unknown, the
        /// reader goes back to start so other value parsers can try the same text.
        /// </summary>
        internal static bool ParseValueConstructor(ref Reader reader, out ValueExpressionParsingResult value)
        {
            var start = reader.Pos;
            value = default;
            if (!reader.TryReadIdentifierSemantic(out var name) || !reader.EatSemantic('('))
            {
                reader.SetPos(start);
                return false;
            }

            int expected;
            MathFunctionType function = default;
            var isColor = false;
            // 'expected' fixes the exact argument count. isColor sends rgb and rgba to MakeColor
            // and every other name to MakeMathFunction with the chosen function.
            switch (name)
            {
                case "rgb": expected = 3; isColor = true; break;
                case "rgba": expected = 4; isColor = true; break;
                case "sin": expected = 1; function = MathFunctionType.Sin; break;
                case "cos": expected = 1; function = MathFunctionType.Cos; break;
                case "min": expected = 2; function = MathFunctionType.Min; break;
                case "max": expected = 2; function = MathFunctionType.Max; break;
                case "lerp": expected = 3; function = MathFunctionType.Lerp; break;
                case "lerp-rgb": expected = 3; function = MathFunctionType.LerpColorRgb; break;
                case "lerp-hsv": expected = 3; function = MathFunctionType.LerpColorHsv; break;
                case "lerp-hsl": expected = 3; function = MathFunctionType.LerpColorHsl; break;
                case "lerp-hcl": expected = 3; function = MathFunctionType.LerpColorHcl; break;
                default:
                    reader.SetPos(start);
                    return false;
            }

            // Four slots cover the largest argument count any name asks for.
            Span<ValueExpressionParsingResult> args = stackalloc ValueExpressionParsingResult[4];
            var count = 0;
            do
            {
                // Checking count before parsing keeps a surplus argument from being written past
                // the four slots: in 'rgb(1, 2, 3, 4)' the fourth argument is refused because
                // count already equals 3.
                if (count == expected || !ParseValueExpression(ref reader, out args[count], 0, true))
                {
                    reader.LogErrorAtPositionFromTo($"'{name}' takes {expected} argument(s).", start, reader.Pos);
                    reader.SkipToSemanticScopeEnd('(', ')');
                    value = CreateNonExistentValue();
                    return true;
                }
                count++;
            } while (reader.EatSemantic(','));
            // Too few arguments end the loop early and fail here; 'min(1)' stops with count 1 of
            // 2.
            if (!reader.ExpectSemantic(')') || count != expected)
            {
                reader.LogErrorAtPositionFromTo($"'{name}' takes {expected} argument(s).", start, reader.Pos);
                value = CreateNonExistentValue();
                return true;
            }

            // args[..count] passes on only the parsed slots, and count equals expected at this
            // point.
            value = isColor ? MakeColor(ref reader, args[..count], start) : MakeMathFunction(ref reader, function, args[..count], start);
            return true;
        }

        static ValueExpressionParsingResult MakeColor(ref Reader reader, Span<ValueExpressionParsingResult> channels, Reader.Position start)
        {
            // Every channel must be a one-component value, which admits Float, Int and Bool.
            var allConstant = true;
            foreach (var channel in channels)
            {
                if (GetNumberOfComponentsInType(channel.GetExprType()) != 1)
                {
                    reader.LogErrorAtPositionFromTo("Colour channels are numbers.", start, reader.Pos);
                    return CreateNonExistentValue();
                }
                allConstant &= channel.IsConstant;
            }

            if (allConstant)
            {
                // Starting from all ones gives rgb an opaque alpha. Each channel is handled on its
                // own: Int channels are scaled by 1/255 and Float channels are taken as they are,
                // so 'rgb(255, 0.5, 0)' gives (1, 0.5, 0, 1).
                var c = new Vector4(1f);
                for (var i = 0; i < channels.Length; i++)
                    c[i] = channels[i].ConstantType == StyleVariableDataType.Int ? channels[i].ConstantData.Int / 255f : channels[i].ConstantData.Float;
                var result = new ValueExpressionParsingResult { IsConstant = true, ConstantType = StyleVariableDataType.Color };
                result.ConstantData.Color = new PgColor(c);
                return result;
            }

            // When any channel is dynamic, the colour is built at run time by a MakeColor node
            // that holds four Float nodes.
            var node = reader.ScratchArena.PushStructZeroed<ExpressionNode>();
            node->NodeType = ExpressionType.MakeColor;
            node->ValueType = StyleVariableDataType.Color;
            // Writes through a pointer to R, so the channel fields that follow it are filled by
            // index 0 to 3.
            var fields = &node->MakeColor.R;
            for (var i = 0; i < 4; i++)
            {
                // A missing fourth channel, as in rgb, becomes the constant 1f, matching the
                // constant path. Constant Int channels get the same /255 scaling as there, before
                // ToFloatNode makes a Float node of each channel.
                var channel = i < channels.Length ? channels[i] : new ValueExpressionParsingResult { IsConstant = true, ConstantType = StyleVariableDataType.Float, ConstantData = new() { Float = 1f } };
                if (channel.IsConstant && channel.ConstantType == StyleVariableDataType.Int)
                    channel = new ValueExpressionParsingResult { IsConstant = true, ConstantType = StyleVariableDataType.Float, ConstantData = new() { Float = channel.ConstantData.Int / 255f } };
                fields[i] = ToFloatNode(ref reader, channel);
            }
            return NodeResult(node);
        }

        static ValueExpressionParsingResult MakeMathFunction(ref Reader reader, MathFunctionType function, Span<ValueExpressionParsingResult> args, Reader.Position start)
        {
            StyleVariableDataType type;
            // sin, cos, min and max always give a Float, so 'min(1, 2)' builds a Float node even
            // though both arguments are Int.
            switch (function)
            {
                case MathFunctionType.Sin:
                case MathFunctionType.Cos:
                case MathFunctionType.Min:
                case MathFunctionType.Max:
                    foreach (var arg in args)
                    {
                        // Bool counts as one component, so it has to be excluded separately here.
                        if (GetNumberOfComponentsInType(arg.GetExprType()) != 1 || arg.GetExprType() == StyleVariableDataType.Bool)
                        {
                            reader.LogErrorAtPositionFromTo($"'{function}' takes numbers.", start, reader.Pos);
                            return CreateNonExistentValue();
                        }
                    }
                    type = StyleVariableDataType.Float;
                    break;
                case MathFunctionType.Lerp:
                    // lerp takes its result type from the first argument. The two endpoints must
                    // share a type or both be one-component. An Int start with a Float end widens
                    // the result to Float, and a Float start with an Int end stays Float. The
                    // third argument is not type-checked here.
                    type = args[0].GetExprType();
                    if (type != args[1].GetExprType() && !(GetNumberOfComponentsInType(type) == 1 && GetNumberOfComponentsInType(args[1].GetExprType()) == 1))
                    {
                        reader.LogErrorAtPositionFromTo("'lerp' takes two values of one type and a number.", start, reader.Pos);
                        return CreateNonExistentValue();
                    }
                    if (type == StyleVariableDataType.Int && args[1].GetExprType() == StyleVariableDataType.Float)
                        type = StyleVariableDataType.Float;
                    break;
                default:
                    // The colour lerps check only their two endpoints, and the result is always a
                    // Color.
                    if (args[0].GetExprType() != StyleVariableDataType.Color || args[1].GetExprType() != StyleVariableDataType.Color)
                    {
                        reader.LogErrorAtPositionFromTo($"'{function}' takes two colours and a number.", start, reader.Pos);
                        return CreateNonExistentValue();
                    }
                    type = StyleVariableDataType.Color;
                    break;
            }

            // No folding happens here: even sin(0) yields a MathFunction node, with constant
            // arguments made into Constant nodes by ToNode. Argument fields beyond the function's
            // count are not set and stay as PushStructZeroed left them.
            var node = reader.ScratchArena.PushStructZeroed<ExpressionNode>();
            node->NodeType = ExpressionType.MathFunction;
            node->ValueType = type;
            node->MathFunction.Type = function;
            node->MathFunction.Arg1 = ToNode(ref reader, args[0]);
            if (args.Length > 1) node->MathFunction.Arg2 = ToNode(ref reader, args[1]);
            if (args.Length > 2) node->MathFunction.Arg3 = ToNode(ref reader, args[2]);
            return NodeResult(node);
        }
    }
}
