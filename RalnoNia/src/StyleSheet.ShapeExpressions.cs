/*
 * Turns shape text into trees of SdShapeData nodes allocated on the reader's scratch arena.
 * Constructor calls, shape asset names, '@' macros and parenthesised groups each produce a node.
 * ParseShapeBinaryOps then combines an already-parsed left node with '+', '-' or '*' by
 * precedence. A parameter known at parse time is written straight into the node. Any other
 * parameter leaves a zero in the node and registers a ShapeExpressionInfo with the ShapeBuilder,
 * naming the node, the data offset and the expression to fill it from. Most try-parsers rewind the
 * reader when their first token doesn't match, so the caller can try the next alternative.
 */
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.Memory;
using System.Numerics;
using static RalnoNia.StyleSheet.Reader;

namespace RalnoNia;

public unsafe partial struct StyleSheet
{
    public static unsafe partial class Parser
    {
        /// <summary>
        /// Precedence climbing: the operator is taken only when its precedence is strictly greater
        /// than minPrecedence. For example, with minPrecedence 1 (the right side of a '+'), a
        /// following '*' (2) is taken here, but '+' or '-' (1) is refused and left for an outer
        /// level. On any refusal the reader is not advanced, so the caller can stop the chain
        /// cleanly.
        /// </summary>
        internal static bool ParseShapeBinaryOps(ref Reader reader, ref ShapeBuilder builder, int minPrecedence, SdShapeData* left, out SdShapeData* value)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();

            // Operators are single characters, so only the current character is inspected and
            // nothing is consumed until the precedence check passes.
            char op = reader.Current;
            int precedence;
            switch (op)
            {
                case '+':
                    precedence = 1;
                    break;

                case '-':
                    precedence = 1;
                    break;

                case '*':
                    precedence = 2;
                    break;

                default:
                    value = null;
                    return false;
            }
            // Equal precedence also stops here. Without this, a right operand parsed at precedence
            // 1 would absorb every later '+' and '-'.
            if (precedence <= minPrecedence)
            {
                value = null;
                return false;
            }
            reader.Advance();
            reader.SkipToNextSemanticTokenOrFileEnd();

            // Taken after the operator and any whitespace, so error ranges cover only the
            // right-hand operand.
            var startPos = reader.Pos;

            switch (op)
            {
                case '+':
                    // A shape is tried before a value, so a right operand that parses as a shape
                    // always makes a union. Only when that fails is the operand read as a number
                    // (expand) or a Vector2 (move).
                    if (ParseShapeExpression(ref reader, ref builder, out SdShapeData* result, precedence))
                    {
                        // The node is zeroed so fields that are not set explicitly start as zero.
                        value = reader.ScratchArena.PushStructZeroed<SdShapeData>();
                        value->ShapeType = SdfShapeType.Union;
                        value->UnionData.A = left;
                        value->UnionData.B = result;
                        return true;
                    }
                    else if (ParseValueExpression(ref reader, out var exprResult, precedence, false))
                    {
                        // Int is treated like Float here. For example, 'circle(...) + 3' becomes
                        // an Expand node with amount 3.
                        var type = exprResult.GetExprType();
                        if (type == StyleVariableDataType.Float || 
                            type == StyleVariableDataType.Int)
                        {
                            value = reader.ScratchArena.PushStructZeroed<SdShapeData>();

                            value->ShapeType = SdfShapeType.Expand;
                            value->ExpandData.Shape = left;

                            // A constant is folded into the node now, and no runtime expression is
                            // needed.
                            if (exprResult.IsConstant)
                            {
                                value->ExpandData.Amount = exprResult.AsConstantFloat();
                            }
                            else
                            {
                                // Amount stays 0 in the node. The builder receives the expression
                                // together with this node and offset 0, so the amount can be
                                // filled in from the expression later.
                                value->ExpandData.Amount = 0;
                                builder.AddExpression(reader.ScratchArena.PushStruct(new ShapeExpressionInfo()
                                {
                                    Shape = value,
                                    ShapeDataOffset = 0,
                                    Expr = exprResult.Node
                                }));
                            }
                        }
                        else if (type == StyleVariableDataType.Vector2)
                        {
                            value = reader.ScratchArena.PushStructZeroed<SdShapeData>();

                            value->ShapeType = SdfShapeType.Move;
                            value->MoveData.Shape = left;

                            if (exprResult.IsConstant)
                            {
                                // For example, '+ (2, 3)' as a constant Vector2 stores offset (2,
                                // 3) on a Move node that wraps the left shape.
                                value->MoveData.Offset = exprResult.ConstantData.Vector2;
                            }
                            else
                            {
                                value->MoveData.Offset = Vector2.Zero;
                                builder.AddExpression(reader.ScratchArena.PushStruct(new ShapeExpressionInfo()
                                {
                                    Shape = value,
                                    ShapeDataOffset = 0,
                                    Expr = exprResult.Node
                                }));
                            }
                        }
                        else
                        {
                            // The range starts after the operator, so the reported span is just
                            // the offending operand.
                            reader.LogErrorAtPositionFromTo($"You cannot put expressions of type '{type}' on the right-hand side of the '+' operator.", startPos, reader.Pos);
                            value = null;
                            return false;
                        }

                        return true;
                    }
                    else
                    {
                        // Both the shape parse and the value parse failed, so the error is
                        // reported at the next token rather than at a range.
                        reader.LogErrorForNextSemanticToken("Expected shape or value expression after '+'.");
                        value = null;
                        return false;
                    }

                // Mirrors '+'. A shape operand makes a Subtract node. A numeric operand makes an
                // Expand node with the amount negated, which shrinks the shape. A Vector2 makes a
                // Move node with the offset negated. For example, '- 4' stores amount -4, and '-
                // (1, 2)' stores offset (-1, -2).
                case '-':
                    if (ParseShapeExpression(ref reader, ref builder, out result, precedence))
                    {
                        value = reader.ScratchArena.PushStructZeroed<SdShapeData>();
                        value->ShapeType = SdfShapeType.Subtract;
                        // Subtract uses the same UnionData fields A and B as Union: A is the shape
                        // kept and B is the shape taken away.
                        value->UnionData.A = left;
                        value->UnionData.B = result;
                    }
                    else if (ParseValueExpression(ref reader, out var exprResult, precedence, false))
                    {
                        var type = exprResult.GetExprType();
                        if (type == StyleVariableDataType.Float ||
                            type == StyleVariableDataType.Int)
                        {
                            value = reader.ScratchArena.PushStructZeroed<SdShapeData>();

                            value->ShapeType = SdfShapeType.Expand;
                            value->ExpandData.Shape = left;

                            if (exprResult.IsConstant)
                            {
                                value->ExpandData.Amount = -exprResult.AsConstantFloat();
                            }
                            else
                            {
                                // A runtime value cannot be negated now, so the expression is
                                // wrapped in a Negate node of the same value type. The builder
                                // then evaluates -expr instead of expr.
                                var node = reader.ScratchArena.PushStructZeroed<ExpressionNode>();
                                node->NodeType = ExpressionType.UnaryOp;
                                node->ValueType = exprResult.Node->ValueType;
                                node->UnaryOp.Op = UnaryOp.Negate;
                                node->UnaryOp.Operand = exprResult.Node;

                                value->ExpandData.Amount = 0;
                                builder.AddExpression(reader.ScratchArena.PushStruct(new ShapeExpressionInfo()
                                {
                                    Shape = value,
                                    ShapeDataOffset = 0,
                                    Expr = node
                                }));

                            }
                            // This branch returns early. The Move branch and the shape branch fall
                            // through to the break and then to the final return true.
                            return true;
                        }
                        else if (type == StyleVariableDataType.Vector2)
                        {
                            value = reader.ScratchArena.PushStructZeroed<SdShapeData>();

                            value->ShapeType = SdfShapeType.Move;
                            value->MoveData.Shape = left;

                            if (exprResult.IsConstant)
                            {
                                // Vector2 negation flips both components of the constant offset.
                                value->MoveData.Offset = -exprResult.ConstantData.Vector2;
                            }
                            else
                            {
                                var node = reader.ScratchArena.PushStructZeroed<ExpressionNode>();
                                node->NodeType = ExpressionType.UnaryOp;
                                node->ValueType = exprResult.Node->ValueType;
                                node->UnaryOp.Op = UnaryOp.Negate;
                                node->UnaryOp.Operand = exprResult.Node;

                                value->MoveData.Offset = Vector2.Zero;
                                builder.AddExpression(reader.ScratchArena.PushStruct(new ShapeExpressionInfo()
                                {
                                    Shape = value,
                                    ShapeDataOffset = 0,
                                    Expr = node
                                }));
                            }
                        }
                        else
                        {
                            reader.LogErrorAtPositionFromTo($"You cannot put expressions of type '{type}' on the right-hand side of the '-' operator.", startPos, reader.Pos);
                            value = null;
                            return false;
                        }
                    }
                    else
                    {
                        reader.LogErrorForNextSemanticToken("Expected shape or value expression after '-'.");
                        value = null;
                        return false;
                    }
                    break;

                // Intersection only makes sense between two shapes, so '*' never falls back to
                // value parsing.
                case '*':
                    if (ParseShapeExpression(ref reader, ref builder, out result, precedence))
                    {
                        value = reader.ScratchArena.PushStructZeroed<SdShapeData>();
                        value->ShapeType = SdfShapeType.Intersect;
                        value->UnionData.A = left;
                        value->UnionData.B = result;
                    }
                    else
                    {
                        reader.LogErrorForNextSemanticToken("Expected shape expression after '*'.");
                        value = null;
                        return false;
                    }
                    break;

                default:
                    PgDebug.NotImplemented($"Binary operator '{op}'");
                    value = null;
                    return false;
            }

            return true;
        }


        /// <summary>
        /// If the content inside '(' is not a shape, the reader rewinds to before '('. A caller can
        /// then re-read the same parentheses as a value grouping. A missing ')' after a valid shape
        /// returns false without rewinding, with value still holding the inner node.
        /// </summary>
        internal static bool ParseShapeGrouping(ref Reader reader, ref ShapeBuilder builder, out SdShapeData* value)
        {
            var startPos = reader.Pos;
            if (reader.EatSemantic('('))
            {
                if (!Parser.ParseShapeExpression(ref reader, ref builder, out value))
                {
                    reader.SetPos(startPos);
                    return false;
                }

                if (!reader.ExpectSemantic(')'))
                    return false;

                return true;
            }
            else
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Reads '(' followed by comma-separated arguments, and classifies each argument as Shape,
        /// Float, Vector2, Vector3 or Vector4. It then picks the first signature whose parameter
        /// count and types match, and writes each argument into the new node at that parameter's
        /// DataOffset.
        /// </summary>
        internal static bool ParseShapeConstructor(ref Reader reader, ref ShapeBuilder builder,
            in SignatureSet signatures,
            SdfShapeType type, ReadOnlySpan<char> shapeType, out SdShapeData* value)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();
            var startPos = reader.Pos;

            if (!reader.EatSemantic('('))
            {
                reader.LogErrorForNextSemanticToken("Expected opening '('.");
                value = null;
                return false;
            }

            // Parameters
            Span<ParsedShapeParameter> paramValues = stackalloc ParsedShapeParameter[signatures.MaxParameters];
            // Counts parsed arguments. The stack buffer holds signatures.MaxParameters entries,
            // and the check after each comma keeps nArgs from indexing past it.
            int nArgs = 0;
            value = null;

            while (true)
            {
                reader.SkipToNextSemanticTokenOrFileEnd();
                var argStartPos = reader.Pos;
                // Shape arguments are attempted only when some signature of this shape accepts a
                // shape. Otherwise an argument always goes straight to value parsing.
                if (signatures.HasShapes && ParseShapeExpression(ref reader, ref builder, out paramValues[nArgs].Node))
                {
                    paramValues[nArgs].Type = ParameterType.Shape;
                }
                else if (ParseValueExpression(ref reader, out paramValues[nArgs].Value, allowConstantFolding: true))
                {
                    // Int and Float both map to ParameterType.Float, so signatures never
                    // distinguish between them.
                    var dataType = paramValues[nArgs].Value.GetExprType();
                    switch (dataType)
                    {
                        case StyleVariableDataType.Float:
                        case StyleVariableDataType.Int:
                            paramValues[nArgs].Type = ParameterType.Float;
                            break;

                        case StyleVariableDataType.Vector2:
                            paramValues[nArgs].Type = ParameterType.Vector2;
                            break;

                        case StyleVariableDataType.Vector3:
                            paramValues[nArgs].Type = ParameterType.Vector3;
                            break;

                        case StyleVariableDataType.Vector4:
                            paramValues[nArgs].Type = ParameterType.Vector4;
                            break;

                        // Colours, booleans and other types cannot be shape parameters. The error
                        // spans only this argument.
                        default:
                            reader.LogErrorAtPositionFromTo($"Invalid type '{dataType}' for shape parameter",
                                $"Allowed types are: Float, Int, Vector2, Vector3 and Vector4.", argStartPos, reader.Pos);
                            value = null;
                            return false;
                    }
                }
                else
                {
                    reader.LogErrorForNextSemanticToken("Expected shape parameter expression.");
                    value = null;
                    return false;
                }

                nArgs++;

                // A comma continues the list. Anything else ends it, and the closing ')' is
                // consumed only after a signature has matched.
                if (reader.EatSemantic(','))
                {
                    // For example, with MaxParameters 2, reading 'a, b,' gives nArgs 2 at the
                    // second comma, which reports "2+". The reader then skips to the matching ')'
                    // so parsing can resume after the call.
                    if (nArgs >= signatures.MaxParameters)
                    {
                        reader.SkipToSemanticScopeEnd('(', ')');
                        reader.ExpectSemantic(')');

                        reader.LogErrorAtPositionFromTo($"Too many parameters given ({nArgs}+)",
                            $"No constructor signature for shape '{shapeType}' has that many parameters (max is {signatures.MaxParameters}).", startPos, reader.Pos);
                        value = null;
                        return false;
                    }
                }
                else
                    break;
            }

            // Then find the current signature
            for (int si = 0; si < signatures.Signatures.Length; si++)
            {
                // Signatures are tried in declaration order and the first full match wins, so an
                // earlier signature shadows a later one with the same parameter types.
                var signature = signatures.Signatures[si];
                if (signature.Parameters.Length == nArgs)
                {
                    bool hasMatchingSignature = true;
                    for (int i = 0; i < nArgs; i++)
                    {
                        var argType = paramValues[i].Type;
                        var expectedType = signature.Parameters[i].Type;
                        if (argType != expectedType)
                        {
                            // A single Float is accepted where a Vector4 is expected and is
                            // broadcast to all four components later. Any other mismatch rejects
                            // this signature.
                            if (!(expectedType == ParameterType.Vector4 && argType == ParameterType.Float)) // Allow implicit casting from Float->Vec4
                            {
                                hasMatchingSignature = false;
                                break;
                            }
                        }
                    }

                    if (hasMatchingSignature)
                    {
                        // Build shape into arena
                        value = reader.ScratchArena.PushStructZeroed<SdShapeData>();

                        // The node type comes from the caller. This lets names such as move, moveX
                        // and moveY share SdfShapeType.Move while using different signature sets.
                        value->ShapeType = type;

                        for (int i = 0; i < nArgs; i++)
                        {
                            ref var paramValue = ref paramValues[i];
                            if (paramValue.Type == ParameterType.Shape)
                            {
                                // DataOffset is counted from the node's data, which starts 4 bytes
                                // into the node. Offset 0 therefore lands on byte 4, and the child
                                // pointer is stored there.
                                var shape = paramValue.Node;
                                *(SdShapeData**)((byte*)value + 4 + signature.Parameters[i].DataOffset) = shape;
                            }
                            else
                            {
                                if (paramValue.Value.IsConstant)
                                {
                                    // Constant value
                                    switch (paramValues[i].Type)
                                    {
                                        case ParameterType.Float:
                                            // For example, a constant 5 matched against a Vector4
                                            // parameter is stored as (5, 5, 5, 5). Against a Float
                                            // parameter it is stored as the single float 5.
                                            if (signature.Parameters[i].Type == ParameterType.Vector4)
                                                *(Vector4*)((byte*)value + 4 + signature.Parameters[i].DataOffset) = new Vector4(paramValue.Value.AsConstantFloat());
                                            else
                                                *(float*)((byte*)value + 4 + signature.Parameters[i].DataOffset) = paramValue.Value.AsConstantFloat();
                                            break;

                                        case ParameterType.Vector2:
                                            *(Vector2*)((byte*)value + 4 + signature.Parameters[i].DataOffset) = paramValue.Value.ConstantData.Vector2;
                                            break;

                                        case ParameterType.Vector3:
                                            *(Vector3*)((byte*)value + 4 + signature.Parameters[i].DataOffset) = paramValue.Value.ConstantData.Vector3;
                                            break;

                                        case ParameterType.Vector4:
                                            *(Vector4*)((byte*)value + 4 + signature.Parameters[i].DataOffset) = paramValue.Value.ConstantData.Vector4;
                                            break;

                                        default:
                                            PgDebug.NotImplemented($"Parameter type: {paramValues[i].Type}");
                                            value = null;
                                            return false;
                                    }
                                }
                                else
                                {
                                    // For a non-constant value, the node field keeps its zero from
                                    // the zeroed allocation. Only the expression is registered,
                                    // with this parameter's DataOffset.
                                    ExpressionNode* node;
                                    // The broadcast from Float to Vector4 is made explicit with a
                                    // MakeVec4FromSingleFloat node, so the registered expression
                                    // yields a Vector4 that fits the slot.
                                    if (paramValue.Type == ParameterType.Float && signature.Parameters[i].Type == ParameterType.Vector4)
                                    {
                                        node = reader.ScratchArena.PushStructZeroed<ExpressionNode>();
                                        node->NodeType = ExpressionType.MakeVec4FromSingleFloat;
                                        node->ValueType = StyleVariableDataType.Vector4;
                                        node->MakeVecFromSingleFloat.Value = paramValue.Value.Node;

                                    }
                                    else node = paramValue.Value.Node;

                                    // Dynamic (expression) value
                                    builder.AddExpression(reader.ScratchArena.PushStruct(new ShapeExpressionInfo()
                                    {
                                        Shape = value,
                                        ShapeDataOffset = signature.Parameters[i].DataOffset,
                                        Expr = node
                                    }));
                                }
                            }
                        }

                        // The result of the ')' check is ignored, so a built shape is returned as
                        // success even when the closing parenthesis is missing.
                        reader.ExpectSemantic(')');
                        return true;
                    }
                }
            }

            // Reached when arguments parsed but no signature fits their count and types. The span
            // runs from '(' to where argument parsing stopped.
            reader.LogErrorAtPositionFromTo($"No matching signature found for shape.", startPos, reader.Pos);

            value = null;
            return false;
        }

        /// <summary>
        /// Dispatches first on identifier length, then on the first character, then on a full
        /// comparison. Each known name maps to its signature set and node type. An unknown or
        /// missing identifier rewinds and returns false without an error, so other shape parsers
        /// can try the same text.
        /// </summary>
        internal static bool ParseShapeConstructorExpression(ref Reader reader, ref ShapeBuilder builder, out SdShapeData* value)
        {
            var startPos = reader.Pos;
            if (reader.TryReadIdentifierSemantic(out var shapeType))
            {
                switch (shapeType.Length)
                {
                    case 3:
                        switch (shapeType[0])
                        {
                            case 'a': if (shapeType.SequenceEqual("arc")) return ParseShapeConstructor(ref reader, ref builder, in Shape_ArcSignatures, SdfShapeType.Arc, shapeType, out value); break;
                            case 'm': if (shapeType.SequenceEqual("mix")) return ParseShapeConstructor(ref reader, ref builder, in Shape_MixSignatures, SdfShapeType.Mix, shapeType, out value); break;
                            case 'p': if (shapeType.SequenceEqual("pie")) return ParseShapeConstructor(ref reader, ref builder, in Shape_PieSignatures, SdfShapeType.Pie, shapeType, out value); break;
                        }
                        break;

                    case 4:
                        switch (shapeType[0])
                        {
                            case 'm': if (shapeType.SequenceEqual("move")) return ParseShapeConstructor(ref reader, ref builder, in Shape_MoveSignatures, SdfShapeType.Move, shapeType, out value); break;
                            case 'r': if (shapeType.SequenceEqual("rect")) return ParseShapeConstructor(ref reader, ref builder, in Shape_RectangleSignatures, SdfShapeType.Rectangle, shapeType, out value); break;
                        }
                        break;

                    case 5:
                        switch (shapeType[0])
                        {
                            case 'm':
                                // Both names share length and first letter, so each is compared in
                                // turn. Both produce Move nodes but use different signature sets.
                                if (shapeType.SequenceEqual("moveX")) return ParseShapeConstructor(ref reader, ref builder, in Shape_MoveXSignatures, SdfShapeType.Move, shapeType, out value);
                                if (shapeType.SequenceEqual("moveY")) return ParseShapeConstructor(ref reader, ref builder, in Shape_MoveYSignatures, SdfShapeType.Move, shapeType, out value);
                                break;

                            case 'o': if (shapeType.SequenceEqual("onion")) return ParseShapeConstructor(ref reader, ref builder, in Shape_OnionSignatures, SdfShapeType.Onion, shapeType, out value); break;

                            case 'u': if (shapeType.SequenceEqual("union")) return ParseShapeConstructor(ref reader, ref builder, in Shape_UnionSignatures, SdfShapeType.Union, shapeType, out value); break;
                        }
                        break;

                    case 6:
                        switch (shapeType[0])
                        {
                            case 'c': if (shapeType.SequenceEqual("circle")) return ParseShapeConstructor(ref reader, ref builder, in Shape_CircleSignatures, SdfShapeType.Circle, shapeType, out value); break;
                            case 'e': if (shapeType.SequenceEqual("expand")) return ParseShapeConstructor(ref reader, ref builder, in Shape_ExpandSignatures, SdfShapeType.Expand, shapeType, out value); break;
                            case 'r': if (shapeType.SequenceEqual("rotate")) return ParseShapeConstructor(ref reader, ref builder, in Shape_RotateSignatures, SdfShapeType.Rotate, shapeType, out value); break;
                        }
                        break;

                    case 7:
                        switch (shapeType[0])
                        {
                            case 'i': if (shapeType.SequenceEqual("inverse")) return ParseShapeConstructor(ref reader, ref builder, in Shape_InverseSignatures, SdfShapeType.Inverse, shapeType, out value); break;
                        }
                        break;

                    case 8:
                        switch (shapeType[0])
                        {
                            case 's': if (shapeType.SequenceEqual("subtract")) return ParseShapeConstructor(ref reader, ref builder, in Shape_SubtractSignatures, SdfShapeType.Subtract, shapeType, out value); break;
                            case 't': if (shapeType.SequenceEqual("triangle")) return ParseShapeConstructor(ref reader, ref builder, in Shape_TriangleSignatures, SdfShapeType.Triangle, shapeType, out value); break;
                        }
                        break;

                    case 9:
                        switch (shapeType[0])
                        {
                            case 'i': if (shapeType.SequenceEqual("intersect")) return ParseShapeConstructor(ref reader, ref builder, in Shape_IntersectSignatures, SdfShapeType.Intersect, shapeType, out value); break;
                        }
                        break;

                    case 11:
                        switch (shapeType[0])
                        {
                            case 'r': if (shapeType.SequenceEqual("roundedRect")) return ParseShapeConstructor(ref reader, ref builder, in Shape_RectangleRoundedSignatures, SdfShapeType.RectangleRounded, shapeType, out value); break;
                            case 'u': if (shapeType.SequenceEqual("unionSmooth")) return ParseShapeConstructor(ref reader, ref builder, in Shape_UnionSmoothSignatures, SdfShapeType.UnionSmooth, shapeType, out value); break;
                        }
                        break;
                }
            }

            // Rewinding puts back the identifier that was read, so the next alternative starts
            // from the same position.
            reader.SetPos(startPos);
            value = null;
            return false;
        }

        /// <summary>
        /// Resolves an identifier to a shape declared in the current modifier or style. The node
        /// tree returned by CopyShapeData on the scratch arena becomes the result. A name that
        /// isn't found rewinds and returns false without logging, so the identifier can be tried as
        /// something else.
        /// </summary>
        internal static bool ParseShapeAssetUse(ref Reader reader, ref ShapeBuilder builder, out SdShapeData* value)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();
            var startPos = reader.Pos;
            if (reader.TryReadIdentifierSemantic(out var identifier))
            {
                var shape = reader.FindShape_InCurrentModifierOrStyle(identifier);
                if (shape is not null)
                {
                    value = shape->RootShape->CopyShapeData(reader.ScratchArena);
                    // A shape that carries a program gets a copy of that program registered with
                    // the builder, tied to the new root node. The program's dynamic parts then
                    // apply to this use of the shape.
                    if (shape->Program.Ptr is not null)
                    {
                        var expression = reader.ScratchArena.PushStructZeroed<ShapeExpressionInfo>();
                        *expression = new ShapeExpressionInfo()
                        {
                            ProgramToCopy = shape->Program.CreateCopy(reader.AllocationContext),
                            Shape = value,
                        };

                        builder.AddExpression(expression);
                    }

                    return true;
                }
                
                reader.SetPos(startPos);
            }

            value = null;
            return false;
        }

        internal static bool ParseShapeMacro(ref Reader reader, ref ShapeBuilder builder, out SdShapeData* value)
        {
            var startPos = reader.Pos;
            if (reader.EatSemantic('@') && reader.TryReadIdentifier(out var identifier))
            {
                // Unlike asset use, an unknown name after '@' is a hard error. The rest of the
                // statement is skipped, so the parse does not go on to later alternatives.
                var shapeMacro = reader.StyleSheet.DataPtr->ShapeMacros.FindMacro(identifier);
                if (shapeMacro is null)
                {
                    reader.LogErrorAtPositionFromTo($"Unknown shape macro '{identifier}'", $"This macro has not been declared in the current scope.", startPos, reader.Pos);
                    reader.SkipToEndOfCurrentStatement();

                    value = null;
                    return false;
                }

                // For example, a macro whose text contains '@' followed by its own name is found
                // already on the stack. Reporting recursion here stops the expansion from running
                // forever.
                if (reader.IsInMacro(shapeMacro))
                {
                    reader.LogErrorAtPositionFromTo($"Macro recursion detected for '{identifier}'", $"This macro is already in the middle of expanding. The macro expansion stack is currently '{reader.GetMacroStackString().AsSpan()}'.", startPos, reader.Pos);
                    reader.SkipToEndOfCurrentStatement();

                    value = null;
                    return false;
                }

                // The macro is pushed before its parameters are read and its text is parsed, so
                // nested expansions see it. The finally block pops it on every exit path,
                // including the early returns.
                reader.CurrentMacroStack.Add(shapeMacro);
                try
                {
                    if (shapeMacro->ReadMacroReferenceParametersIfAny(ref reader, in startPos, out var macroParameters) == false)
                    {
                        reader.SkipToEndOfCurrentStatement();
                        value = null;
                        return false;
                    }

                    var newReader = shapeMacro->BuildMacroTextAndMakeReader(ref reader, macroParameters);
                    // The expanded text is parsed by a separate reader. Error positions from
                    // inside the expansion refer to the macro text, while the failure message
                    // below points at the '@' reference in the outer text.
                    if (ParseShapeExpression(ref newReader, ref builder, out value))
                        return true;

                    reader.LogErrorAtPositionFromTo($"Shape macro '{identifier}' expansion failed",
                        $"The macro expanded to the following text:\n\n{newReader.Text}", startPos, reader.Pos);
                    return false;
                }
                finally
                {
                    reader.CurrentMacroStack.RemoveLast();
                }
            }

            reader.SetPos(startPos);
            value = null;
            return false;
        }

    }
}
