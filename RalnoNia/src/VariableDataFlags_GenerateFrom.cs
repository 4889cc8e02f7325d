/*
 * Uses reflection over this class's public static fields to build C# source text. That text has an
 * enum ContextVariableFlags, whose flag for each field is the bit of its first slot, and a class
 * VariableFlagsInfo with slot counts, per-field bit masks and lower-bit masks. Each field takes
 * one slot per started 4 bytes of its size (enums use their underlying type). The method returns a
 * captured StackFrame, the name "VariableFlags_Generated" and the text.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;
using System.Reflection;
namespace RalnoNia;

/// <summary>
/// Dummy type containing all style context variable types in order to generate <see cref="ContextVariableFlags"/>
/// </summary>
public static class VariableDataFlags_GenerateFrom
{
    /// <summary>
    /// The order of these fields sets the bit positions; with five 4-byte floats, Width gets bit 0
    /// and Time gets bit 4.
    /// </summary>
    public static float Width, Height, ContentWidth, ContentHeight, Time;
    
    private static (StackFrame, string, string) GenerateSource()
    {
        var stackFrame = new StackFrame(true);
        var builder = new StringBuilder();
        const int bytesPerSlot = 4;

        builder.AppendLine("public enum ContextVariableFlags : ulong");
        builder.AppendLine("{");

        var index = 0;
        foreach (var fieldInfo in typeof(VariableDataFlags_GenerateFrom).GetFields())
        {
            var fieldType = fieldInfo.FieldType;
            var size = Marshal.SizeOf(fieldType.IsEnum ? Enum.GetUnderlyingType(fieldType) : fieldType);

            // Ceiling division: an 8-byte field takes 2 slots, and so does a 5-byte field.
            var slotCount = size / bytesPerSlot;
            if (size % bytesPerSlot > 0)
                slotCount++;

            builder.AppendLine($"    {fieldInfo.Name} = 1ul << {index},");
            index += slotCount;
        }

        builder.AppendLine("}");
        builder.AppendLine();

        // The index restarts at 0 so this pass gives the same bit positions as the enum pass
        // above.
        index = 0;
        builder.AppendLine($"public class VariableFlagsInfo");
        builder.AppendLine("{");

        builder.AppendLine($"    public const int BytesPerSlot = {bytesPerSlot};");

        foreach (var fieldInfo in typeof(VariableDataFlags_GenerateFrom).GetFields())
        {
            var fieldType = fieldInfo.FieldType;
            var size = Marshal.SizeOf(fieldType.IsEnum ? Enum.GetUnderlyingType(fieldType) : fieldType);
            
            var slotCount = size / bytesPerSlot;
            if (size % bytesPerSlot > 0)
                slotCount++;

            builder.AppendLine($"    public const int {fieldInfo.Name}SlotCount = {slotCount};");
            builder.Append($"    public const ulong {fieldInfo.Name}Bits = ");
            for (var i = 0; i < slotCount; ++i)
            {
                if (i > 0)
                    builder.Append(" | ");
                builder.Append($"1ul << {index + i}");
            }

            builder.AppendLine(";");
            // Covers every bit below the field's first slot; for Time at index 4 this is (1ul <<
            // 4) - 1, binary 1111.
            builder.AppendLine($"    public const ulong {fieldInfo.Name}_MaskLowerBits = (1ul << {index}) - 1;");

            index += slotCount;
        }

        builder.AppendLine("}");

        return (stackFrame, "VariableFlags_Generated", builder.ToString());
    }
}
