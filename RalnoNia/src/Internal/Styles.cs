/*
 * Holds named style entries (effects, shapes and per-property programs) whose name strings,
 * programs and shape arrays are allocated through a caller-supplied AllocationContext. CreateCopy
 * builds new allocations in the given context, and FreeMemory releases them, so each copy must be
 * freed on its own. StyleShape.Update runs its program against the root shape data and recomputes
 * the predicted size only when the program reports a change. A development-time helper reflects
 * over a set of static fields to emit source text: fluent setter methods for GuiStyle and
 * ConditionalStyleModifier, and a ulong flag enum with per-property bit, mask and slot-count
 * constants that those setters reference.
 */
using System;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public unsafe struct StyleEffect
{
    public PgString Name;
    public Effect Effect; 
    public StyleProgram Program;
    
    /// <summary>
    /// Effect is a plain value and needs no release; Program is released only when it holds a
    /// pointer, while Name is always released.
    /// </summary>
    public void FreeMemory(AllocationContext allocationContext)
    {
        Name.FreeMemory(allocationContext);
        if (Program.Ptr != null)
            Program.FreeMemory(allocationContext);
    }

    public StyleEffect CreateCopy(AllocationContext allocationContext) 
    {
        // result starts unassigned, so every field must be set below before it can be returned; a
        // field added to this struct must also be copied here.
        StyleEffect result;
        result.Name = Name.CreateCopy(allocationContext);
        result.Effect = Effect;
        result.Program = Program.CreateCopy(allocationContext);
        return result;
    }
}

public unsafe struct StyleShape
{
    public PgString Name;
    public SdShapeData* RootShape;
    public int ShapeCount;
    public Vector2 Size; // Approximate/predicted size, prior to shape update.
    public StyleProgram Program;
    public SdShapeData* TempShape;
    public int Cached_BaseShapeIndex;
    public bool Cached_SkipWhenUpdating;

    public void FreeMemory(AllocationContext allocationContext)
    {
        Name.FreeMemory(allocationContext);
        if (RootShape != null)
            allocationContext.Free(RootShape);
        if (Program.Ptr != null)
            Program.FreeMemory(allocationContext);
    }

    /// <summary>
    /// Without a program this does nothing and Size keeps its previous prediction.
    /// </summary>
    public void Update(ref ProgramExecutionContext ctx)
    {
        if (Program.Ptr != null)
        {
            // The program writes straight into the root shape data through DataPtr, and
            // DataChanged is cleared first so that only changes made by this run trigger a size
            // recomputation.
            ctx.DataPtr = (byte*)RootShape;
            ctx.DataChanged = false;
            Instructions.EvaluateProgram(ref ctx, ref Program);
            if (ctx.DataChanged)
            {
                Size = RootShape->ComputeSizeApproximation();
            }
        }
    }

    public StyleShape CreateCopy(AllocationContext allocationContext) {
        // Starting from a bitwise copy carries over Size, ShapeCount, TempShape and the cached
        // fields; only Name, Program and RootShape are then replaced with fresh allocations, so
        // TempShape still holds the source's pointer.
        StyleShape result = this;
        result.Name = Name.CreateCopy(allocationContext);
        result.Program = Program.CreateCopy(allocationContext);
        // The new array has ShapeCount entries, matching the count the copy call is given.
        result.RootShape = allocationContext.Alloc<SdShapeData>(ShapeCount);
        var index = 0;
        ShapeStorage.CopyShapeData(RootShape, result.RootShape, ShapeCount, ref index);
        return result;
    }
}

public struct StylePropertyProgram
{
    /// <summary>
    /// Pairs one style property with the expression type and the program that computes its value.
    /// </summary>
    public StyleFlags Property;
    public StyleVariableDataType ExpressionType;
    public StyleProgram Program;
    
    public void FreeMemory(AllocationContext allocationContext)
    {
        Program.FreeMemory(allocationContext);
        // Resetting to default after freeing clears Property and the program pointer, so the entry
        // reads as empty.
        this = default;
    }

    public StylePropertyProgram CreateCopy(AllocationContext allocationContext) 
    {
        StylePropertyProgram result = this;
        result.Program = Program.CreateCopy(allocationContext);
        return result;
    }
}

internal static class Styling_CodeGeneration {
    /// <summary>
    /// Only the names, types and order of these fields are used; the generators read them by
    /// reflection and never read their values. Reordering or inserting a field shifts the bit
    /// positions of every later property.
    /// </summary>
    public static class StyleFlagInfo_GenerateFrom 
    {
        // Visual:
        public static readonly int ZIndex;
        public static readonly PgFont Font;
        public static readonly float FontSize;
        public static readonly PgColor TextColor;
        public static readonly PgColor BlendColor;
        public static readonly Vector2 TextAlign;
        public static readonly Vector2 TextOffset;
        public static readonly float LineHeight;
        public static readonly float LineHeightMul;
        public static readonly Vector2 Translate;
        public static readonly Vector2 Scale;
        public static readonly Vector2 ScalePivot;
        public static readonly float Rotation;
        public static readonly Vector2 RotationPivot;
        public static readonly ClipContentMode ClipContent;

        // Layout:
        public static readonly Size Width;
        public static readonly Size Height;
        public static readonly Size MinWidth;
        public static readonly Size MinHeight;
        public static readonly Size MaxWidth;
        public static readonly Size MaxHeight;
        public static readonly Gap Gap;
        public static readonly Margin MarginLeft;
        public static readonly Margin MarginRight;
        public static readonly Margin MarginTop;
        public static readonly Margin MarginBottom;
        public static readonly Padding PaddingLeft;
        public static readonly Padding PaddingRight;
        public static readonly Padding PaddingTop;
        public static readonly Padding PaddingBottom;
        public static readonly uint Wrap; // uint instead of bool, because bool=false is not the same as Unset=false.
        public static readonly Axis FlowDir;
        public static readonly PositionType PositionType;
        public static readonly RelativePos PosX; // wrapping in struct due to being a union (PixelOffset or Keywords)
        public static readonly RelativePos PosY; // wrapping in struct due to being a union (PixelOffset or Keywords)
        public static readonly Spacing Spacing;

        // Content layout:
        public static readonly float ContentAlignX;
        public static readonly float ContentAlignY;

        /// <summary>
        /// Though not readonly, this field is still public, so GetFields returns it and it gets a
        /// setter and the last flag bits.
        /// </summary>
        public static PgColor BackgroundColor;
    }

    /// <summary>
    /// Returns this method's stack frame, captured with file info, together with the output name
    /// and the generated text.
    /// </summary>
    private static (StackFrame frame, string, string) GenerateSource_GuiStyleExtensions() {
        var currentFrame = new StackFrame(needFileInfo: true);

        // Create the generated style method extensions.
        StringBuilder sb = new();
        foreach (var field in typeof(StyleFlagInfo_GenerateFrom).GetFields())
        {
            // For FontSize of type float this emits "public static GuiStyle FontSize(this GuiStyle
            // style, Single fontsize)", since the type's reflected name is used and the parameter
            // is the whole field name lowercased.
            sb.AppendLine($"        public static GuiStyle {field.Name}(this GuiStyle style, {field.FieldType.Name} {field.Name.ToLower()})");
            sb.AppendLine($"        {{");
                // The _Bits, _MaskLowerBits and _SlotCount constants come from
                // GenerateSource_Enums, so both outputs must be generated from the same field
                // list.
                sb.AppendLine($"            ref var data = ref style.Values.GetOrCreate<{field.FieldType.Name}>(StyleFlags.{field.Name}, StyleFlagInfo.{field.Name}_Bits, StyleFlagInfo.{field.Name}_MaskLowerBits, StyleFlagInfo.{field.Name}_SlotCount, style.StylePtr->AllocationContext);");
                sb.AppendLine($"            data.Value = {field.Name.ToLower()};");
                sb.AppendLine($"            data.RuntimeValue = {field.Name.ToLower()};");
                sb.AppendLine($"            style.IncrementVersion();");
                sb.AppendLine($"            return style;");
            sb.AppendLine($"        }}");
            sb.AppendLine();
        }

        // Conditional setters set only Value, not RuntimeValue, and each is preceded by a blank
        // line instead of followed by one.
        foreach (var field in typeof(StyleFlagInfo_GenerateFrom).GetFields())
        {
            sb.AppendLine();
            sb.AppendLine($"        public static unsafe ConditionalStyleModifier {field.Name}(this ConditionalStyleModifier modifier, {field.FieldType.Name} {field.Name.ToLower()})");
            sb.AppendLine($"        {{");
                sb.AppendLine($"            ref var data = ref modifier.GetOrCreateValue<{field.FieldType.Name}>(StyleFlags.{field.Name}, StyleFlagInfo.{field.Name}_Bits, StyleFlagInfo.{field.Name}_MaskLowerBits, StyleFlagInfo.{field.Name}_SlotCount);");
                sb.AppendLine($"            data.Value = {field.Name.ToLower()};");
                sb.AppendLine($"            modifier.GetOwningStyle()->IncrementVersion();");
                sb.AppendLine($"            return modifier;");
            sb.AppendLine($"        }}");
        }
        return (currentFrame, "GuiStyleExtensions_Generated", sb.ToString());
    }
    
    private static (StackFrame frame, string, string) GenerateSource_Enums() {
        var currentFrame = new StackFrame(needFileInfo: true);
        StringBuilder output = new();

        // First generate the enum itself.
        const int startBit = 0;
        int currentBit = startBit;
        const int bytesPerUnit = 8;
        StringBuilder enumAdditionalInfo = new();
        enumAdditionalInfo.AppendLine($"    public static class StyleFlagInfo");
        enumAdditionalInfo.AppendLine($"    {{");
        enumAdditionalInfo.AppendLine($"        public const int BytesPerSlot = {bytesPerUnit};");
        output.AppendLine("    [Flags]");
        output.AppendLine("    public enum StyleFlags : ulong");
        output.AppendLine("    {"); // NOTE: ClassScopeIndent = 1
        foreach (var field in typeof(StyleFlagInfo_GenerateFrom).GetFields()) {
            // A field with this name would produce a second BytesPerSlot constant, since
            // StyleFlagInfo already emits one above.
            if (field.Name == "BytesPerSlot") { continue; }
            var fieldType = field.FieldType;
            // An enum is measured by its underlying integer type.
            var underlyingType = fieldType.IsEnum ? Enum.GetUnderlyingType(fieldType) : fieldType;
            var bytes = Marshal.SizeOf(underlyingType);
            // Slots are the byte size divided by 8, rounded up: a Vector2 of 8 bytes takes 1 slot,
            // a 4-byte int takes 0 plus 1 for the remainder, and a 12-byte type takes 2.
            var slots = bytes / bytesPerUnit;
            if ((bytes % bytesPerUnit) > 0) slots++;
            // The enum member marks only the first bit of the property's range, while _Bits covers
            // all its slots. For a 2-slot property at bit 5, the member is 1ul << 5, _Bits is 1ul
            // << 5 | 1ul << 6, _MaskLowerBits is (1ul << 5) - 1 = 31, and the next property starts
            // at bit 7.
            output.AppendLine($"        {field.Name} = 1ul << {currentBit},");
            enumAdditionalInfo.AppendLine($"        public const int {field.Name}_SlotCount = {slots};");
            enumAdditionalInfo.Append($"        public const ulong {field.Name}_Bits = ");
            for (var i = 0; i < slots; ++i) {
                if (i > 0) enumAdditionalInfo.Append(" | ");
                enumAdditionalInfo.Append($"1ul << {currentBit + i}");
            }
            enumAdditionalInfo.AppendLine($";");
            enumAdditionalInfo.AppendLine($"        public const ulong {field.Name}_MaskLowerBits = (1ul << {currentBit}) - 1;");
            currentBit += slots;
            // The check runs after advancing, so it panics once the next free bit reaches 63, even
            // if no field remains.
            if (currentBit >= 63) {
                PgDebug.Panic("Not enough flag data, we'll need an extra flag enum");
            }
        }
        // This combination is a fixed list rather than being built from the fields, so every name
        // in it must still be generated above or the emitted enum will not compile.
        output.AppendLine("        LayoutProperties = Width | Height | MinWidth | MinHeight | MaxWidth | MaxHeight | Gap | MarginLeft | MarginRight | MarginTop | MarginBottom | PaddingLeft | PaddingRight | PaddingTop | PaddingBottom | FlowDir | PositionType | PosX | PosY | Spacing | ContentAlignX | ContentAlignY,");
        output.AppendLine("    }");
        output.AppendLine();
        enumAdditionalInfo.AppendLine("    }");
        // The StyleFlagInfo constants class is emitted after the enum's closing brace, in the same
        // output text.
        output.Append(enumAdditionalInfo);
        return (currentFrame, "StyleEnums_Generated", output.ToString());
    }
}
