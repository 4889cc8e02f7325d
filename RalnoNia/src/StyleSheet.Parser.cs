/*
 * Sets up the parser's lookup tables once, in the static constructor, and parses shape
 * expressions. The tables are the recognised style property names, named colours, reserved
 * variable names, and one signature set per shape primitive, shape operator and fill effect. Each
 * signature is one accepted argument form: a list of named, typed parameters with the byte offset
 * each value takes in that item's data block. Different forms of one item often cover the same
 * bytes, so all of them yield one layout. ParseShape tries four shape grammars in a fixed order,
 * and ParsePrefixedShape adds unary '+' and '-' on top, wrapping a negated operand in an Inverse
 * node taken from the reader's scratch arena.
 */
using System.Collections.Generic;
using RalnoNia.Memory;

namespace RalnoNia;

public partial struct StyleSheet
{
    public static partial class Parser
    {
        /// <summary>
        /// Runs once before the first use of Parser and fills every static table below, so the
        /// parse methods can read them without lazy setup. Parameter offsets are in bytes, with
        /// Float taking 4, Vector2 8, Vector4 16, and Color 16, as the colour forms further down
        /// show.
        /// </summary>
        static Parser()
        {
            // Flat list of every style property name; all entries are shared constants except the
            // "bg-shape" literal.
            AllStyleProperties = new string[]
            {
                Z_INDEX, TEXT_FONT, TEXT_SIZE, TEXT_COLOR, BLEND_COLOR, TEXT_ALIGN, TEXT_OFFSET, LINE_HEIGHT,
                TRANSLATE, SCALE, SCALE_PIVOT, ROTATION, ROTATION_PIVOT, CLIP_CONTENT,
                WIDTH, HEIGHT, MIN_WIDTH, MIN_HEIGHT, MAX_WIDTH, MAX_HEIGHT, GAP, GAP_X, GAP_Y,
                MARGIN_LEFT, MARGIN_RIGHT, MARGIN_TOP, MARGIN_BOTTOM,
                PADDING_LEFT, PADDING_RIGHT, PADDING_TOP, PADDING_BOTTOM,
                WRAP, FLOW_DIR, POSITION_TYPE, POS_X, POS_Y, SPACING,
                CONTENT_OFFSET_X, CONTENT_OFFSET_Y, CONTENT_ALIGN_X, CONTENT_ALIGN_Y,
                PADDING, PADDING_X, PADDING_Y, MARGIN, MARGIN_X, MARGIN_Y,
                CONTENT_ALIGN, CONTENT_PERCENTAGE, "bg-shape", BG_COLOR, TEXT_CONTENT
            };

            // Pairs each colour keyword with its PgColor; the keywords are stored exactly as
            // written here, including the camel-case "darkGrey" and the hyphenated transparent
            // names.
            NamedColors = new (string, PgColor)[]
            {
                ("red", PgColor.Red),
                ("green", PgColor.Green),
                ("grey", PgColor.Grey),
                ("darkGrey", PgColor.DarkGrey),
                ("blue", PgColor.Blue),
                ("yellow", PgColor.Yellow),
                ("black", PgColor.Black),
                ("white", PgColor.White),
                ("magenta", PgColor.Magenta),
                ("pink", PgColor.Pink),
                ("cyan", PgColor.Cyan),
                ("orange", PgColor.Orange),
                ("transparent-white", PgColor.TransparentWhite),
                ("transparent-black", PgColor.TransparentBlack)
            };

            // Six TagIds built from strings, including the WIDTH and HEIGHT property names, kept
            // in a HashSet so a check against them is a hash lookup.
            ReservedVariableNames = new HashSet<TagId>
            {
                (TagId)WIDTH,
                (TagId)HEIGHT,
                (TagId)"content-width",
                (TagId)"content-height",
                (TagId)"time",
                (TagId)"cursor-position"
            };

            //primary shapes
            Shape_CircleSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "radius", Type = ParameterType.Float, DataOffset = 0 }
                }
            };
            // Two forms that write the same 8 bytes: width at 0 and height at 4, or one Vector2
            // "size" at 0 covering both, so `(10, 20)` and `size` both leave 10 at offset 0 and 20
            // at offset 4.
            Shape_RectangleSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = WIDTH, Type = ParameterType.Float, DataOffset = 0 },
                    new() { Name = HEIGHT, Type = ParameterType.Float, DataOffset = 4 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "size", Type = ParameterType.Vector2, DataOffset = 0 }
                }
            };
            // Four forms, combining either width/height or "size" for bytes 0 to 7 with either one
            // Vector4 "radius" or four corner floats for bytes 8 to 23. For example, radiusTL, TR,
            // BR and BL land at 8, 12, 16 and 20, the same bytes as the Vector4's x, y, z and w.
            Shape_RectangleRoundedSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = WIDTH, Type = ParameterType.Float, DataOffset = 0 },
                    new() { Name = HEIGHT, Type = ParameterType.Float, DataOffset = 4 },
                    new() { Name = "radius", Type = ParameterType.Vector4, DataOffset = 8 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = WIDTH, Type = ParameterType.Float, DataOffset = 0 },
                    new() { Name = HEIGHT, Type = ParameterType.Float, DataOffset = 4 },
                    new() { Name = "radiusTL", Type = ParameterType.Float, DataOffset = 8 },
                    new() { Name = "radiusTR", Type = ParameterType.Float, DataOffset = 12 },
                    new() { Name = "radiusBR", Type = ParameterType.Float, DataOffset = 16 },
                    new() { Name = "radiusBL", Type = ParameterType.Float, DataOffset = 20 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "size", Type = ParameterType.Vector2, DataOffset = 0 },
                    new() { Name = "radius", Type = ParameterType.Vector4, DataOffset = 8 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "size", Type = ParameterType.Vector2, DataOffset = 0 },
                    new() { Name = "radiusTL", Type = ParameterType.Float, DataOffset = 8 },
                    new() { Name = "radiusTR", Type = ParameterType.Float, DataOffset = 12 },
                    new() { Name = "radiusBR", Type = ParameterType.Float, DataOffset = 16 },
                    new() { Name = "radiusBL", Type = ParameterType.Float, DataOffset = 20 }
                }
            };
            // The angle arrives either as one Vector2 "sinCosAngle" at 0 or as separate sin at 0
            // and cos at 4, so both forms give the same layout, followed by radius at 8 and
            // thickness at 12.
            Shape_ArcSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "sinCosAngle", Type = ParameterType.Vector2, DataOffset = 0 },
                    new() { Name = "radius", Type = ParameterType.Float, DataOffset = 8 },
                    new() { Name = "thickness", Type = ParameterType.Float, DataOffset = 12 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "sin", Type = ParameterType.Float, DataOffset = 0 },
                    new() { Name = "cos", Type = ParameterType.Float, DataOffset = 4 },
                    new() { Name = "radius", Type = ParameterType.Float, DataOffset = 8 },
                    new() { Name = "thickness", Type = ParameterType.Float, DataOffset = 12 }
                }
            };
            // Same angle encoding as the arc above, with only a radius at 8 after it.
            Shape_PieSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "sinCosAngle", Type = ParameterType.Vector2, DataOffset = 0 },
                    new() { Name = "radius", Type = ParameterType.Float, DataOffset = 8 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "sin", Type = ParameterType.Float, DataOffset = 0 },
                    new() { Name = "cos", Type = ParameterType.Float, DataOffset = 4 },
                    new() { Name = "radius", Type = ParameterType.Float, DataOffset = 8 }
                }
            };
            // Three Vector2 corner points packed back to back at 0, 8 and 16.
            Shape_TriangleSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "p1", Type = ParameterType.Vector2, DataOffset = 0 },
                    new() { Name = "p2", Type = ParameterType.Vector2, DataOffset = 8 },
                    new() { Name = "p3", Type = ParameterType.Vector2, DataOffset = 16 }
                }
            };

            //combination operators
            Shape_IntersectSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "a", Type = ParameterType.Shape, DataOffset = 0 },
                    new() { Name = "b", Type = ParameterType.Shape, DataOffset = 8 }
                }
            };
            // Shape operands in the two-shape operators sit 8 bytes apart, here a at 0 and b at 8.
            Shape_SubtractSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "a", Type = ParameterType.Shape, DataOffset = 0 },
                    new() { Name = "b", Type = ParameterType.Shape, DataOffset = 8 }
                }
            };

            //transform operators
            Shape_InverseSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "shape", Type = ParameterType.Shape, DataOffset = 0 }
                }
            };
            // Declaration order differs from memory order: the float amount occupies bytes 0 to 3
            // and the shape operand follows at 4.
            Shape_ExpandSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "shape", Type = ParameterType.Shape, DataOffset = 4 },
                    new() { Name = "amount", Type = ParameterType.Float, DataOffset = 0 }
                }
            };
            // The offset values go first and the shape at 8 in both forms. A Vector2 "offset" at 0
            // covers the same bytes as xOffset at 0 plus yOffset at 4.
            Shape_MoveSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "shape", Type = ParameterType.Shape, DataOffset = 8 },
                    new() { Name = "offset", Type = ParameterType.Vector2, DataOffset = 0 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "shape", Type = ParameterType.Shape, DataOffset = 8 },
                    new() { Name = "xOffset", Type = ParameterType.Float, DataOffset = 0 },
                    new() { Name = "yOffset", Type = ParameterType.Float, DataOffset = 4 }
                }
            };
            // Reuses the Move layout with only the x slot at 0 filled; the y slot at 4 gets no
            // parameter.
            Shape_MoveXSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "shape", Type = ParameterType.Shape, DataOffset = 8 },
                    new() { Name = "xOffset", Type = ParameterType.Float, DataOffset = 0 }
                }
            };
            // Reuses the Move layout with only the y slot at 4 filled; the x slot at 0 gets no
            // parameter.
            Shape_MoveYSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "shape", Type = ParameterType.Shape, DataOffset = 8 },
                    new() { Name = "yOffset", Type = ParameterType.Float, DataOffset = 4 }
                }
            };
            // Angle float at 0, shape operand after it at 4.
            Shape_RotateSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "shape", Type = ParameterType.Shape, DataOffset = 4 },
                    new() { Name = "angle", Type = ParameterType.Float, DataOffset = 0 }
                }
            };
            // The blend factor t leads at 0, then shape a at 4 and shape b at 12.
            Shape_MixSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "a", Type = ParameterType.Shape, DataOffset = 4 },
                    new() { Name = "b", Type = ParameterType.Shape, DataOffset = 12 },
                    new() { Name = "t", Type = ParameterType.Float, DataOffset = 0 }
                }
            };
            // Same two-operand layout as intersect and subtract: a at 0, b at 8.
            Shape_UnionSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "a", Type = ParameterType.Shape, DataOffset = 0 },
                    new() { Name = "b", Type = ParameterType.Shape, DataOffset = 8 }
                }
            };
            // Like union, with the smoothness float appended after both operands at 16.
            Shape_UnionSmoothSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "a", Type = ParameterType.Shape, DataOffset = 0 },
                    new() { Name = "b", Type = ParameterType.Shape, DataOffset = 8 },
                    new() { Name = "smoothness", Type = ParameterType.Float, DataOffset = 16 }
                }
            };
            // Thickness float at 0 and the shape operand after it at 4, the same pattern as
            // expand.
            Shape_OnionSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "shape", Type = ParameterType.Shape, DataOffset = 4 },
                    new() { Name = "thickness", Type = ParameterType.Float, DataOffset = 0 }
                }
            };

            //fill effects
            Fx_SolidColorSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "color", Type = ParameterType.Color, DataOffset = 0 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "color", Type = ParameterType.Vector4, DataOffset = 0 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "rgb", Type = ParameterType.Vector3, DataOffset = 0 },
                    new() { Name = "alpha", Type = ParameterType.Float, DataOffset = 12 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "r", Type = ParameterType.Float, DataOffset = 0 },
                    new() { Name = "g", Type = ParameterType.Float, DataOffset = 4 },
                    new() { Name = "b", Type = ParameterType.Float, DataOffset = 8 },
                    new() { Name = "a", Type = ParameterType.Float, DataOffset = 12 }
                }
            };
            // The first 16 bytes hold the colour in any of the four spellings accepted by solid
            // colour, then size at 16 and offset at 20. So `r, g, b, a, size, offset` and `color,
            // size, offset` produce the same block.
            Fx_StrokeSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "color", Type = ParameterType.Color, DataOffset = 0 },
                    new() { Name = "size", Type = ParameterType.Float, DataOffset = 16 },
                    new() { Name = "offset", Type = ParameterType.Float, DataOffset = 20 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "color", Type = ParameterType.Vector4, DataOffset = 0 },
                    new() { Name = "size", Type = ParameterType.Float, DataOffset = 16 },
                    new() { Name = "offset", Type = ParameterType.Float, DataOffset = 20 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "rgb", Type = ParameterType.Vector3, DataOffset = 0 },
                    new() { Name = "alpha", Type = ParameterType.Float, DataOffset = 12 },
                    new() { Name = "size", Type = ParameterType.Float, DataOffset = 16 },
                    new() { Name = "offset", Type = ParameterType.Float, DataOffset = 20 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "r", Type = ParameterType.Float, DataOffset = 0 },
                    new() { Name = "g", Type = ParameterType.Float, DataOffset = 4 },
                    new() { Name = "b", Type = ParameterType.Float, DataOffset = 8 },
                    new() { Name = "a", Type = ParameterType.Float, DataOffset = 12 },
                    new() { Name = "size", Type = ParameterType.Float, DataOffset = 16 },
                    new() { Name = "offset", Type = ParameterType.Float, DataOffset = 20 }
                }
            };
            // Colour takes 0 to 15, the optional Vector2 offset 16 to 23, blur 24 and spread 28.
            // The first form leaves the offset bytes without a parameter rather than shifting blur
            // and spread down.
            Fx_OuterShadowSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "color", Type = ParameterType.Color, DataOffset = 0 },
                    new() { Name = "blur", Type = ParameterType.Float, DataOffset = 24 },
                    new() { Name = "spread", Type = ParameterType.Float, DataOffset = 28 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "color", Type = ParameterType.Color, DataOffset = 0 },
                    new() { Name = "blur", Type = ParameterType.Float, DataOffset = 24 },
                    new() { Name = "spread", Type = ParameterType.Float, DataOffset = 28 },
                    new() { Name = "offset", Type = ParameterType.Vector2, DataOffset = 16 }
                }
            };
            // Same layout and optional-offset rule as the outer shadow.
            Fx_InnerShadowSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "color", Type = ParameterType.Color, DataOffset = 0 },
                    new() { Name = "blur", Type = ParameterType.Float, DataOffset = 24 },
                    new() { Name = "spread", Type = ParameterType.Float, DataOffset = 28 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "color", Type = ParameterType.Color, DataOffset = 0 },
                    new() { Name = "blur", Type = ParameterType.Float, DataOffset = 24 },
                    new() { Name = "spread", Type = ParameterType.Float, DataOffset = 28 },
                    new() { Name = "offset", Type = ParameterType.Vector2, DataOffset = 16 }
                }
            };
            // Two colours at 0 and 16, then the optional Vector2 offset at 32, rotation at 40 and
            // size at 44; leaving out offset keeps rotation and size at their fixed offsets.
            Fx_LinearGradientSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "colorA", Type = ParameterType.Color, DataOffset = 0 },
                    new() { Name = "colorB", Type = ParameterType.Color, DataOffset = 16 },
                    new() { Name = ROTATION, Type = ParameterType.Float, DataOffset = 40 },
                    new() { Name = "size", Type = ParameterType.Float, DataOffset = 44 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "colorA", Type = ParameterType.Color, DataOffset = 0 },
                    new() { Name = "colorB", Type = ParameterType.Color, DataOffset = 16 },
                    new() { Name = ROTATION, Type = ParameterType.Float, DataOffset = 40 },
                    new() { Name = "size", Type = ParameterType.Float, DataOffset = 44 },
                    new() { Name = "offset", Type = ParameterType.Vector2, DataOffset = 32 }
                }
            };
            // Colours at 0 and 16, a Vector2 size at 32, the optional offset at 40 and the
            // optional rotation at 48. Because each slot is fixed, the two shorter forms leave the
            // later bytes without a parameter.
            Fx_RadialGradientSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "centerColor", Type = ParameterType.Color, DataOffset = 0 },
                    new() { Name = "edgeColor", Type = ParameterType.Color, DataOffset = 16 },
                    new() { Name = "size", Type = ParameterType.Vector2, DataOffset = 32 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "centerColor", Type = ParameterType.Color, DataOffset = 0 },
                    new() { Name = "edgeColor", Type = ParameterType.Color, DataOffset = 16 },
                    new() { Name = "size", Type = ParameterType.Vector2, DataOffset = 32 },
                    new() { Name = ROTATION, Type = ParameterType.Float, DataOffset = 48 }
                },
                (Signature)new Parameter[]
                {
                    new() { Name = "centerColor", Type = ParameterType.Color, DataOffset = 0 },
                    new() { Name = "edgeColor", Type = ParameterType.Color, DataOffset = 16 },
                    new() { Name = "size", Type = ParameterType.Vector2, DataOffset = 32 },
                    new() { Name = ROTATION, Type = ParameterType.Float, DataOffset = 48 },
                    new() { Name = "offset", Type = ParameterType.Vector2, DataOffset = 40 }
                }
            };
            // A single colour at 0 is the only accepted form.
            Fx_GrainSignatures = (SignatureSet)new Signature[]
            {
                (Signature)new Parameter[]
                {
                    new() { Name = "grainColor", Type = ParameterType.Color, DataOffset = 0 }
                }
            };
        }

        /// <summary>
        /// Tries four shape grammars in a fixed order and returns the first that succeeds.
        /// Reordering the attempts changes which reading wins when input fits more than one. On
        /// success value points at the parsed shape data; when none match, it returns false with
        /// value null.
        /// </summary>
        internal static unsafe bool ParseShape(ref Reader reader, ref ShapeBuilder builder, out SdShapeData* value)
        {
            // Moves the reader to the next semantic token, or to the end of input, so every
            // attempt below begins there.
            reader.SkipToNextSemanticTokenOrFileEnd();

            // The function form gets the first chance.
            if(ParseShapeFunc(ref reader, ref builder, out value))
                return true;
            
            // Transform operators are tried second, before grouping or primary shapes.
            if (TryParseTransformOperator(ref reader, ref builder, out value))
                return true;

            // A grouped shape is tried only when neither a function nor a transform operator
            // matched.
            if (TryParseGroupedShape(ref reader, ref builder, out value))
                return true;
            
            // Primary shapes are the last option.
            if(TryParsePrimaryShape(ref reader, ref builder, out value))
                return true;

            // No grammar matched, so the out pointer is cleared rather than left at whatever the
            // failed attempts wrote into it.
            value = null;
            return false;
        }

        /// <summary>
        /// Parses an optional unary sign before a shape. '+' is pass-through and gives the plain
        /// shape. '-' builds an Inverse node around the shape. With neither sign present it returns
        /// false and null, so callers can treat a missing prefix as no match.
        /// </summary>
        internal static unsafe bool ParsePrefixedShape(ref Reader reader, ref ShapeBuilder builder, out SdShapeData* value)
        {
            // A leading '+' adds no node; the result is exactly what ParseShape produces.
            if (reader.Eat('+'))
                return ParseShape(ref reader, ref builder, out value);

            // A leading '-' requires a shape after it; unlike the no-prefix case, a missing
            // operand is logged as an error.
            if (reader.Eat('-'))
            {
                // If the operand fails to parse, no Inverse node is allocated, so a failed
                // negation leaves nothing in the scratch arena from this method.
                if (!ParseShape(ref reader, ref builder, out var operand))
                {
                    // The error is attached to the next semantic token, which is where the missing
                    // shape was expected.
                    reader.LogErrorForNextSemanticToken("Expected shape expression after '-'.");
                    value = null;
                    return false;
                }

                // The node is zeroed on allocation, so every field of SdShapeData other than the
                // two set below starts at zero. It lives in the reader's scratch arena, so its
                // lifetime follows that arena's.
                value = reader.ScratchArena.PushStructZeroed<SdShapeData>();
                value->ShapeType = SdfShapeType.Inverse;
                // The Inverse node points at the operand's data instead of copying it, so
                // `-circle(...)` gives an Inverse node whose shape is the circle node parsed just
                // above.
                value->InverseData.Shape = operand;
                return true;
            }

            value = null;
            return false;
        }
    }
}
