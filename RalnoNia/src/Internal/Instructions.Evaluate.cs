/*
 * The style program interpreter: runs the opcodes that WriteExpression and the Write_* helpers
 * emit on a byte stack. Values keep the layouts the builder counts with (float and int 4 bytes,
 * Vector2 8, Vector3 12, Vector4 and PgColor 16, packed colours a 4-byte uint); the result is what
 * is left at the top of the stack. Style variable reads carry the owner and id that
 * StyleProgram.PatchVariableReads wrote into the instruction.
 */
using System.Numerics;
using RalnoNia.Debugging;

namespace RalnoNia.Internal
{
public static partial class Instructions
{
    /// <summary>
    /// Runs a compiled style program on a stack buffer of bytes. The loop reads an opcode, then any
    /// inline operands that follow it in the program, pops its inputs and pushes its result. Store
    /// opcodes write into ctx.DataPtr, setting ctx.DataChanged only when bytes really change, or
    /// into style properties through StoreProperty. Colour lerps in HSV, HSL and the Oklab-based
    /// space convert both ends with the helpers below, lerp the hue the short way round and convert
    /// back. After the last opcode, up to `size` bytes from the top of the stack are copied into
    /// `result`.
    /// </summary>
    public static unsafe void EvaluateProgram(ref ProgramExecutionContext ctx, ref StyleProgram program, byte* result = null, int size = 0)
    {
        // A program with no code returns at once, so `result` is left untouched.
        if (program.Ptr == null)
            return;

        // Nothing in this loop checks StackTop against the buffer, so the builder's StackSize must
        // cover the deepest point the program reaches.
        var stack = stackalloc byte[program.StackSize + 16];
        var run = new ProgramRunContext
        {
            Ip = program.Ptr,
            End = program.Ptr + program.ProgramLength,
            Stack = stack,
            StackTop = 0,
        };

        // Each case reads exactly the operands its opcode carries, so Ip lands on the next opcode;
        // a length that disagrees with the emitted operands would misread the stream.
        while (run.Ip < run.End)
        {
            var opcode = ReadProgram<OpCode>(ref run);
            switch (opcode)
            {
                case OpCode.LoadConstant_4: Push(ref run, ReadProgram<float>(ref run)); break;
                case OpCode.LoadConstant_8: Push(ref run, ReadProgram<Vector2>(ref run)); break;
                case OpCode.LoadConstant_12: Push(ref run, ReadProgram<Vector3>(ref run)); break;
                case OpCode.LoadConstant_16: Push(ref run, ReadProgram<Vector4>(ref run)); break;

                // With no valid layout node, the size variables read as 0 instead of touching an
                // empty node.
                case OpCode.LoadContextVariable_Width: Push(ref run, ctx.Node.IsValid ? ctx.Node.Rect.Width : 0f); break;
                case OpCode.LoadContextVariable_Height: Push(ref run, ctx.Node.IsValid ? ctx.Node.Rect.Height : 0f); break;
                case OpCode.LoadContextVariable_ContentWidth: Push(ref run, ctx.Node.IsValid ? ctx.Node.ContentRect.Width : 0f); break;
                case OpCode.LoadContextVariable_ContentHeight: Push(ref run, ctx.Node.IsValid ? ctx.Node.ContentRect.Height : 0f); break;
                case OpCode.LoadContextVariable_Time: Push(ref run, ctx.Gui.Time.Elapsed); break;
                case OpCode.LoadContextVariable_CursorPosition:
                    // The cursor is made relative to the node's top-left corner; with no node it
                    // stays in gui coordinates.
                    Push(ref run, ctx.Node.IsValid ? ctx.Gui.Input.MousePosition - ctx.Node.Rect.TopLeft : ctx.Gui.Input.MousePosition);
                    break;

                case OpCode.LoadStyleVariable_Float:
                case OpCode.LoadStyleVariable_Int:
                case OpCode.LoadStyleVariable_Bool:
                case OpCode.LoadStyleVariable_Color:
                case OpCode.LoadStyleVariable_Vector2:
                case OpCode.LoadStyleVariable_Vector3:
                case OpCode.LoadStyleVariable_Vector4:
                {
                    // Two int operands follow the opcode, the owner first, then the id that
                    // PatchVariableReads wrote.
                    var owner = (StyleVariableSource)ReadProgram<int>(ref run);
                    var id = ReadProgram<int>(ref run);
                    // The opcode's distance from LoadStyleVariable_Float is added to
                    // StyleVariableDataType.Float, so both enums must list the seven types in the
                    // same order; otherwise the wrong byte count is pushed.
                    var valueSize = SizeOfType(StyleVariableDataType.Float + (opcode - OpCode.LoadStyleVariable_Float));
                    var variable = GetVariable(ref ctx, owner, id);
                    // An unknown owner or id pushes zero bytes of the right size, so the program
                    // still runs with a default value.
                    StyleSheet.Parser.ExpressionNode.Data_Constant value = variable != null ? variable->RuntimeValue : default;
                    // Only the leading valueSize bytes of the constant are copied, so its value
                    // must sit at the start of Data_Constant.
                    UnsafeCopy((byte*)&value, run.Stack + run.StackTop, valueSize);
                    run.StackTop += valueSize;
                } break;

                // The int operand is a byte offset from ctx.DataPtr; nothing here checks it
                // against the data's size.
                case OpCode.LoadDataOffset_4: Push(ref run, *(float*)(ctx.DataPtr + ReadProgram<int>(ref run))); break;
                case OpCode.LoadDataOffset_8: Push(ref run, *(Vector2*)(ctx.DataPtr + ReadProgram<int>(ref run))); break;
                case OpCode.LoadDataOffset_12: Push(ref run, *(Vector3*)(ctx.DataPtr + ReadProgram<int>(ref run))); break;
                case OpCode.LoadDataOffset_16: Push(ref run, *(Vector4*)(ctx.DataPtr + ReadProgram<int>(ref run))); break;

                // Stores of 1 to 3 bytes pop a packed colour uint; 4 bytes and up copy the raw top
                // of the stack.
                case OpCode.StoreDataOffset_1: StorePacked(ref ctx, ref run, 1); break;
                case OpCode.StoreDataOffset_2: StorePacked(ref ctx, ref run, 2); break;
                case OpCode.StoreDataOffset_3: StorePacked(ref ctx, ref run, 3); break;
                case OpCode.StoreDataOffset_4: StoreData(ref ctx, ref run, 4); break;
                case OpCode.StoreDataOffset_8: StoreData(ref ctx, ref run, 8); break;
                case OpCode.StoreDataOffset_12: StoreData(ref ctx, ref run, 12); break;
                case OpCode.StoreDataOffset_16: StoreData(ref ctx, ref run, 16); break;

                // The ulong mask is read from the program before the value is popped, so the value
                // must be on the stack already.
                case OpCode.StoreStyleProperty_4: StoreProperty(ref ctx, ReadProgram<ulong>(ref run), Pop<float>(ref run)); break;
                case OpCode.StoreStyleProperty_8: StoreProperty(ref ctx, ReadProgram<ulong>(ref run), Pop<Vector2>(ref run)); break;
                case OpCode.StoreStyleProperty_12: StoreProperty(ref ctx, ReadProgram<ulong>(ref run), Pop<Vector3>(ref run)); break;
                case OpCode.StoreStyleProperty_16: StoreProperty(ref ctx, ReadProgram<ulong>(ref run), Pop<Vector4>(ref run)); break;

                case OpCode.Cast_Int_To_Float: Push(ref run, (float)Pop<int>(ref run)); break;

                // The right operand is on top and pops first, so `a` is the value pushed earlier;
                // order matters for subtract and divide.
                case OpCode.BinaryOp_Add_Float: { var b = Pop<float>(ref run); var a = Pop<float>(ref run); Push(ref run, a + b); } break;
                case OpCode.BinaryOp_Add_Int: { var b = Pop<int>(ref run); var a = Pop<int>(ref run); Push(ref run, a + b); } break;
                // Colours travel as 16-byte float vectors, so they share the Vector4 code.
                case OpCode.BinaryOp_Add_Color:
                case OpCode.BinaryOp_Add_Vector4: { var b = Pop<Vector4>(ref run); var a = Pop<Vector4>(ref run); Push(ref run, a + b); } break;
                case OpCode.BinaryOp_Add_Vector2: { var b = Pop<Vector2>(ref run); var a = Pop<Vector2>(ref run); Push(ref run, a + b); } break;
                case OpCode.BinaryOp_Add_Vector3: { var b = Pop<Vector3>(ref run); var a = Pop<Vector3>(ref run); Push(ref run, a + b); } break;

                case OpCode.BinaryOp_Subtract_Float: { var b = Pop<float>(ref run); var a = Pop<float>(ref run); Push(ref run, a - b); } break;
                case OpCode.BinaryOp_Subtract_Int: { var b = Pop<int>(ref run); var a = Pop<int>(ref run); Push(ref run, a - b); } break;
                case OpCode.BinaryOp_Subtract_Color:
                case OpCode.BinaryOp_Subtract_Vector4: { var b = Pop<Vector4>(ref run); var a = Pop<Vector4>(ref run); Push(ref run, a - b); } break;
                case OpCode.BinaryOp_Subtract_Vector2: { var b = Pop<Vector2>(ref run); var a = Pop<Vector2>(ref run); Push(ref run, a - b); } break;
                case OpCode.BinaryOp_Subtract_Vector3: { var b = Pop<Vector3>(ref run); var a = Pop<Vector3>(ref run); Push(ref run, a - b); } break;

                case OpCode.BinaryOp_Multiply_Float: { var b = Pop<float>(ref run); var a = Pop<float>(ref run); Push(ref run, a * b); } break;
                case OpCode.BinaryOp_Multiply_Int: { var b = Pop<int>(ref run); var a = Pop<int>(ref run); Push(ref run, a * b); } break;
                case OpCode.BinaryOp_Multiply_Color:
                case OpCode.BinaryOp_Multiply_Vector4: { var b = Pop<Vector4>(ref run); var a = Pop<Vector4>(ref run); Push(ref run, a * b); } break;
                case OpCode.BinaryOp_Multiply_Vector2: { var b = Pop<Vector2>(ref run); var a = Pop<Vector2>(ref run); Push(ref run, a * b); } break;
                case OpCode.BinaryOp_Multiply_Vector3: { var b = Pop<Vector3>(ref run); var a = Pop<Vector3>(ref run); Push(ref run, a * b); } break;
                // The float scalar is on top and the vector under it; each component is scaled by
                // it.
                case OpCode.BinaryOp_Multiply_Color_Float:
                case OpCode.BinaryOp_Multiply_Vector4_Float: { var b = Pop<float>(ref run); var a = Pop<Vector4>(ref run); Push(ref run, a * b); } break;
                case OpCode.BinaryOp_Multiply_Vector2_Float: { var b = Pop<float>(ref run); var a = Pop<Vector2>(ref run); Push(ref run, a * b); } break;
                case OpCode.BinaryOp_Multiply_Vector3_Float: { var b = Pop<float>(ref run); var a = Pop<Vector3>(ref run); Push(ref run, a * b); } break;

                case OpCode.BinaryOp_Divide_Float: { var b = Pop<float>(ref run); var a = Pop<float>(ref run); Push(ref run, a / b); } break;
                // An integer divide by zero throws DivideByZeroException, unlike the float cases,
                // which give infinity or NaN.
                case OpCode.BinaryOp_Divide_Int: { var b = Pop<int>(ref run); var a = Pop<int>(ref run); Push(ref run, a / b); } break;
                case OpCode.BinaryOp_Divide_Color:
                case OpCode.BinaryOp_Divide_Vector4: { var b = Pop<Vector4>(ref run); var a = Pop<Vector4>(ref run); Push(ref run, a / b); } break;
                case OpCode.BinaryOp_Divide_Vector2: { var b = Pop<Vector2>(ref run); var a = Pop<Vector2>(ref run); Push(ref run, a / b); } break;
                case OpCode.BinaryOp_Divide_Vector3: { var b = Pop<Vector3>(ref run); var a = Pop<Vector3>(ref run); Push(ref run, a / b); } break;
                case OpCode.BinaryOp_Divide_Color_Float:
                case OpCode.BinaryOp_Divide_Vector4_Float: { var b = Pop<float>(ref run); var a = Pop<Vector4>(ref run); Push(ref run, a / b); } break;
                case OpCode.BinaryOp_Divide_Vector2_Float: { var b = Pop<float>(ref run); var a = Pop<Vector2>(ref run); Push(ref run, a / b); } break;
                case OpCode.BinaryOp_Divide_Vector3_Float: { var b = Pop<float>(ref run); var a = Pop<Vector3>(ref run); Push(ref run, a / b); } break;

                case OpCode.UnaryOp_Negate_Float: Push(ref run, -Pop<float>(ref run)); break;
                case OpCode.UnaryOp_Negate_Int: Push(ref run, -Pop<int>(ref run)); break;
                case OpCode.UnaryOp_Negate_Vector2: Push(ref run, -Pop<Vector2>(ref run)); break;
                case OpCode.UnaryOp_Negate_Vector3: Push(ref run, -Pop<Vector3>(ref run)); break;
                case OpCode.UnaryOp_Negate_Vector4: Push(ref run, -Pop<Vector4>(ref run)); break;

                // Fills all four lanes with the one float, e.g. 0.5 becomes (0.5, 0.5, 0.5, 0.5).
                case OpCode.MakeVec4FromSingleFloat: Push(ref run, new Vector4(Pop<float>(ref run))); break;

                case OpCode.Swizzle:
                {
                    // Three int operands: how many floats the source has, how many to push, and
                    // the packed component indices.
                    var sourceCount = ReadProgram<int>(ref run);
                    var count = ReadProgram<int>(ref run);
                    var components = ReadProgram<int>(ref run);
                    // Four floats is the largest source, so sourceCount must be at most 4.
                    var source = stackalloc float[4];
                    // The source is popped by lowering StackTop and copied aside first, so the
                    // pushed components can overwrite its bytes.
                    run.StackTop -= sourceCount * 4;
                    UnsafeCopy(run.Stack + run.StackTop, (byte*)source, sourceCount * 4);
                    // One source index per byte, lowest byte first: components 0x0102 with count 2
                    // pushes source[2] then source[1].
                    for (var i = 0; i < count; i++)
                        Push(ref run, source[(components >> (i * 8)) & 0xFF]);
                } break;

                case OpCode.ColorPackFloatToUInt8: Push(ref run, PackUnit(Pop<float>(ref run))); break;
                // Ints are already in 0..255 units and are only clamped, not scaled.
                case OpCode.ColorPackIntToUInt8: Push(ref run, (uint)Math.Clamp(Pop<int>(ref run), 0, 255)); break;
                // X goes in the low byte and Y in the next one.
                case OpCode.ColorPackVector2ToUInt16: { var v = Pop<Vector2>(ref run); Push(ref run, PackUnit(v.X) | PackUnit(v.Y) << 8); } break;
                case OpCode.ColorPackVector3ToUInt24: { var v = Pop<Vector3>(ref run); Push(ref run, PackUnit(v.X) | PackUnit(v.Y) << 8 | PackUnit(v.Z) << 16); } break;
                case OpCode.ColorPackVector4ToUInt:
                // X lands in the low byte and W in the high one: (1, 0, 0, 1) packs to 0xFF0000FF.
                case OpCode.ColorPackColorToUInt: { var v = Pop<Vector4>(ref run); Push(ref run, PackUnit(v.X) | PackUnit(v.Y) << 8 | PackUnit(v.Z) << 16 | PackUnit(v.W) << 24); } break;

                case OpCode.MathFunction_Cos: Push(ref run, MathF.Cos(Pop<float>(ref run))); break;
                case OpCode.MathFunction_Sin: Push(ref run, MathF.Sin(Pop<float>(ref run))); break;
                case OpCode.MathFunction_Max: { var b = Pop<float>(ref run); var a = Pop<float>(ref run); Push(ref run, MathF.Max(a, b)); } break;
                case OpCode.MathFunction_Min: { var b = Pop<float>(ref run); var a = Pop<float>(ref run); Push(ref run, MathF.Min(a, b)); } break;
                // A, B and t are popped as one struct, so they were pushed in that order;
                // MathF.Round rounds halves to even, so 0 to 5 at t 0.5 gives 2.
                case OpCode.MathFunction_Lerp_Int: { var v = Pop<Int_Int_Float>(ref run); Push(ref run, (int)MathF.Round(v.A + (v.B - v.A) * v.Float)); } break;
                case OpCode.MathFunction_Lerp_Float: { var v = Pop<Float_Float_Float>(ref run); Push(ref run, v.A + (v.B - v.A) * v.Float); } break;
                case OpCode.MathFunction_Lerp_Vector2: { var v = Pop<Vector2_Vector2_Float>(ref run); Push(ref run, Vector2.Lerp(v.A, v.B, v.Float)); } break;
                case OpCode.MathFunction_Lerp_Vector3: { var v = Pop<Vector3_Vector3_Float>(ref run); Push(ref run, Vector3.Lerp(v.A, v.B, v.Float)); } break;
                case OpCode.MathFunction_Lerp_Vector4:
                case OpCode.MathFunction_Lerp_Color: { var v = Pop<Vector4_Vector4_Float>(ref run); Push(ref run, Vector4.Lerp(v.A, v.B, v.Float)); } break;
                // HSV and HSL lerps go through LerpHue, so red to blue passes through magenta, not
                // green.
                case OpCode.MathFunction_Lerp_ColorHsv: { var v = Pop<Vector4_Vector4_Float>(ref run); Push(ref run, HsvToRgb(LerpHue(RgbToHsv(v.A), RgbToHsv(v.B), v.Float))); } break;
                case OpCode.MathFunction_Lerp_ColorHsl: { var v = Pop<Vector4_Vector4_Float>(ref run); Push(ref run, HslToRgb(LerpHue(RgbToHsl(v.A), RgbToHsl(v.B), v.Float))); } break;
                case OpCode.MathFunction_Lerp_ColorHcl: { var v = Pop<Vector4_Vector4_Float>(ref run); Push(ref run, LchToRgb(LerpHue(RgbToLch(v.A), RgbToLch(v.B), v.Float))); } break;

                // Copies the top 4 bytes without popping them, leaving two equal values.
                case OpCode.CopyStackTop_4: Push(ref run, *(uint*)(run.Stack + run.StackTop - 4)); break;

                default:
                    // After the panic the method returns before the copy below, so `result` is not
                    // written.
                    PgDebug.Panic($"Unimplemented opcode {opcode}");
                    return;
            }
        }

        if (result != null && size > 0)
        {
            // If the stack holds less than asked for, only what is there is copied: size 16 with
            // StackTop 8 writes just the first 8 bytes of `result`.
            var available = Math.Min(size, run.StackTop);
            UnsafeCopy(run.Stack + run.StackTop - available, result, available);
        }
    }

    /// <summary>
    /// Picks the variable list of the modifier, style or style sheet named by `owner`; a missing
    /// owner or list gives null.
    /// </summary>
    static unsafe StyleVariableData* GetVariable(ref ProgramExecutionContext ctx, StyleVariableSource owner, int id)
    {
        VariableStorage* storage = owner switch
        {
            StyleVariableSource.Modifier when ctx.ConditionalModifier.DataPtr != null => &ctx.ConditionalModifier.DataPtr->Variables,
            StyleVariableSource.Style when ctx.Style != null => &ctx.Style->Variables,
            StyleVariableSource.StyleSheet when ctx.StyleSheet.DataPtr != null => &ctx.StyleSheet.DataPtr->Variables,
            _ => null,
        };
        // Ids are 1-based, so 0 and any id above Count give null.
        if (storage == null || !storage->Items.IsAllocated || id < 1 || id > storage->Items.Count)
            return null;
        return storage->Items.GetPtr(id - 1);
    }

    /// <summary>
    /// Pops `size` bytes by lowering StackTop and writes them at the offset read from the program.
    /// </summary>
    static unsafe void StoreData(ref ProgramExecutionContext ctx, ref ProgramRunContext run, int size)
    {
        var offset = ReadProgram<int>(ref run);
        run.StackTop -= size;
        var dest = ctx.DataPtr + offset;
        var source = run.Stack + run.StackTop;
        // Equal bytes skip the write, so DataChanged stays false when the program recomputes the
        // same value.
        if (new ReadOnlySpan<byte>(dest, size).SequenceEqual(new ReadOnlySpan<byte>(source, size)))
            return;
        UnsafeCopy(source, dest, size);
        ctx.DataChanged = true;
    }

    /// <summary>
    /// Pops the 4-byte uint and writes its first `size` bytes in memory at the offset operand, e.g.
    /// 3 bytes for a packed Vector3.
    /// </summary>
    static unsafe void StorePacked(ref ProgramExecutionContext ctx, ref ProgramRunContext run, int size)
    {
        // Packed colour channels travel as one 4-byte uint; only the low bytes are written.
        var offset = ReadProgram<int>(ref run);
        var value = Pop<uint>(ref run);
        var dest = ctx.DataPtr + offset;
        if (new ReadOnlySpan<byte>(dest, size).SequenceEqual(new ReadOnlySpan<byte>(&value, size)))
            return;
        UnsafeCopy((byte*)&value, dest, size);
        ctx.DataChanged = true;
    }

    /// <summary>
    /// With a conditional modifier active only its Value is set; otherwise the style's base and
    /// runtime values both take it, and ctx.Style must then point at a style.
    /// </summary>
    static unsafe void StoreProperty<T>(ref ProgramExecutionContext ctx, ulong lowerBitMask, T value) where T : unmanaged
    {
        var modifier = ctx.ConditionalModifier.DataPtr;
        if (modifier != null)
            modifier->Get_FromLowerBitMask<T>(lowerBitMask).Value = value;
        else
        {
            ref var valueData = ref ctx.Style->Values.Get_FromLowerBitMask<T>(lowerBitMask);
            valueData.BaseValue = value;
            valueData.RuntimeValue = value;
        }
    }

    /// <summary>
    /// The destination size passed to Buffer.MemoryCopy is `size` too, so the caller must give a
    /// destination at least that large.
    /// </summary>
    static unsafe void UnsafeCopy(byte* source, byte* dest, int size) => Buffer.MemoryCopy(source, dest, size, size);

    /// <summary>
    /// Clamps to 0..1, scales to 0..255 and adds 0.5 to round: 0.5 gives 127.5 + 0.5 = 128.
    /// </summary>
    static uint PackUnit(float value) => (uint)(Math.Clamp(value, 0f, 1f) * 255f + 0.5f);

    /// <summary>Lerps two colours given as (hue in turns, a, b, alpha), the hue along the shorter way round.</summary>
    static Vector4 LerpHue(Vector4 a, Vector4 b, float t)
    {
        // Wraps the hue gap into -0.5..0.5 so the shorter way is taken: 0.9 to 0.1 gives -0.8,
        // then 0.2.
        var delta = b.X - a.X;
        if (delta > 0.5f) delta -= 1f;
        else if (delta < -0.5f) delta += 1f;
        var hue = a.X + delta * t;
        // Brings the hue back into 0..1: with the gap above and t 0.5, 0.9 + 0.1 = 1.0 becomes
        // 0.0.
        hue -= MathF.Floor(hue);
        // The other channels and alpha lerp straight; the lerped X is replaced by the wrapped hue.
        var rest = Vector4.Lerp(a, b, t);
        return rest with { X = hue };
    }

    /// <summary>
    /// Returns (hue, saturation, value, alpha); saturation is d over max, and 0 for black so it
    /// never divides by zero.
    /// </summary>
    static Vector4 RgbToHsv(Vector4 c)
    {
        var max = MathF.Max(c.X, MathF.Max(c.Y, c.Z));
        var min = MathF.Min(c.X, MathF.Min(c.Y, c.Z));
        var d = max - min;
        return new Vector4(Hue(c, max, d), max == 0f ? 0f : d / max, max, c.W);
    }

    /// <summary>
    /// Chroma is value times saturation, and m = value − chroma lifts every channel to the right
    /// brightness.
    /// </summary>
    static Vector4 HsvToRgb(Vector4 hsv)
    {
        var c = hsv.Z * hsv.Y;
        return FromHueChroma(hsv.X, c, hsv.Z - c, hsv.W);
    }

    /// <summary>
    /// Returns (hue, saturation, lightness, alpha); greys have d 0 and get saturation 0 instead of
    /// 0 / 0.
    /// </summary>
    static Vector4 RgbToHsl(Vector4 c)
    {
        var max = MathF.Max(c.X, MathF.Max(c.Y, c.Z));
        var min = MathF.Min(c.X, MathF.Min(c.Y, c.Z));
        var d = max - min;
        var l = (max + min) * 0.5f;
        var s = d == 0f ? 0f : d / (1f - MathF.Abs(2f * l - 1f));
        return new Vector4(Hue(c, max, d), s, l, c.W);
    }

    /// <summary>
    /// Chroma is (1 − |2L − 1|) × S, and the offset is L − chroma / 2.
    /// </summary>
    static Vector4 HslToRgb(Vector4 hsl)
    {
        var c = (1f - MathF.Abs(2f * hsl.Z - 1f)) * hsl.Y;
        return FromHueChroma(hsl.X, c, hsl.Z - c * 0.5f, hsl.W);
    }

    /// <summary>
    /// Returns hue in turns, 0 up to 1; greys get 0.
    /// </summary>
    static float Hue(Vector4 c, float max, float d)
    {
        if (d == 0f) return 0f;
        float h;
        // The largest channel picks the sextant: green (0, 1, 0) gives 2 / 6 ≈ 0.333, yellow (1,
        // 1, 0) matches red first and gives 1 / 6.
        if (max == c.X) h = (c.Y - c.Z) / d;
        else if (max == c.Y) h = (c.Z - c.X) / d + 2f;
        else h = (c.X - c.Y) / d + 4f;
        h /= 6f;
        // Negative results wrap round: magenta (1, 0, 1) gives −1 / 6, then 5 / 6.
        return h - MathF.Floor(h);
    }

    /// <summary>
    /// Rebuilds RGB from hue in turns, chroma and the offset m that lifts all three channels.
    /// </summary>
    static Vector4 FromHueChroma(float hue, float chroma, float m, float alpha)
    {
        var h = hue * 6f;
        // x is the middle channel, peaking at the odd sextant boundaries: hue 0.5 makes h 3 and x
        // = chroma, so chroma 1 with m 0 gives cyan (0, 1, 1).
        var x = chroma * (1f - MathF.Abs(h % 2f - 1f));
        // The integer part of h picks the sextant; 5 and anything outside 0..4 fall to the last
        // arm.
        Vector3 rgb = (int)h switch
        {
            0 => new(chroma, x, 0),
            1 => new(x, chroma, 0),
            2 => new(0, chroma, x),
            3 => new(0, x, chroma),
            4 => new(x, 0, chroma),
            _ => new(chroma, 0, x),
        };
        return new Vector4(rgb + new Vector3(m), alpha);
    }

    /// <summary>Hue, chroma and lightness of the Oklab space, so that lerps keep perceived lightness.</summary>
    static Vector4 RgbToLch(Vector4 c)
    {
        // The matrix is applied straight to the channels with no transfer-curve step, then cube
        // roots are taken.
        var l = MathF.Cbrt(0.4122214708f * c.X + 0.5363325363f * c.Y + 0.0514459929f * c.Z);
        var m = MathF.Cbrt(0.2119034982f * c.X + 0.6806995451f * c.Y + 0.1073969566f * c.Z);
        var s = MathF.Cbrt(0.0883024619f * c.X + 0.2817188376f * c.Y + 0.6299787005f * c.Z);
        var L = 0.2104542553f * l + 0.7936177850f * m - 0.0040720468f * s;
        var a = 1.9779984951f * l - 2.4285922050f * m + 0.4505937099f * s;
        var b = 0.0259040371f * l + 0.7827717662f * m - 0.8086757660f * s;
        // Atan2 gives radians in −π..π; dividing by 2π gives turns, wrapped to 0..1 below like the
        // HSV hue.
        var hue = MathF.Atan2(b, a) / (2f * MathF.PI);
        // Hue sits in X so LerpHue can treat it like the HSV and HSL hue; chroma is the length of
        // (a, b) and lightness goes in Z.
        return new Vector4(hue - MathF.Floor(hue), MathF.Sqrt(a * a + b * b), L, c.W);
    }

    static Vector4 LchToRgb(Vector4 lch)
    {
        // Turns the hue and chroma back into the a and b axes.
        var a = lch.Y * MathF.Cos(lch.X * 2f * MathF.PI);
        var b = lch.Y * MathF.Sin(lch.X * 2f * MathF.PI);
        var l = lch.Z + 0.3963377774f * a + 0.2158037573f * b;
        var m = lch.Z - 0.1055613458f * a - 0.0638541728f * b;
        var s = lch.Z - 0.0894841775f * a - 1.2914855480f * b;
        // Cubes each value, undoing the cube roots of RgbToLch before the inverse matrix.
        l *= l * l; m *= m * m; s *= s * s;
        // The result is not clamped, so lerped colours outside the RGB range keep channels below 0
        // or above 1.
        return new Vector4(
            4.0767416621f * l - 3.3077115913f * m + 0.2309699292f * s,
            -1.2684380046f * l + 2.6097574011f * m - 0.3413193965f * s,
            -0.0041960863f * l - 0.7034186147f * m + 1.7076147010f * s,
            lch.W);
    }
}
}
