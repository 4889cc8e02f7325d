/*
 * What a style program runs against: the gui, sheet, style, modifier and node whose variables it
 * reads, and the data it writes into (ProgramExecutionContext); and the interpreter's own state,
 * its instruction pointer and value stack (ProgramRunContext).
 */
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public unsafe struct ProgramExecutionContext
{
    public Gui Gui;
    public StyleSheet StyleSheet;
    public GuiStyleData* Style;
    public ConditionalStyleModifier ConditionalModifier;
    public LayoutNode Node;
    /// <summary>Where StoreDataOffset instructions write (a shape or an effect).</summary>
    public byte* DataPtr;
    /// <summary>Set when a store changed the data at DataPtr.</summary>
    public bool DataChanged;
}

public unsafe struct ProgramRunContext
{
    public byte* Ip;
    public byte* End;
    public byte* Stack;
    public int StackTop;
}

public unsafe partial struct VariableStorage
{
    public struct SetValueCommand
    {
        public StyleVariableData* Dest;
        public StyleSheet.Parser.ExpressionNode.Data_Constant Value;
    }
}
