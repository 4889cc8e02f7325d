/*
 * Turns parsed style expression trees into a compact stack-machine bytecode, and supplies the
 * primitives that run it. WriteExpression walks a node depth first. It writes each operand's
 * instructions before the opcode that consumes them, and mirrors every push and pop in the
 * ProgramBuilder's stack-space count, so a mismatch surfaces as a "Stack underflow" failure while
 * compiling. Write_SetStyleProperty_To_Expression and Write_SetDataPointerOffset_To_Expression
 * wrap that walk with a final store. Write_ProgramCopy re-emits an existing StyleProgram into
 * another builder, shifting data offsets and re-registering style variable reads. At run time,
 * ReadProgram pulls inline operands from the instruction pointer, Push and Pop move raw values on
 * a byte stack, and the explicit-layout structs describe several operands popped together.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RalnoNia.Debugging;

namespace RalnoNia.Internal
{
public static partial class Instructions
{
    /// <summary>
    /// Each member's ordinal is its encoding in the bytecode. The enum is int-backed, so an opcode
    /// takes four bytes wherever it is written. Members are numbered by position, so inserting or
    /// reordering one renumbers every later member and changes the meaning of programs already
    /// built. When an opcode has operands, they follow it inline, and Write_ProgramCopy must know
    /// each opcode's operand layout to step over it.
    /// </summary>
    public enum OpCode : int
    {
        /// <summary>
        /// The suffix is the byte count of the inline constant that follows the opcode and of the
        /// value pushed: 4 for a float or int, 8 for a Vector2, 12 for a Vector3, and 16 for a
        /// Vector4 or a color.
        /// </summary>
        LoadConstant_4,
        LoadConstant_8,
        LoadConstant_12,
        LoadConstant_16,
        /// <summary>
        /// Context loads carry no inline operand. The compiler sizes their push from the node's
        /// value type and records the variable in the builder's ContextDependencies.
        /// </summary>
        LoadContextVariable_Width,
        LoadContextVariable_Height,
        LoadContextVariable_ContentWidth,
        LoadContextVariable_ContentHeight,
        LoadContextVariable_Time,
        LoadContextVariable_CursorPosition,
        /// <summary>
        /// Style variable loads are followed by two int operands, an owner then an id. Each load
        /// has a read location recorded at the opcode's own position, so reads can be found again
        /// by name.
        /// </summary>
        LoadStyleVariable_Float,
        LoadStyleVariable_Int,
        LoadStyleVariable_Bool,
        LoadStyleVariable_Color,
        LoadStyleVariable_Vector2,
        LoadStyleVariable_Vector3,
        LoadStyleVariable_Vector4,
        /// <summary>
        /// Data offset loads and stores carry one int offset operand, which Write_ProgramCopy
        /// shifts by its extraOffset when relocating a program.
        /// </summary>
        LoadDataOffset_4,
        LoadDataOffset_8,
        LoadDataOffset_12,
        LoadDataOffset_16,
        /// <summary>
        /// Store widths of 1, 2 and 3 bytes are chosen for the UInt8, UInt16 and UInt24 value
        /// types, while SizeOfType gives those values a 4-byte slot on the stack.
        /// </summary>
        StoreDataOffset_1,
        StoreDataOffset_2,
        StoreDataOffset_3,
        StoreDataOffset_4,
        StoreDataOffset_8,
        StoreDataOffset_12,
        StoreDataOffset_16,
        /// <summary>
        /// Followed by a ulong operand holding the style property flag value minus one.
        /// </summary>
        StoreStyleProperty_4,
        StoreStyleProperty_8,
        StoreStyleProperty_12,
        StoreStyleProperty_16,
        /// <summary>
        /// Converts the 4-byte int on top of the stack into a float in place, so the tracked stack
        /// size does not change.
        /// </summary>
        Cast_Int_To_Float,
        /// <summary>
        /// Two-operand arithmetic: both operands are on the stack when the opcode runs, and the
        /// result replaces them. WriteExpression decides which operand lies lower.
        /// </summary>
        BinaryOp_Add_Float,
        BinaryOp_Add_Int,
        BinaryOp_Add_Color,
        BinaryOp_Add_Vector2,
        BinaryOp_Add_Vector3,
        BinaryOp_Add_Vector4,
        BinaryOp_Subtract_Float,
        BinaryOp_Subtract_Int,
        BinaryOp_Subtract_Color,
        BinaryOp_Subtract_Vector2,
        BinaryOp_Subtract_Vector3,
        BinaryOp_Subtract_Vector4,
        BinaryOp_Multiply_Float,
        BinaryOp_Multiply_Int,
        BinaryOp_Multiply_Color,
        BinaryOp_Multiply_Vector2,
        BinaryOp_Multiply_Vector3,
        BinaryOp_Multiply_Vector4,
        /// <summary>
        /// Mixed forms take a vector or color and a float. Their operands sit with the vector or
        /// color below the float, as in the Vector2_Float style structs further down.
        /// </summary>
        BinaryOp_Multiply_Color_Float,
        BinaryOp_Multiply_Vector2_Float,
        BinaryOp_Multiply_Vector3_Float,
        BinaryOp_Multiply_Vector4_Float,
        BinaryOp_Divide_Float,
        BinaryOp_Divide_Int,
        BinaryOp_Divide_Color,
        BinaryOp_Divide_Vector2,
        BinaryOp_Divide_Vector3,
        BinaryOp_Divide_Vector4,
        BinaryOp_Divide_Color_Float,
        BinaryOp_Divide_Vector2_Float,
        BinaryOp_Divide_Vector3_Float,
        BinaryOp_Divide_Vector4_Float,
        /// <summary>
        /// Negation keeps the operand's size, so WriteExpression emits these without adjusting the
        /// stack count.
        /// </summary>
        UnaryOp_Negate_Float,
        UnaryOp_Negate_Int,
        UnaryOp_Negate_Vector2,
        UnaryOp_Negate_Vector3,
        UnaryOp_Negate_Vector4,
        /// <summary>
        /// Widens a single float into a Vector4. The compiler adds 12 bytes (16 minus 4) to the
        /// stack count after emitting it.
        /// </summary>
        MakeVec4FromSingleFloat,
        /// <summary>
        /// Followed by three int operands: the source component count, the result component count
        /// and a components word.
        /// </summary>
        Swizzle,
        /// <summary>
        /// Packs a value into a 4-byte unsigned slot. The suffix names the source type and the
        /// packed width.
        /// </summary>
        ColorPackFloatToUInt8,
        ColorPackIntToUInt8,
        ColorPackVector2ToUInt16,
        ColorPackVector3ToUInt24,
        ColorPackVector4ToUInt,
        ColorPackColorToUInt,
        /// <summary>
        /// Cos and Sin map one float to one float. Max and Min consume two floats and leave one.
        /// </summary>
        MathFunction_Cos,
        MathFunction_Sin,
        MathFunction_Max,
        MathFunction_Min,
        /// <summary>
        /// Each lerp consumes two endpoints with a float weight on top and leaves one value of the
        /// result type. The Hsv, Hsl and Hcl variants are compiled with two color-sized endpoints.
        /// </summary>
        MathFunction_Lerp_Int,
        MathFunction_Lerp_Float,
        MathFunction_Lerp_Vector2,
        MathFunction_Lerp_Vector3,
        MathFunction_Lerp_Vector4,
        MathFunction_Lerp_Color,
        MathFunction_Lerp_ColorHsv,
        MathFunction_Lerp_ColorHsl,
        MathFunction_Lerp_ColorHcl,
        /// <summary>
        /// Carries no inline operand; Write_ProgramCopy copies it as a bare opcode.
        /// </summary>
        CopyStackTop_4,
    }

    /// <summary>
    /// Gives the number of bytes a value of the given type occupies on the evaluation stack. Every
    /// stack-count adjustment here is computed from it. Unknown types report through
    /// PgDebug.NotImplemented and yield 0, so a caller then pushes or pops nothing for them.
    /// </summary>
    public static unsafe int SizeOfType(StyleVariableDataType type)
    {
        switch (type)
        {
            case StyleVariableDataType.Float: return 4;
            case StyleVariableDataType.Int: return 4;
            // Bool is the only type sized below 4 bytes.
            case StyleVariableDataType.Bool: return 1;
            // Color uses the size of PgColor. The 16-byte load and store opcodes chosen for colors
            // elsewhere must agree with it.
            case StyleVariableDataType.Color: return sizeof(PgColor);
            case StyleVariableDataType.Vector2: return sizeof(Vector2);
            case StyleVariableDataType.Vector3: return sizeof(Vector3);
            case StyleVariableDataType.Vector4: return sizeof(Vector4);
            // The packed integer types all take a full 4-byte slot, which is also what
            // ColorPack4To1 leaves behind. For example, a Vector3 packed to UInt24 shrinks from 12
            // bytes to 4.
            case StyleVariableDataType.UInt8: return 4;
            case StyleVariableDataType.UInt16: return 4;
            case StyleVariableDataType.UInt24: return 4;
            case StyleVariableDataType.UInt32: return 4;
            default:
                PgDebug.NotImplemented(type.ToString());
                return 0;
        }
    }

    /// <summary>
    /// Compiles an expression and appends a store of its value into a style property. The
    /// expression first pushes its value, the store opcode chosen by its value type consumes it,
    /// and the stack count is lowered by the same size, so a well-formed expression leaves the
    /// builder's depth where it started. A failure from the expression is returned as is, before
    /// any store is written.
    /// </summary>
    public static unsafe Result Write_SetStyleProperty_To_Expression<T>(
        ref ProgramBuilder builder, 
        StyleFlags property, 
        StyleSheet.Parser.ExpressionNode* expression)
    {
        var result = WriteExpression(ref builder, expression);
        if (!result.Succeeded)
            return result;

        // Size is taken before the switch so the final PopStackSpace matches what WriteExpression
        // pushed. For example, a Vector3 expression pushes 12 and the store pops 12.
        var size = SizeOfType(expression->ValueType);

        // Float, int and bool use the 4-byte store, Vector2 the 8-byte one, Vector3 the 12-byte
        // one, and Vector4 and color the 16-byte one. Packed UInt types have no property store
        // here and fail in the default branch.
        switch (expression->ValueType)
        {
            case StyleVariableDataType.Float:
                builder.Write(OpCode.StoreStyleProperty_4);
                break;
            case StyleVariableDataType.Int:
                builder.Write(OpCode.StoreStyleProperty_4);
                break;
            case StyleVariableDataType.Bool:
                builder.Write(OpCode.StoreStyleProperty_4);
                break;
            case StyleVariableDataType.Color:
                builder.Write(OpCode.StoreStyleProperty_16);
                break;
            case StyleVariableDataType.Vector2:
                builder.Write(OpCode.StoreStyleProperty_8);
                break;
            case StyleVariableDataType.Vector3:
                builder.Write(OpCode.StoreStyleProperty_12);
                break;
            case StyleVariableDataType.Vector4:
                builder.Write(OpCode.StoreStyleProperty_16);
                break;
            // The expression's instructions are already written when this failure returns.
            default:
                return Result.Failure($"Unimplemented style property value type {expression->ValueType}");
        }

        // The property is encoded as its flag value minus one; for example, a flag value of 8 is
        // written as the ulong 7. Write_ProgramCopy carries this word over unchanged.
        builder.Write((ulong)property - 1);

        // PopStackSpace reports false when the tracked depth is smaller than the size to remove.
        // That is turned into a failure after the store has already been written.
        if (!builder.PopStackSpace(size))
        {
            return Result.Failure("Stack underflow");
        }

        return Result.Success();
    }

    /// <summary>
    /// Compiles an expression and stores its value at a byte offset from the data pointer. It
    /// mirrors Write_SetStyleProperty_To_Expression, but with an int offset operand and with stores
    /// for the packed UInt types as well.
    /// </summary>
    public static unsafe Result Write_SetDataPointerOffset_To_Expression(
        ref ProgramBuilder builder, 
        int offset,
        StyleSheet.Parser.ExpressionNode* expression)
    {
        var result = WriteExpression(ref builder, expression);
        if (!result.Succeeded)
            return result;

        var size = SizeOfType(expression->ValueType);

        switch (expression->ValueType)
        {
            case StyleVariableDataType.Float:
                builder.Write(OpCode.StoreDataOffset_4);
                break;
            case StyleVariableDataType.Int:
                builder.Write(OpCode.StoreDataOffset_4);
                break;
            case StyleVariableDataType.Bool:
                builder.Write(OpCode.StoreDataOffset_4);
                break;
            case StyleVariableDataType.Color:
                builder.Write(OpCode.StoreDataOffset_16);
                break;
            case StyleVariableDataType.Vector2:
                builder.Write(OpCode.StoreDataOffset_8);
                break;
            case StyleVariableDataType.Vector3:
                builder.Write(OpCode.StoreDataOffset_12);
                break;
            case StyleVariableDataType.Vector4:
                builder.Write(OpCode.StoreDataOffset_16);
                break;
            // Packed types store only their meaningful bytes: UInt8 writes 1, UInt16 2, UInt24 3
            // and UInt32 4. The stack count still releases SizeOfType's 4 bytes for each.
            case StyleVariableDataType.UInt8:
                builder.Write(OpCode.StoreDataOffset_1);
                break;
            case StyleVariableDataType.UInt16:
                builder.Write(OpCode.StoreDataOffset_2);
                break;
            case StyleVariableDataType.UInt24:
                builder.Write(OpCode.StoreDataOffset_3);
                break;
            case StyleVariableDataType.UInt32:
                builder.Write(OpCode.StoreDataOffset_4);
                break;
            default:
                return Result.Failure($"Unimplemented data pointer offset value type {expression->ValueType}");
        }

        // This raw int operand is what Write_ProgramCopy later shifts; for example, offset 8
        // copied with extraOffset 32 becomes 40.
        builder.Write(offset);

        if (!builder.PopStackSpace(size))
        {
            return Result.Failure("Stack underflow");
        }

        return Result.Success();
    }

    /// <summary>
    /// Appends another compiled program's bytes to this builder opcode by opcode, so operands that
    /// depend on placement can be rewritten on the way. Data offsets gain extraOffset, style
    /// variable reads are re-registered at their new positions, and the copied program's context
    /// and variable dependencies are merged in. It returns no status: an opcode without a case is
    /// logged, and the loop carries on with the bytes that follow.
    /// </summary>
    public static unsafe void Write_ProgramCopy(
        ref ProgramBuilder builder,
        int extraOffset,
        StyleProgram programToCopy)
    {
        // ip walks the source program and end bounds the loop. Each case must consume exactly its
        // opcode's operand bytes so the next read lands on an opcode.
        byte* ip = programToCopy.Ptr;
        byte* end = ip + programToCopy.ProgramLength;

        // The push and immediate pop leave the tracked depth unchanged. Any lasting effect comes
        // from what the builder records while its depth is raised by the copied program's stack
        // size.
        builder.PushStackSpace(programToCopy.StackSize);
        builder.PopStackSpace(programToCopy.StackSize);
        // Dependencies are ORed in, so copying never clears flags the builder already had.
        builder.ContextDependencies |= programToCopy.ContextDependencies;
        builder.DependsOnStyleVariables |= programToCopy.DependsOnVariables;

        // Indexes AllVariableReads in step with the LoadStyleVariable opcodes met, so that list's
        // order must match the order in which those loads appear in the bytes.
        var variableReadIndex = 0;
        while (ip < end)
        {
            // The opcode is written before its operands are handled, so in each case the builder's
            // position sits just past the 4-byte opcode.
            var opcode = ReadProgram<OpCode>(ref ip, end);
            builder.Write(opcode);
            switch (opcode)
            {
                // Constants are copied by width. LoadConstant_4 also moves an int constant through
                // a float read, since WriteExpression uses the same opcode for both.
                case OpCode.LoadConstant_4:
                {
                    var value = ReadProgram<float>(ref ip, end);
                    builder.Write(value);
                } break;
                case OpCode.LoadConstant_8:
                {
                    var value = ReadProgram<Vector2>(ref ip, end);
                    builder.Write(value);
                } break;
                case OpCode.LoadConstant_12:
                {
                    var value = ReadProgram<Vector3>(ref ip, end);
                    builder.Write(value);
                } break;
                case OpCode.LoadConstant_16:
                {
                    var value = ReadProgram<Vector4>(ref ip, end);
                    builder.Write(value);
                } break;

                case OpCode.LoadStyleVariable_Float:
                case OpCode.LoadStyleVariable_Int:
                case OpCode.LoadStyleVariable_Bool:
                case OpCode.LoadStyleVariable_Color:
                case OpCode.LoadStyleVariable_Vector2:
                case OpCode.LoadStyleVariable_Vector3:
                case OpCode.LoadStyleVariable_Vector4:
                {
                    // Owner and id are read first so ip moves past them. They are written back
                    // unchanged after the read location is recorded.
                    var owner = ReadProgram<int>(ref ip, end);
                    var styleId = ReadProgram<int>(ref ip, end);
                    // Each style variable load consumes one entry, which supplies the name to
                    // register.
                    var readEntry = programToCopy.AllVariableReads[variableReadIndex++];
                    // Position minus 4 points back at the opcode just written. That is the same
                    // place WriteExpression records for a fresh load, because there the location
                    // is taken before the opcode is written.
                    builder.AddVariableReadLocation(readEntry.Name, (int)builder.BuildBuffer.Position - 4);
                    builder.Write(owner);
                    builder.Write(styleId);
                } break;

                case OpCode.LoadDataOffset_4:
                case OpCode.LoadDataOffset_8:
                case OpCode.LoadDataOffset_12:
                case OpCode.LoadDataOffset_16:
                case OpCode.StoreDataOffset_1:
                case OpCode.StoreDataOffset_2:
                case OpCode.StoreDataOffset_3:
                case OpCode.StoreDataOffset_4:
                case OpCode.StoreDataOffset_8:
                case OpCode.StoreDataOffset_12:
                case OpCode.StoreDataOffset_16:
                {
                    // Loads and stores share the relocation; with extraOffset 16, an offset of 4
                    // is written as 20.
                    var offset = ReadProgram<int>(ref ip, end);
                    builder.Write(offset + extraOffset);
                } break;

                case OpCode.StoreStyleProperty_4:
                case OpCode.StoreStyleProperty_8:
                case OpCode.StoreStyleProperty_12:
                case OpCode.StoreStyleProperty_16:
                {
                    // The property word is already stored as flag value minus one and is copied
                    // verbatim.
                    var styleFlags = ReadProgram<ulong>(ref ip, end);
                    builder.Write(styleFlags);
                } break;

                // Swizzle carries three 4-byte operands, copied in their original order.
                case OpCode.Swizzle:
                {
                    var op = ReadProgram<int>(ref ip, end);
                    var count = ReadProgram<int>(ref ip, end);
                    var components = ReadProgram<int>(ref ip, end);
                    builder.Write(op);
                    builder.Write(count);
                    builder.Write(components);
                } break;

                // These opcodes have no inline operands, so writing the opcode alone completes the
                // copy.
                case OpCode.LoadContextVariable_Width:
                    break;
                case OpCode.LoadContextVariable_Height:
                    break;
                case OpCode.LoadContextVariable_ContentWidth:
                    break;
                case OpCode.LoadContextVariable_ContentHeight:
                    break;
                case OpCode.LoadContextVariable_Time:
                    break;
                case OpCode.LoadContextVariable_CursorPosition:
                    break;
                case OpCode.Cast_Int_To_Float:
                    break;
                case OpCode.BinaryOp_Add_Float:
                    break;
                case OpCode.BinaryOp_Add_Int:
                    break;
                case OpCode.BinaryOp_Add_Color:
                    break;
                case OpCode.BinaryOp_Add_Vector2:
                    break;
                case OpCode.BinaryOp_Add_Vector3:
                    break;
                case OpCode.BinaryOp_Add_Vector4:
                    break;
                case OpCode.BinaryOp_Subtract_Float:
                    break;
                case OpCode.BinaryOp_Subtract_Int:
                    break;
                case OpCode.BinaryOp_Subtract_Color:
                    break;
                case OpCode.BinaryOp_Subtract_Vector2:
                    break;
                case OpCode.BinaryOp_Subtract_Vector3:
                    break;
                case OpCode.BinaryOp_Subtract_Vector4:
                    break;
                case OpCode.BinaryOp_Multiply_Float:
                    break;
                case OpCode.BinaryOp_Multiply_Int:
                    break;
                case OpCode.BinaryOp_Multiply_Color:
                    break;
                case OpCode.BinaryOp_Multiply_Vector2:
                    break;
                case OpCode.BinaryOp_Multiply_Vector3:
                    break;
                case OpCode.BinaryOp_Multiply_Vector4:
                    break;
                case OpCode.BinaryOp_Multiply_Color_Float:
                    break;
                case OpCode.BinaryOp_Multiply_Vector2_Float:
                    break;
                case OpCode.BinaryOp_Multiply_Vector3_Float:
                    break;
                case OpCode.BinaryOp_Multiply_Vector4_Float:
                    break;
                case OpCode.BinaryOp_Divide_Float:
                    break;
                case OpCode.BinaryOp_Divide_Int:
                    break;
                case OpCode.BinaryOp_Divide_Color:
                    break;
                case OpCode.BinaryOp_Divide_Vector2:
                    break;
                case OpCode.BinaryOp_Divide_Vector3:
                    break;
                case OpCode.BinaryOp_Divide_Vector4:
                    break;
                case OpCode.BinaryOp_Divide_Color_Float:
                    break;
                case OpCode.BinaryOp_Divide_Vector2_Float:
                    break;
                case OpCode.BinaryOp_Divide_Vector3_Float:
                    break;
                case OpCode.BinaryOp_Divide_Vector4_Float:
                    break;
                case OpCode.UnaryOp_Negate_Float:
                    break;
                case OpCode.UnaryOp_Negate_Int:
                    break;
                case OpCode.UnaryOp_Negate_Vector2:
                    break;
                case OpCode.UnaryOp_Negate_Vector3:
                    break;
                case OpCode.UnaryOp_Negate_Vector4:
                    break;
                case OpCode.MakeVec4FromSingleFloat:
                    break;
                case OpCode.ColorPackFloatToUInt8:
                    break;
                case OpCode.ColorPackIntToUInt8:
                    break;
                case OpCode.ColorPackVector2ToUInt16:
                    break;
                case OpCode.ColorPackVector3ToUInt24:
                    break;
                case OpCode.ColorPackVector4ToUInt:
                    break;
                case OpCode.ColorPackColorToUInt:
                    break;
                case OpCode.MathFunction_Cos:
                    break;
                case OpCode.MathFunction_Sin:
                    break;
                case OpCode.MathFunction_Max:
                    break;
                case OpCode.MathFunction_Min:
                    break;
                case OpCode.MathFunction_Lerp_Int:
                    break;
                case OpCode.MathFunction_Lerp_Float:
                    break;
                case OpCode.MathFunction_Lerp_Vector2:
                    break;
                case OpCode.MathFunction_Lerp_Vector3:
                    break;
                case OpCode.MathFunction_Lerp_Vector4:
                    break;
                case OpCode.MathFunction_Lerp_Color:
                    break;
                case OpCode.MathFunction_Lerp_ColorHsv:
                    break;
                case OpCode.MathFunction_Lerp_ColorHsl:
                    break;
                case OpCode.MathFunction_Lerp_ColorHcl:
                    break;
                case OpCode.CopyStackTop_4:
                    break;

                // An opcode without a case is logged as an error and copied without operands.
                default:
                    Issues.LogError($"Unimplemented opcode {opcode}", null, default(Gui), 1);
                    break;
            }
        }
    }

    /// <summary>
    /// Emits bytecode for one expression node and its children in postfix order, so running it
    /// leaves the node's value on top of the stack. It keeps the builder's stack count equal to the
    /// bytes that code would hold. Children are written first, then the consuming opcode; the count
    /// is then lowered by the bytes consumed and raised by the bytes produced. Each unsupported
    /// type combination returns a failure naming it.
    /// </summary>
    public static unsafe Result WriteExpression(
        ref ProgramBuilder builder,
        StyleSheet.Parser.ExpressionNode* expression)
    {
        // A subexpression that fails to compile fails the whole expression.
        Result nested;
        // Each case either pushes the node's value itself or relies on its children's pushes, as
        // the MakeVec and MakeColor cases do.
        switch (expression->NodeType)
        {
            case StyleSheet.Parser.ExpressionType.Constant:
            {
                switch (expression->ValueType)
                {
                    // Float and int constants share LoadConstant_4; only the bytes written after
                    // it differ.
                    case StyleVariableDataType.Float:
                        builder.Write(OpCode.LoadConstant_4);
                        builder.Write(expression->Constant.Float);
                        builder.PushStackSpace(4);
                        break;
                    case StyleVariableDataType.Int:
                        builder.Write(OpCode.LoadConstant_4);
                        builder.Write(expression->Constant.Int);
                        builder.PushStackSpace(4);
                        break;
                    // Colors use the 16-byte constant load, the same opcode as Vector4.
                    case StyleVariableDataType.Color:
                        builder.Write(OpCode.LoadConstant_16);
                        builder.Write(expression->Constant.Color);
                        builder.PushStackSpace(sizeof(PgColor));
                        break;
                    case StyleVariableDataType.Vector2:
                        builder.Write(OpCode.LoadConstant_8);
                        builder.Write(expression->Constant.Vector2);
                        builder.PushStackSpace(sizeof(Vector2));
                        break;
                    case StyleVariableDataType.Vector3:
                        builder.Write(OpCode.LoadConstant_12);
                        builder.Write(expression->Constant.Vector3);
                        builder.PushStackSpace(sizeof(Vector3));
                        break;
                    case StyleVariableDataType.Vector4:
                        builder.Write(OpCode.LoadConstant_16);
                        builder.Write(expression->Constant.Vector4);
                        builder.PushStackSpace(sizeof(Vector4));
                        break;
                    // Bool constants land here, so a literal bool cannot be compiled, even though
                    // loads of bool style variables can.
                    default:
                        return Result.Failure($"Unimplemented constant value type {expression->ValueType}");
                }
            } break;
            
            // Operands are dispatched on the left type, then the right type. Each supported pair
            // writes both operands, converts an int to float where needed, pops both operands'
            // sizes and writes the opcode. The result's size is pushed once, after the outer
            // switch.
            case StyleSheet.Parser.ExpressionType.BinaryOp:
            {
                ref var binOp = ref expression->BinaryOp;
                switch (binOp.Left->ValueType)
                {
                    case StyleVariableDataType.Float:
                    {
                        switch (binOp.Right->ValueType)
                        {
                            // For float op int, both operands are written first, so the cast acts
                            // on the int now on top, which is the right operand. Both are 4 bytes,
                            // so 8 are popped.
                            case StyleVariableDataType.Int:
                            {
                                if (!(nested = WriteExpression(ref builder, binOp.Left)).Succeeded) return nested;
                                if (!(nested = WriteExpression(ref builder, binOp.Right)).Succeeded) return nested;
                                builder.Write(OpCode.Cast_Int_To_Float);
                                if (!builder.PopStackSpace(8))
                                {
                                    return Result.Failure("Stack underflow");
                                }
                                switch (binOp.Op)
                                {
                                    case StyleSheet.Parser.BinaryOp.Add:
                                        builder.Write(OpCode.BinaryOp_Add_Float);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Subtract:
                                        builder.Write(OpCode.BinaryOp_Subtract_Float);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Multiply:
                                        builder.Write(OpCode.BinaryOp_Multiply_Float);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Divide:
                                        builder.Write(OpCode.BinaryOp_Divide_Float);
                                        break;
                                    default:
                                        return Result.Failure($"Unimplemented binary operation {binOp.Op}");
                                }
                            } break;
                            case StyleVariableDataType.Float:
                            {
                                if (!(nested = WriteExpression(ref builder, binOp.Left)).Succeeded) return nested;
                                if (!(nested = WriteExpression(ref builder, binOp.Right)).Succeeded) return nested;
                                if (!builder.PopStackSpace(8))
                                {
                                    return Result.Failure("Stack underflow");
                                }
                                switch (binOp.Op)
                                {
                                    case StyleSheet.Parser.BinaryOp.Add:
                                        builder.Write(OpCode.BinaryOp_Add_Float);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Subtract:
                                        builder.Write(OpCode.BinaryOp_Subtract_Float);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Multiply:
                                        builder.Write(OpCode.BinaryOp_Multiply_Float);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Divide:
                                        builder.Write(OpCode.BinaryOp_Divide_Float);
                                        break;
                                    default:
                                        return Result.Failure($"Unimplemented binary operation {binOp.Op}");
                                }
                            } break;
                            // For float op Vector2, division goes to WriteFloatDividedByVector so
                            // the left float stays the numerator. The other operations write the
                            // vector first and the float second, giving the vector-below-float
                            // layout the Vector2_Float opcodes expect. That swap only reaches
                            // multiplication, which gives the same value in either order.
                            case StyleVariableDataType.Vector2:
                            {
                                if (binOp.Op == StyleSheet.Parser.BinaryOp.Divide)
                                {
                                    if (!(nested = WriteFloatDividedByVector(ref builder, binOp.Left, binOp.Right, 2, OpCode.BinaryOp_Divide_Vector2)).Succeeded) return nested;
                                    break;
                                }
                                if (!(nested = WriteExpression(ref builder, binOp.Right)).Succeeded) return nested;
                                if (!(nested = WriteExpression(ref builder, binOp.Left)).Succeeded) return nested;
                                // For example, a Vector2 (8 bytes) and a float (4) are popped
                                // together as 12, and after the outer switch 8 are pushed back for
                                // the Vector2 result.
                                if (!builder.PopStackSpace(sizeof(Vector2) + 4))
                                {
                                    return Result.Failure("Stack underflow");
                                }
                                switch (binOp.Op)
                                {
                                    case StyleSheet.Parser.BinaryOp.Add:
                                        // Add and subtract fail only after both operands are
                                        // written and popped. The failure returns before the
                                        // result push.
                                        return Result.Failure($"Unsupported binary operation {binOp.Op} for Vector2 + float");
                                    case StyleSheet.Parser.BinaryOp.Subtract:
                                        return Result.Failure($"Unsupported binary operation {binOp.Op} for Vector2 - float");
                                    case StyleSheet.Parser.BinaryOp.Multiply:
                                        builder.Write(OpCode.BinaryOp_Multiply_Vector2_Float);
                                        break;
                                    default:
                                        return Result.Failure($"Unimplemented binary operation {binOp.Op}");
                                }
                            } break;
                            case StyleVariableDataType.Vector3:
                            {
                                if (binOp.Op == StyleSheet.Parser.BinaryOp.Divide)
                                {
                                    if (!(nested = WriteFloatDividedByVector(ref builder, binOp.Left, binOp.Right, 3, OpCode.BinaryOp_Divide_Vector3)).Succeeded) return nested;
                                    break;
                                }
                                if (!(nested = WriteExpression(ref builder, binOp.Right)).Succeeded) return nested;
                                if (!(nested = WriteExpression(ref builder, binOp.Left)).Succeeded) return nested;
                                if (!builder.PopStackSpace(sizeof(Vector3) + 4))
                                {
                                    return Result.Failure("Stack underflow");
                                }
                                switch (binOp.Op)
                                {
                                    case StyleSheet.Parser.BinaryOp.Add:
                                        return Result.Failure($"Unsupported binary operation {binOp.Op} for Vector3 + float");
                                    case StyleSheet.Parser.BinaryOp.Subtract:
                                        return Result.Failure($"Unsupported binary operation {binOp.Op} for Vector3 - float");
                                    case StyleSheet.Parser.BinaryOp.Multiply:
                                        builder.Write(OpCode.BinaryOp_Multiply_Vector3_Float);
                                        break;
                                    default:
                                        return Result.Failure($"Unimplemented binary operation {binOp.Op}");
                                }
                            } break;
                            case StyleVariableDataType.Vector4:
                            {
                                if (binOp.Op == StyleSheet.Parser.BinaryOp.Divide)
                                {
                                    if (!(nested = WriteFloatDividedByVector(ref builder, binOp.Left, binOp.Right, 4, OpCode.BinaryOp_Divide_Vector4)).Succeeded) return nested;
                                    break;
                                }
                                if (!(nested = WriteExpression(ref builder, binOp.Right)).Succeeded) return nested;
                                if (!(nested = WriteExpression(ref builder, binOp.Left)).Succeeded) return nested;
                                if (!builder.PopStackSpace(sizeof(Vector4) + 4))
                                {
                                    return Result.Failure("Stack underflow");
                                }
                                switch (binOp.Op)
                                {
                                    case StyleSheet.Parser.BinaryOp.Add:
                                        return Result.Failure($"Unsupported binary operation {binOp.Op} for Vector4 + float");
                                    case StyleSheet.Parser.BinaryOp.Subtract:
                                        return Result.Failure($"Unsupported binary operation {binOp.Op} for Vector4 - float");
                                    case StyleSheet.Parser.BinaryOp.Multiply:
                                        builder.Write(OpCode.BinaryOp_Multiply_Vector4_Float);
                                        break;
                                    default:
                                        return Result.Failure($"Unimplemented binary operation {binOp.Op}");
                                }
                            } break;
                            // A float divided by a color spreads the float over 4 components, then
                            // uses the color-by-color divide.
                            case StyleVariableDataType.Color:
                            {
                                if (binOp.Op == StyleSheet.Parser.BinaryOp.Divide)
                                {
                                    if (!(nested = WriteFloatDividedByVector(ref builder, binOp.Left, binOp.Right, 4, OpCode.BinaryOp_Divide_Color)).Succeeded) return nested;
                                    break;
                                }
                                if (!(nested = WriteExpression(ref builder, binOp.Right)).Succeeded) return nested;
                                if (!(nested = WriteExpression(ref builder, binOp.Left)).Succeeded) return nested;
                                if (!builder.PopStackSpace(sizeof(PgColor) + 4))
                                {
                                    return Result.Failure("Stack underflow");
                                }
                                switch (binOp.Op)
                                {
                                    case StyleSheet.Parser.BinaryOp.Add:
                                        return Result.Failure($"Unsupported binary operation {binOp.Op} for Color + float");
                                    case StyleSheet.Parser.BinaryOp.Subtract:
                                        return Result.Failure($"Unsupported binary operation {binOp.Op} for Color - float");
                                    case StyleSheet.Parser.BinaryOp.Multiply:
                                        builder.Write(OpCode.BinaryOp_Multiply_Color_Float);
                                        break;
                                    default:
                                        return Result.Failure($"Unimplemented binary operation {binOp.Op}");
                                }
                            } break;
                            default:
                                return Result.Failure($"Unimplemented binary operation {binOp.Op} for float and {binOp.Right->ValueType}");
                        }
                    } break;
                    case StyleVariableDataType.Int:
                    {
                        switch (binOp.Right->ValueType)
                        {
                            // For int op float, the cast is written between the operands, so it
                            // converts the int while it is still on top, before the float is
                            // pushed above it.
                            case StyleVariableDataType.Float:
                            {
                                if (!(nested = WriteExpression(ref builder, binOp.Left)).Succeeded) return nested;
                                builder.Write(OpCode.Cast_Int_To_Float);
                                if (!(nested = WriteExpression(ref builder, binOp.Right)).Succeeded) return nested;
                                if (!builder.PopStackSpace(8))
                                {
                                    return Result.Failure("Stack underflow");
                                }
                                switch (binOp.Op)
                                {
                                    case StyleSheet.Parser.BinaryOp.Add:
                                        builder.Write(OpCode.BinaryOp_Add_Float);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Subtract:
                                        builder.Write(OpCode.BinaryOp_Subtract_Float);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Multiply:
                                        builder.Write(OpCode.BinaryOp_Multiply_Float);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Divide:
                                        builder.Write(OpCode.BinaryOp_Divide_Float);
                                        break;
                                    default:
                                        return Result.Failure($"Unimplemented binary operation {binOp.Op}");
                                }
                            } break;
                            case StyleVariableDataType.Int:
                            {
                                if (!(nested = WriteExpression(ref builder, binOp.Left)).Succeeded) return nested;
                                if (!(nested = WriteExpression(ref builder, binOp.Right)).Succeeded) return nested;
                                if (!builder.PopStackSpace(8))
                                {
                                    return Result.Failure("Stack underflow");
                                }
                                switch (binOp.Op)
                                {
                                    case StyleSheet.Parser.BinaryOp.Add:
                                        builder.Write(OpCode.BinaryOp_Add_Int);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Subtract:
                                        builder.Write(OpCode.BinaryOp_Subtract_Int);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Multiply:
                                        builder.Write(OpCode.BinaryOp_Multiply_Int);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Divide:
                                        builder.Write(OpCode.BinaryOp_Divide_Int);
                                        break;
                                    default:
                                        return Result.Failure($"Unimplemented binary operation {binOp.Op}");
                                }
                            } break;
                            default:
                                return Result.Failure($"Unimplemented binary operation {binOp.Op} for int and {binOp.Right->ValueType}");
                        }
                    } break;
                    // Any bool on the left fails here. A bool on the right of a float or int
                    // reaches those switches' default branches instead.
                    case StyleVariableDataType.Bool:
                    {
                        return Result.Failure("Binary bool operations are not supported");
                    }
                    case StyleVariableDataType.Color:
                    {
                        switch (binOp.Right->ValueType)
                        {
                            // Color with a float on the right keeps left-then-right order, so both
                            // Multiply and Divide have direct opcodes here, unlike float op Color.
                            case StyleVariableDataType.Float:
                            {
                                if (!(nested = WriteExpression(ref builder, binOp.Left)).Succeeded) return nested;
                                if (!(nested = WriteExpression(ref builder, binOp.Right)).Succeeded) return nested;
                                if (!builder.PopStackSpace(sizeof(PgColor) + 4))
                                {
                                    return Result.Failure("Stack underflow");
                                }
                                switch (binOp.Op)
                                {
                                    case StyleSheet.Parser.BinaryOp.Add:
                                        return Result.Failure($"Unsupported binary operation {binOp.Op} for Color + float");
                                    case StyleSheet.Parser.BinaryOp.Subtract:
                                        return Result.Failure($"Unsupported binary operation {binOp.Op} for Color - float");
                                    case StyleSheet.Parser.BinaryOp.Multiply:
                                        builder.Write(OpCode.BinaryOp_Multiply_Color_Float);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Divide:
                                        builder.Write(OpCode.BinaryOp_Divide_Color_Float);
                                        break;
                                    default:
                                        return Result.Failure($"Unimplemented binary operation {binOp.Op}");
                                }
                            } break;
                            case StyleVariableDataType.Int:
                            {
                                return Result.Failure("Color +-/* int is not supported");
                            }
                            case StyleVariableDataType.Bool:
                            {
                                return Result.Failure("Color +-/* bool is not supported");
                            }
                            // Color op color pops two color sizes and is the only color pairing
                            // that supports all four operations.
                            case StyleVariableDataType.Color:
                            {
                                if (!(nested = WriteExpression(ref builder, binOp.Left)).Succeeded) return nested;
                                if (!(nested = WriteExpression(ref builder, binOp.Right)).Succeeded) return nested;
                                if (!builder.PopStackSpace(sizeof(PgColor) * 2))
                                {
                                    return Result.Failure("Stack underflow");
                                }
                                switch (binOp.Op)
                                {
                                    case StyleSheet.Parser.BinaryOp.Add:
                                        builder.Write(OpCode.BinaryOp_Add_Color);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Subtract:
                                        builder.Write(OpCode.BinaryOp_Subtract_Color);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Multiply:
                                        builder.Write(OpCode.BinaryOp_Multiply_Color);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Divide:
                                        builder.Write(OpCode.BinaryOp_Divide_Color);
                                        break;
                                    default:
                                        return Result.Failure($"Unimplemented binary operation {binOp.Op}");
                                }
                            } break;
                            case StyleVariableDataType.Vector2:
                            {
                                return Result.Failure("Color +-/* Vector2 is not supported");
                            }
                            case StyleVariableDataType.Vector3:
                            {
                                return Result.Failure("Color +-/* Vector3 is not supported");
                            }
                            case StyleVariableDataType.Vector4:
                            {
                                return Result.Failure("Color +-/* Vector4 is not supported");
                            }
                            default:
                                return Result.Failure($"Unimplemented binary operation {binOp.Op} for Color and {binOp.Right->ValueType}");
                        }
                    } break;
                    // The vector cases follow one pattern. A matching vector on the right supports
                    // all four operations, a float on the right supports only multiply and divide,
                    // and any other right type fails.
                    case StyleVariableDataType.Vector2:
                    {
                        switch (binOp.Right->ValueType)
                        {
                            case StyleVariableDataType.Float:
                            {
                                if (!(nested = WriteExpression(ref builder, binOp.Left)).Succeeded) return nested;
                                if (!(nested = WriteExpression(ref builder, binOp.Right)).Succeeded) return nested;
                                if (!builder.PopStackSpace(sizeof(Vector2) + 4))
                                {
                                    return Result.Failure("Stack underflow");
                                }
                                switch (binOp.Op)
                                {
                                    case StyleSheet.Parser.BinaryOp.Add:
                                        return Result.Failure($"Unsupported binary operation {binOp.Op} for Vector2 + float");
                                    case StyleSheet.Parser.BinaryOp.Subtract:
                                        return Result.Failure($"Unsupported binary operation {binOp.Op} for Vector2 - float");
                                    case StyleSheet.Parser.BinaryOp.Multiply:
                                        builder.Write(OpCode.BinaryOp_Multiply_Vector2_Float);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Divide:
                                        builder.Write(OpCode.BinaryOp_Divide_Vector2_Float);
                                        break;
                                    default:
                                        return Result.Failure($"Unimplemented binary operation {binOp.Op}");
                                }
                            } break;
                            case StyleVariableDataType.Int:
                            {
                                return Result.Failure("Vector2 +-/* int is not supported");
                            }
                            case StyleVariableDataType.Bool:
                            {
                                return Result.Failure("Vector2 +-/* bool is not supported");
                            }
                            case StyleVariableDataType.Color:
                            {
                                return Result.Failure("Vector2 +-/* Color is not supported");
                            }
                            case StyleVariableDataType.Vector2:
                            {
                                if (!(nested = WriteExpression(ref builder, binOp.Left)).Succeeded) return nested;
                                if (!(nested = WriteExpression(ref builder, binOp.Right)).Succeeded) return nested;
                                if (!builder.PopStackSpace(sizeof(Vector2) * 2))
                                {
                                    return Result.Failure("Stack underflow");
                                }
                                switch (binOp.Op)
                                {
                                    case StyleSheet.Parser.BinaryOp.Add:
                                        builder.Write(OpCode.BinaryOp_Add_Vector2);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Subtract:
                                        builder.Write(OpCode.BinaryOp_Subtract_Vector2);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Multiply:
                                        builder.Write(OpCode.BinaryOp_Multiply_Vector2);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Divide:
                                        builder.Write(OpCode.BinaryOp_Divide_Vector2);
                                        break;
                                    default:
                                        return Result.Failure($"Unimplemented binary operation {binOp.Op}");
                                }
                            } break;
                            case StyleVariableDataType.Vector3:
                            {
                                return Result.Failure("Vector2 +-/* Vector3 is not supported");
                            }
                            case StyleVariableDataType.Vector4:
                            {
                                return Result.Failure("Vector2 +-/* Vector4 is not supported");
                            }
                            default:
                                return Result.Failure($"Unimplemented binary operation {binOp.Op} for Vector2 and {binOp.Right->ValueType}");
                        }
                    } break;
                    case StyleVariableDataType.Vector3:
                    {
                        switch (binOp.Right->ValueType)
                        {
                            case StyleVariableDataType.Float:
                            {
                                if (!(nested = WriteExpression(ref builder, binOp.Left)).Succeeded) return nested;
                                if (!(nested = WriteExpression(ref builder, binOp.Right)).Succeeded) return nested;
                                if (!builder.PopStackSpace(sizeof(Vector3) + 4))
                                {
                                    return Result.Failure("Stack underflow");
                                }
                                switch (binOp.Op)
                                {
                                    case StyleSheet.Parser.BinaryOp.Add:
                                        return Result.Failure($"Unsupported binary operation {binOp.Op} for Vector3 + float");
                                    case StyleSheet.Parser.BinaryOp.Subtract:
                                        return Result.Failure($"Unsupported binary operation {binOp.Op} for Vector3 - float");
                                    case StyleSheet.Parser.BinaryOp.Multiply:
                                        builder.Write(OpCode.BinaryOp_Multiply_Vector3_Float);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Divide:
                                        builder.Write(OpCode.BinaryOp_Divide_Vector3_Float);
                                        break;
                                    default:
                                        return Result.Failure($"Unimplemented binary operation {binOp.Op}");
                                }
                            } break;
                            case StyleVariableDataType.Int:
                            {
                                return Result.Failure("Vector3 +-/* int is not supported");
                            }
                            case StyleVariableDataType.Bool:
                            {
                                return Result.Failure("Vector3 +-/* bool is not supported");
                            }
                            case StyleVariableDataType.Color:
                            {
                                return Result.Failure("Vector3 +-/* Color is not supported");
                            }
                            case StyleVariableDataType.Vector2:
                            {
                                return Result.Failure("Vector3 +-/* Vector2 is not supported");
                            }
                            case StyleVariableDataType.Vector3:
                            {
                                if (!(nested = WriteExpression(ref builder, binOp.Left)).Succeeded) return nested;
                                if (!(nested = WriteExpression(ref builder, binOp.Right)).Succeeded) return nested;
                                if (!builder.PopStackSpace(sizeof(Vector3) * 2))
                                {
                                    return Result.Failure("Stack underflow");
                                }
                                switch (binOp.Op)
                                {
                                    case StyleSheet.Parser.BinaryOp.Add:
                                        builder.Write(OpCode.BinaryOp_Add_Vector3);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Subtract:
                                        builder.Write(OpCode.BinaryOp_Subtract_Vector3);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Multiply:
                                        builder.Write(OpCode.BinaryOp_Multiply_Vector3);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Divide:
                                        builder.Write(OpCode.BinaryOp_Divide_Vector3);
                                        break;
                                    default:
                                        return Result.Failure($"Unimplemented binary operation {binOp.Op}");
                                }
                            } break;
                            case StyleVariableDataType.Vector4:
                            {
                                return Result.Failure("Vector3 +-/* Vector4 is not supported");
                            }
                            default:
                                return Result.Failure($"Unimplemented binary operation {binOp.Op} for Vector3 and {binOp.Right->ValueType}");
                        }
                    } break;
                    case StyleVariableDataType.Vector4:
                    {
                        switch (binOp.Right->ValueType)
                        {
                            case StyleVariableDataType.Float:
                            {
                                if (!(nested = WriteExpression(ref builder, binOp.Left)).Succeeded) return nested;
                                if (!(nested = WriteExpression(ref builder, binOp.Right)).Succeeded) return nested;
                                if (!builder.PopStackSpace(sizeof(Vector4) + 4))
                                {
                                    return Result.Failure("Stack underflow");
                                }
                                switch (binOp.Op)
                                {
                                    case StyleSheet.Parser.BinaryOp.Add:
                                        return Result.Failure($"Unsupported binary operation {binOp.Op} for Vector4 + float");
                                    case StyleSheet.Parser.BinaryOp.Subtract:
                                        return Result.Failure($"Unsupported binary operation {binOp.Op} for Vector4 - float");
                                    case StyleSheet.Parser.BinaryOp.Multiply:
                                        builder.Write(OpCode.BinaryOp_Multiply_Vector4_Float);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Divide:
                                        builder.Write(OpCode.BinaryOp_Divide_Vector4_Float);
                                        break;
                                    default:
                                        return Result.Failure($"Unimplemented binary operation {binOp.Op}");
                                }
                            } break;
                            case StyleVariableDataType.Int:
                            {
                                return Result.Failure("Vector4 +-/* int is not supported");
                            }
                            case StyleVariableDataType.Bool:
                            {
                                return Result.Failure("Vector4 +-/* bool is not supported");
                            }
                            case StyleVariableDataType.Color:
                            {
                                return Result.Failure("Vector4 +-/* Color is not supported");
                            }
                            case StyleVariableDataType.Vector2:
                            {
                                return Result.Failure("Vector4 +-/* Vector2 is not supported");
                            }
                            case StyleVariableDataType.Vector3:
                            {
                                return Result.Failure("Vector4 +-/* Vector3 is not supported");
                            }
                            case StyleVariableDataType.Vector4:
                            {
                                if (!(nested = WriteExpression(ref builder, binOp.Left)).Succeeded) return nested;
                                if (!(nested = WriteExpression(ref builder, binOp.Right)).Succeeded) return nested;
                                if (!builder.PopStackSpace(sizeof(Vector4) * 2))
                                {
                                    return Result.Failure("Stack underflow");
                                }
                                switch (binOp.Op)
                                {
                                    case StyleSheet.Parser.BinaryOp.Add:
                                        builder.Write(OpCode.BinaryOp_Add_Vector4);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Subtract:
                                        builder.Write(OpCode.BinaryOp_Subtract_Vector4);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Multiply:
                                        builder.Write(OpCode.BinaryOp_Multiply_Vector4);
                                        break;
                                    case StyleSheet.Parser.BinaryOp.Divide:
                                        builder.Write(OpCode.BinaryOp_Divide_Vector4);
                                        break;
                                    default:
                                        return Result.Failure($"Unimplemented binary operation {binOp.Op}");
                                }
                            } break;
                            default:
                                return Result.Failure($"Unimplemented binary operation {binOp.Op} for Vector4 and {binOp.Right->ValueType}");
                        }
                    } break;
                    default:
                        return Result.Failure($"Unimplemented binary operation {binOp.Op} for {binOp.Left->ValueType}");
                }
                // The result is pushed from the node's own value type. For example, Vector3 minus
                // Vector3 popped 24 bytes above and pushes 12 here, so the whole node adds 12 to
                // the count.
                var size = SizeOfType(expression->ValueType);
                builder.PushStackSpace(size);
            } break;

            case StyleSheet.Parser.ExpressionType.UnaryOp:
            {
                // Negation leaves the operand's size unchanged, so the stack count set by the
                // operand stays correct without a pop or push. The opcode is chosen from the
                // node's value type rather than the operand's.
                if (!(nested = WriteExpression(ref builder, expression->UnaryOp.Operand)).Succeeded) return nested;
                switch (expression->ValueType)
                {
                    case StyleVariableDataType.Float:
                    {
                        builder.Write(OpCode.UnaryOp_Negate_Float);
                    } break;
                    case StyleVariableDataType.Int:
                    {
                        builder.Write(OpCode.UnaryOp_Negate_Int);
                    } break;
                    case StyleVariableDataType.Bool:
                    {
                        return Result.Failure("Unary bool operations are not supported");
                    }
                    case StyleVariableDataType.Color:
                    {
                        return Result.Failure("Unary color operations are not supported");
                    }
                    case StyleVariableDataType.Vector2:
                    {
                        builder.Write(OpCode.UnaryOp_Negate_Vector2);
                    } break;
                    case StyleVariableDataType.Vector3:
                    {
                        builder.Write(OpCode.UnaryOp_Negate_Vector3);
                    } break;
                    case StyleVariableDataType.Vector4:
                    {
                        builder.Write(OpCode.UnaryOp_Negate_Vector4);
                    } break;
                    default:
                        return Result.Failure($"Unimplemented unary operation value type {expression->ValueType}");
                }
            } break;

            // Each context variable maps to its own load opcode, which takes no operand.
            case StyleSheet.Parser.ExpressionType.LoadContextVariable:
            {
                switch (expression->LoadContextVariable.Variable)
                {
                    case ContextVariableFlags.Width:
                        builder.Write(OpCode.LoadContextVariable_Width);
                        break;
                    case ContextVariableFlags.Height:
                        builder.Write(OpCode.LoadContextVariable_Height);
                        break;
                    case ContextVariableFlags.ContentWidth:
                        builder.Write(OpCode.LoadContextVariable_ContentWidth);
                        break;
                    case ContextVariableFlags.ContentHeight:
                        builder.Write(OpCode.LoadContextVariable_ContentHeight);
                        break;
                    case ContextVariableFlags.Time:
                        builder.Write(OpCode.LoadContextVariable_Time);
                        break;
                    case ContextVariableFlags.CursorPosition:
                        builder.Write(OpCode.LoadContextVariable_CursorPosition);
                        break;
                    default:
                        return Result.Failure($"Unimplemented context variable load {expression->LoadContextVariable.Variable}");
                }

                // ORing the flag records that the program reads this variable; repeated loads of
                // the same variable set it once.
                builder.ContextDependencies |= expression->LoadContextVariable.Variable;
                // The pushed size comes from the node's value type, so the parser's typing of each
                // context variable decides the stack count.
                var size = SizeOfType(expression->ValueType);
                builder.PushStackSpace(size);
            } break;

            case StyleSheet.Parser.ExpressionType.LoadStyleVariable:
            {
                // Any style variable load marks the whole program as depending on style variables.
                builder.DependsOnStyleVariables = true;
                // The location is taken before the opcode is written, so it points at the opcode
                // itself. Write_ProgramCopy reproduces this by subtracting 4 after writing the
                // opcode.
                builder.AddVariableReadLocation(expression->LoadStyleVariable.Name, (int)builder.BuildBuffer.Position);
                switch (expression->ValueType)
                {
                    case StyleVariableDataType.Float:
                        builder.Write(OpCode.LoadStyleVariable_Float);
                        break;
                    case StyleVariableDataType.Int:
                        builder.Write(OpCode.LoadStyleVariable_Int);
                        break;
                    case StyleVariableDataType.Bool:
                        builder.Write(OpCode.LoadStyleVariable_Bool);
                        break;
                    case StyleVariableDataType.Color:
                        builder.Write(OpCode.LoadStyleVariable_Color);
                        break;
                    case StyleVariableDataType.Vector2:
                        builder.Write(OpCode.LoadStyleVariable_Vector2);
                        break;
                    case StyleVariableDataType.Vector3:
                        builder.Write(OpCode.LoadStyleVariable_Vector3);
                        break;
                    case StyleVariableDataType.Vector4:
                        builder.Write(OpCode.LoadStyleVariable_Vector4);
                        break;
                    default:
                        return Result.Failure($"Unimplemented style variable load {expression->ValueType}");
                }
                // Owner and id follow the opcode in that order, matching the two int reads in
                // Write_ProgramCopy.
                builder.Write(expression->LoadStyleVariable.Owner);
                builder.Write(expression->LoadStyleVariable.Id);
                var size = SizeOfType(expression->ValueType);
                builder.PushStackSpace(size);
            } break;

            case StyleSheet.Parser.ExpressionType.Cast:
            {
                switch (expression->ValueType)
                {
                    // Only casts to float compile. The operand is written; a float operand then
                    // needs nothing, and an int operand gets Cast_Int_To_Float. Both are 4 bytes,
                    // so the stack count is unchanged.
                    case StyleVariableDataType.Float:
                    {
                        if (!(nested = WriteExpression(ref builder, expression->Cast.Operand)).Succeeded) return nested;
                        switch (expression->Cast.Operand->ValueType)
                        {
                            case StyleVariableDataType.Float: break; // no op
                            case StyleVariableDataType.Int:
                                builder.Write(OpCode.Cast_Int_To_Float);
                                break;
                            case StyleVariableDataType.Bool:
                                return Result.Failure("Cast bool to float is not supported");
                            case StyleVariableDataType.Color:
                                return Result.Failure("Cast color to float is not supported");
                            case StyleVariableDataType.Vector2:
                                return Result.Failure("Cast Vector2 to float is not supported");
                            case StyleVariableDataType.Vector3:
                                return Result.Failure("Cast Vector3 to float is not supported");
                            case StyleVariableDataType.Vector4:
                                return Result.Failure("Cast Vector4 to float is not supported");
                            default:
                                return Result.Failure($"Unimplemented cast from {expression->Cast.Operand->ValueType} to float");
                        }
                    } break;
                    // The other target types fail before any instruction is written for this node.
                    case StyleVariableDataType.Int:
                    {
                        return Result.Failure($"Cast to int is not supported");
                    }
                    case StyleVariableDataType.Bool:
                    {
                        return Result.Failure($"Cast to bool is not supported");
                    }
                    case StyleVariableDataType.Color:
                    {
                        return Result.Failure($"Cast to color is not supported");
                    }
                    case StyleVariableDataType.Vector2:
                    {
                        return Result.Failure($"Cast to Vector2 is not supported");
                    }
                    case StyleVariableDataType.Vector3:
                    {
                        return Result.Failure($"Cast to Vector3 is not supported");
                    }
                    case StyleVariableDataType.Vector4:
                    {
                        return Result.Failure($"Cast to Vector4 is not supported");
                    }
                    default:
                        return Result.Failure($"Unimplemented cast to {expression->ValueType}");
                }
            } break;

            // Vector constructors emit no opcode of their own. The components are written in X, Y
            // order and their 4-byte pushes sit side by side; for example, two floats give 8
            // bytes, the size of a Vector2. The stack count is already correct from the children's
            // pushes.
            case StyleSheet.Parser.ExpressionType.MakeVec2:
            {
                if (!(nested = WriteExpression(ref builder, expression->MakeVec2.X)).Succeeded) return nested;
                if (!(nested = WriteExpression(ref builder, expression->MakeVec2.Y)).Succeeded) return nested;
            } break;
            case StyleSheet.Parser.ExpressionType.MakeVec3:
            {
                if (!(nested = WriteExpression(ref builder, expression->MakeVec3.X)).Succeeded) return nested;
                if (!(nested = WriteExpression(ref builder, expression->MakeVec3.Y)).Succeeded) return nested;
                if (!(nested = WriteExpression(ref builder, expression->MakeVec3.Z)).Succeeded) return nested;
            } break;
            case StyleSheet.Parser.ExpressionType.MakeVec4:
            {
                if (!(nested = WriteExpression(ref builder, expression->MakeVec4.X)).Succeeded) return nested;
                if (!(nested = WriteExpression(ref builder, expression->MakeVec4.Y)).Succeeded) return nested;
                if (!(nested = WriteExpression(ref builder, expression->MakeVec4.Z)).Succeeded) return nested;
                if (!(nested = WriteExpression(ref builder, expression->MakeVec4.W)).Succeeded) return nested;
            } break;
            // A color is built the same way, from R, G, B and A pushed in that order; no opcode
            // converts them.
            case StyleSheet.Parser.ExpressionType.MakeColor:
            {
                if (!(nested = WriteExpression(ref builder, expression->MakeColor.R)).Succeeded) return nested;
                if (!(nested = WriteExpression(ref builder, expression->MakeColor.G)).Succeeded) return nested;
                if (!(nested = WriteExpression(ref builder, expression->MakeColor.B)).Succeeded) return nested;
                if (!(nested = WriteExpression(ref builder, expression->MakeColor.A)).Succeeded) return nested;
            } break;

            case StyleSheet.Parser.ExpressionType.MakeVec4FromSingleFloat:
            {
                if (!(nested = WriteExpression(ref builder, expression->MakeVecFromSingleFloat.Value)).Succeeded) return nested;
                builder.Write(OpCode.MakeVec4FromSingleFloat);
                // The float child pushed 4 bytes and the result is a 16-byte Vector4, so 12 more
                // are added.
                builder.PushStackSpace(sizeof(Vector4) - 4);
            } break;

            case StyleSheet.Parser.ExpressionType.Swizzle:
            {
                if (!(nested = WriteExpression(ref builder, expression->Swizzle.Value)).Succeeded) return nested;
                // Write_ProgramCopy reads the three operands written after this opcode back as
                // ints.
                builder.Write(OpCode.Swizzle);
                builder.Write(expression->Swizzle.SourceComponentCount);
                builder.Write(expression->Swizzle.ComponentCount);
                builder.Write(expression->Swizzle.Components);

                // The source value is popped at its full width and the result is pushed at its
                // own. For example, taking two components of a Vector4 pops 16 and pushes 8.
                if (!builder.PopStackSpace(SizeOfComponentCount(expression->Swizzle.SourceComponentCount)))
                {
                    return Result.Failure("Stack underflow");
                }
                builder.PushStackSpace(SizeOfComponentCount(expression->Swizzle.ComponentCount));
            } break;

            // Packing leaves a 4-byte value. Float and int sources are already 4 bytes, so only
            // wider sources pop the difference; for example, a Vector2 pops 8 minus 4.
            case StyleSheet.Parser.ExpressionType.ColorPack4To1:
            {
                if (!(nested = WriteExpression(ref builder, expression->ColorPack4To1.Value)).Succeeded) return nested;
                switch (expression->ColorPack4To1.Value->ValueType)
                {
                    case StyleVariableDataType.Float:
                    {
                        builder.Write(OpCode.ColorPackFloatToUInt8);
                    } break;
                    case StyleVariableDataType.Int:
                    {
                        builder.Write(OpCode.ColorPackIntToUInt8);
                    } break;
                    case StyleVariableDataType.Bool:
                    {
                        return Result.Failure("ColorPack4To1 from bool is not supported");
                    }
                    case StyleVariableDataType.Color:
                    {
                        builder.Write(OpCode.ColorPackColorToUInt);
                        // Color packs pop sizeof(PgColor) minus 4, keeping one 4-byte slot for the
                        // packed value.
                        builder.PopStackSpace(sizeof(PgColor) - 4);
                    } break;
                    case StyleVariableDataType.Vector2:
                    {
                        builder.Write(OpCode.ColorPackVector2ToUInt16);
                        builder.PopStackSpace(sizeof(Vector2) - 4);
                    } break;
                    case StyleVariableDataType.Vector3:
                    {
                        builder.Write(OpCode.ColorPackVector3ToUInt24);
                        builder.PopStackSpace(sizeof(Vector3) - 4);
                    } break;
                    case StyleVariableDataType.Vector4:
                    {
                        builder.Write(OpCode.ColorPackVector4ToUInt);
                        builder.PopStackSpace(sizeof(Vector4) - 4);
                    } break;
                    default:
                        return Result.Failure($"Unimplemented ColorPack4To1 from {expression->ColorPack4To1.Value->ValueType}");
                }
            } break;

            // Int arguments are cast to float right after each one is written, while it is still
            // on top of the stack.
            case StyleSheet.Parser.ExpressionType.MathFunction:
            {
                switch (expression->MathFunction.Type)
                {
                    // Cos and Sin replace one 4-byte value with another, so the stack count does
                    // not change.
                    case StyleSheet.Parser.ExpressionNode.Data_MathFunction.MathFunctionType.Cos:
                    {
                        if (!(nested = WriteExpression(ref builder, expression->MathFunction.Arg1)).Succeeded) return nested;
                        if (expression->MathFunction.Arg1->ValueType == StyleVariableDataType.Int)
                        {
                            builder.Write(OpCode.Cast_Int_To_Float);
                        }
                        builder.Write(OpCode.MathFunction_Cos);
                    } break;
                    case StyleSheet.Parser.ExpressionNode.Data_MathFunction.MathFunctionType.Sin:
                    {
                        if (!(nested = WriteExpression(ref builder, expression->MathFunction.Arg1)).Succeeded) return nested;
                        if (expression->MathFunction.Arg1->ValueType == StyleVariableDataType.Int)
                        {
                            builder.Write(OpCode.Cast_Int_To_Float);
                        }
                        builder.Write(OpCode.MathFunction_Sin);
                    } break;
                    case StyleSheet.Parser.ExpressionNode.Data_MathFunction.MathFunctionType.Max:
                    {
                        if (!(nested = WriteExpression(ref builder, expression->MathFunction.Arg1)).Succeeded) return nested;
                        if (expression->MathFunction.Arg1->ValueType == StyleVariableDataType.Int)
                        {
                            builder.Write(OpCode.Cast_Int_To_Float);
                        }
                        if (!(nested = WriteExpression(ref builder, expression->MathFunction.Arg2)).Succeeded) return nested;
                        if (expression->MathFunction.Arg2->ValueType == StyleVariableDataType.Int)
                        {
                            builder.Write(OpCode.Cast_Int_To_Float);
                        }
                        builder.Write(OpCode.MathFunction_Max);
                        // Two 4-byte arguments become one result, so 4 bytes are popped.
                        builder.PopStackSpace(4);
                    } break;
                    case StyleSheet.Parser.ExpressionNode.Data_MathFunction.MathFunctionType.Min:
                    {
                        if (!(nested = WriteExpression(ref builder, expression->MathFunction.Arg1)).Succeeded) return nested;
                        if (expression->MathFunction.Arg1->ValueType == StyleVariableDataType.Int)
                        {
                            builder.Write(OpCode.Cast_Int_To_Float);
                        }
                        if (!(nested = WriteExpression(ref builder, expression->MathFunction.Arg2)).Succeeded) return nested;
                        if (expression->MathFunction.Arg2->ValueType == StyleVariableDataType.Int)
                        {
                            builder.Write(OpCode.Cast_Int_To_Float);
                        }
                        builder.Write(OpCode.MathFunction_Min);
                        builder.PopStackSpace(4);
                    } break;
                    // Endpoints are cast to float only when the result is Float, so an Int lerp
                    // keeps int endpoints and uses MathFunction_Lerp_Int. The weight, Arg3, is
                    // made a float whenever it is an int.
                    case StyleSheet.Parser.ExpressionNode.Data_MathFunction.MathFunctionType.Lerp:
                    {
                        if (!(nested = WriteExpression(ref builder, expression->MathFunction.Arg1)).Succeeded) return nested;
                        if (expression->ValueType == StyleVariableDataType.Float && 
                            expression->MathFunction.Arg1->ValueType == StyleVariableDataType.Int)
                        {
                            builder.Write(OpCode.Cast_Int_To_Float);
                        }
                        if (!(nested = WriteExpression(ref builder, expression->MathFunction.Arg2)).Succeeded) return nested;
                        if (expression->ValueType == StyleVariableDataType.Float && 
                            expression->MathFunction.Arg2->ValueType == StyleVariableDataType.Int)
                        {
                            builder.Write(OpCode.Cast_Int_To_Float);
                        }
                        if (!(nested = WriteExpression(ref builder, expression->MathFunction.Arg3)).Succeeded) return nested;
                        if (expression->MathFunction.Arg3->ValueType == StyleVariableDataType.Int)
                        {
                            builder.Write(OpCode.Cast_Int_To_Float);
                        }
                        switch (expression->ValueType)
                        {
                            case StyleVariableDataType.Int:
                                builder.Write(OpCode.MathFunction_Lerp_Int);
                                break;
                            case StyleVariableDataType.Float:
                                builder.Write(OpCode.MathFunction_Lerp_Float);
                                break;
                            case StyleVariableDataType.Color:
                                builder.Write(OpCode.MathFunction_Lerp_Color);
                                break;
                            case StyleVariableDataType.Vector2:
                                builder.Write(OpCode.MathFunction_Lerp_Vector2);
                                break;
                            case StyleVariableDataType.Vector3:
                                builder.Write(OpCode.MathFunction_Lerp_Vector3);
                                break;
                            case StyleVariableDataType.Vector4:
                                builder.Write(OpCode.MathFunction_Lerp_Vector4);
                                break;
                            default:
                                return Result.Failure($"Unimplemented lerp value type {expression->ValueType}");
                        }
                        // Both endpoints and the 4-byte weight are consumed and one result
                        // remains. For example, a Vector2 lerp pops 8 + 8 + 4 - 8 = 12 bytes, and
                        // a Float lerp pops 4 + 4 + 4 - 4 = 8.
                        builder.PopStackSpace(
                            SizeOfType(expression->MathFunction.Arg1->ValueType) +
                            SizeOfType(expression->MathFunction.Arg2->ValueType) + 
                            4 - 
                            SizeOfType(expression->ValueType));
                    } break;
                    // The color lerps write both colors and the weight without converting the
                    // colors; only an int weight is cast.
                    case StyleSheet.Parser.ExpressionNode.Data_MathFunction.MathFunctionType.LerpColorRgb:
                    case StyleSheet.Parser.ExpressionNode.Data_MathFunction.MathFunctionType.LerpColorHsv:
                    case StyleSheet.Parser.ExpressionNode.Data_MathFunction.MathFunctionType.LerpColorHsl:
                    case StyleSheet.Parser.ExpressionNode.Data_MathFunction.MathFunctionType.LerpColorHcl:
                    {
                        if (!(nested = WriteExpression(ref builder, expression->MathFunction.Arg1)).Succeeded) return nested;
                        if (!(nested = WriteExpression(ref builder, expression->MathFunction.Arg2)).Succeeded) return nested;
                        if (!(nested = WriteExpression(ref builder, expression->MathFunction.Arg3)).Succeeded) return nested;
                        if (expression->MathFunction.Arg3->ValueType == StyleVariableDataType.Int)
                        {
                            builder.Write(OpCode.Cast_Int_To_Float);
                        }
                        switch (expression->MathFunction.Type)
                        {
                            case StyleSheet.Parser.ExpressionNode.Data_MathFunction.MathFunctionType.LerpColorRgb:
                                builder.Write(OpCode.MathFunction_Lerp_Color);
                                break;
                            case StyleSheet.Parser.ExpressionNode.Data_MathFunction.MathFunctionType.LerpColorHsv:
                                builder.Write(OpCode.MathFunction_Lerp_ColorHsv);
                                break;
                            case StyleSheet.Parser.ExpressionNode.Data_MathFunction.MathFunctionType.LerpColorHsl:
                                builder.Write(OpCode.MathFunction_Lerp_ColorHsl);
                                break;
                            case StyleSheet.Parser.ExpressionNode.Data_MathFunction.MathFunctionType.LerpColorHcl:
                                builder.Write(OpCode.MathFunction_Lerp_ColorHcl);
                                break;
                        }
                        // Two colors and a float weight leave one color, so sizeof(PgColor) plus 4
                        // bytes are popped.
                        builder.PopStackSpace(sizeof(PgColor) + 4);
                    } break;
                    default:
                        return Result.Failure($"Unimplemented math function type {expression->MathFunction.Type}");
                }
            } break;

            default:
                return Result.Failure($"Unimplemented expression type {expression->NodeType}");
        }

        // Success is reached only after every nested write in the chosen case has succeeded.
        return Result.Success();
    }
    /// <summary>float / vector: the float is spread over every component first, as FoldBinary does for constants.</summary>
    static unsafe Result WriteFloatDividedByVector(ref ProgramBuilder builder, StyleSheet.Parser.ExpressionNode* left, StyleSheet.Parser.ExpressionNode* right, int componentCount, OpCode divide)
    {
        // The float numerator is written first, so it sits below the divisor and division keeps
        // its operand order.
        Result nested;
        if (!(nested = WriteExpression(ref builder, left)).Succeeded) return nested;
        // For componentCount 3, the operands written here are 1, 3 and 0, turning the 4-byte float
        // into a 12-byte value.
        builder.Write(OpCode.Swizzle);
        builder.Write(1);
        builder.Write(componentCount);
        builder.Write(0);
        // The swizzle is counted by hand here. The float's 4 bytes were already pushed, so only
        // the extra bytes are added; for example, 16 minus 4 = 12 for four components.
        builder.PushStackSpace(SizeOfComponentCount(componentCount) - 4);
        if (!(nested = WriteExpression(ref builder, right)).Succeeded) return nested;
        // Both operands are now vectors of the same width, so twice that width is popped. The
        // caller's BinaryOp case pushes the result size afterwards.
        if (!builder.PopStackSpace(SizeOfComponentCount(componentCount) * 2))
            return Result.Failure("Stack underflow");
        // The vector-by-vector or color-by-color divide opcode passed in by the caller does the
        // division.
        builder.Write(divide);
        return Result.Success();
    }

    /// <summary>
    /// Maps a component count of 1 to 4 to the bytes those floats occupy: 4, 8, 12 or 16. Other
    /// counts report through PgDebug.NotImplemented and give 0.
    /// </summary>
    public static unsafe int SizeOfComponentCount(int componentCount)
    {
        switch (componentCount)
        {
            case 1: return 4;
            case 2: return sizeof(Vector2);
            case 3: return sizeof(Vector3);
            case 4: return sizeof(Vector4);
            default:
                PgDebug.NotImplemented($"Component count {componentCount}.");
                return 0;
        }
    }

    /// <summary>
    /// Runs a program into a default-initialised T by handing its address and sizeof(T) to the
    /// byte-pointer overload, so any bytes that overload does not write stay zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe T EvaluateProgram<T>(ref ProgramExecutionContext ctx, ref StyleProgram program) where T : unmanaged
    {
        T result = default;
        EvaluateProgram(ref ctx, ref program, (byte*)&result, sizeof(T));
        return result;
    }

    /// <summary>
    /// Reads one unmanaged value at the run context's instruction pointer and moves the pointer
    /// past it, so successive calls read consecutive inline operands.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization | MethodImplOptions.AggressiveInlining)]
    public static unsafe T ReadProgram<T>(ref ProgramRunContext ctx) where T : unmanaged
    {
        var value = *(T*)ctx.Ip;
        ctx.Ip += sizeof(T);
        return value;
    }
    /// <summary>
    /// The same read over a raw pointer, for walking a program's bytes outside a run, as
    /// Write_ProgramCopy does.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization | MethodImplOptions.AggressiveInlining)]
    public static unsafe T ReadProgram<T>(ref byte* ip, byte* end) where T : unmanaged
    {
        var value = *(T*)ip;
        ip += sizeof(T);
        return value;
    }
    /// <summary>
    /// Writes a value at the current stack top and raises StackTop by its size. Pushes and pops
    /// must be paired by size; for example, pushing a Vector2 (8 bytes) and then popping a float
    /// reads back the Vector2's Y component.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization | MethodImplOptions.AggressiveInlining)]
    public static unsafe void Push<T>(ref ProgramRunContext ctx, T value) where T : unmanaged
    {
        *(T*)(ctx.Stack + ctx.StackTop) = value;
        ctx.StackTop += sizeof(T);
    }
    [MethodImpl(MethodImplOptions.AggressiveOptimization | MethodImplOptions.AggressiveInlining)]
    public static unsafe T Pop<T>(ref ProgramRunContext ctx) where T : unmanaged
    {
        // StackTop is lowered first so the read covers the most recently pushed bytes. Popping a
        // struct therefore returns values in push order, with the earliest at its lowest field.
        ctx.StackTop -= sizeof(T);
        return *(T*)(ctx.Stack + ctx.StackTop);
    }

    /// <summary>
    /// The structs below give the stack layout of several operands popped as one unit, with the
    /// earliest push at offset 0. Each size is the sum of its fields; here 4 + 4 + 4 = 12, matching
    /// the two endpoints and weight that the Float lerp case pushes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 12)]
    public struct Float_Float_Float
    {
        [FieldOffset(0)] public float A;
        [FieldOffset(4)] public float B;
        [FieldOffset(8)] public float Float;
    }
    /// <summary>
    /// Matches an Int lerp as compiled: the endpoints stay ints because casts apply only to Float
    /// results, and the weight is a float.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 12)]
    public struct Int_Int_Float
    {
        [FieldOffset(0)] public int A;
        [FieldOffset(4)] public int B;
        [FieldOffset(8)] public float Float;
    }
    /// <summary>
    /// Two colors at offsets 0 and 16 and the weight at 32, 36 bytes in all, matching the two
    /// colors and float that the color lerps push.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 36)]
    public struct Color_Color_Float
    {
        [FieldOffset(0)] public PgColor A;
        [FieldOffset(16)] public PgColor B;
        [FieldOffset(32)] public float Float;
    }
    /// <summary>
    /// A Vector2 below a float, the order into which both Vector2-and-float orderings are compiled
    /// for multiplication: 8 + 4 = 12 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 12)]
    public struct Vector2_Float
    {
        [FieldOffset(0)] public Vector2 Vec2;
        [FieldOffset(8)] public float Float;
    }
    /// <summary>
    /// Two Vector2 endpoints and a weight, 8 + 8 + 4 = 20 bytes, the shape a Vector2 lerp pushes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 20)]
    public struct Vector2_Vector2_Float
    {
        [FieldOffset(0)] public Vector2 A;
        [FieldOffset(8)] public Vector2 B;
        [FieldOffset(16)] public float Float;
    }
    /// <summary>
    /// A Vector3 then a float, 12 + 4 = 16 bytes, matching the operand order for vector-times-float
    /// and vector-divided-by-float.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct Vector3_Float
    {
        [FieldOffset(0)] public Vector3 Vec3;
        [FieldOffset(12)] public float Float;
    }
    /// <summary>
    /// Two Vector3 values and a float, 12 + 12 + 4 = 28 bytes, the shape a Vector3 lerp pushes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    public struct Vector3_Vector3_Float
    {
        [FieldOffset(0)] public Vector3 A;
        [FieldOffset(12)] public Vector3 B;
        [FieldOffset(24)] public float Float;
    }
    /// <summary>
    /// A Vector4 then a float at offset 16, 20 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 20)]
    public struct Vector4_Float
    {
        [FieldOffset(0)] public Vector4 Vec4;
        [FieldOffset(16)] public float Float;
    }
    /// <summary>
    /// Two Vector4 values and a float at 32, 36 bytes, the same size as Color_Color_Float.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 36)]
    public struct Vector4_Vector4_Float
    {
        [FieldOffset(0)] public Vector4 A;
        [FieldOffset(16)] public Vector4 B;
        [FieldOffset(32)] public float Float;
    }
}
}
