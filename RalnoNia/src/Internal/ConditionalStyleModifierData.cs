/*
 * Keeps a conditional style modifier's property programs and its typed per-property modifier
 * slots, both allocated from the modifier's own AllocationContext. Setting a program goes through
 * PropertyPrograms and bumps the owning style's version; clearing bumps it only when something was
 * removed. Slots live in a BitFlagStorage created on first write. FreeMemory releases the text
 * buffer, selector, slots, shapes, variables, programs and effect groups.
 */
using System.Runtime.CompilerServices;
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public unsafe partial struct ConditionalStyleModifierData
{
    public void SetPropertyProgram(StyleFlags property, ref ProgramBuilder builder)
    {
        // The program is stored with type INVALID, so the evaluators use their default branch:
        // float for float-based and vector properties, int for int ones, and a default colour for
        // colour properties.
        StyleProgram program = builder.AllocateFinalProgram(AllocationContext);
        SetPropertyProgram(property, StyleVariableDataType.INVALID, ref program);
    }
    
    public void SetPropertyProgram(StyleFlags property, StyleVariableDataType expressionType, ref StyleProgram program)
    {
        PropertyPrograms.SetProgram(property, expressionType, ref program, AllocationContext);
        // The version goes up on every set, even when an equal program was already stored.
        OwningStyle->IncrementVersion();
    }
    
    public void ClearPropertyProgram(StyleFlags property)
    {
        if (PropertyPrograms.ClearProgram(property, AllocationContext))
            OwningStyle->IncrementVersion();
    }

    public ref ModifierData<T> GetOrCreate<T>(StyleFlags flag, ulong flagBits, ulong lowerBitMask, int bitCount) where T : unmanaged
    {
        // Slot storage is created on the first GetOrCreate, with the arguments 8 and 0.
        if (PropertyData.Ptr == null)
            PropertyData = new BitFlagStorage(8, 0, AllocationContext);

        Flags |= flag;
        var index = PropertyData.GetOrAddSlot(flagBits, lowerBitMask, bitCount);
        // The slot address is reinterpreted as ModifierData<T>, so T has to match the type the
        // slot was made for.
        return ref Unsafe.AsRef<ModifierData<T>>((void*)index);
    }

    public ref ModifierData<T> Get_FromLowerBitMask<T>(ulong lowerBitMask) where T : unmanaged
    {
        var index = PropertyData.GetSlot(lowerBitMask);
        return ref Unsafe.AsRef<ModifierData<T>>((void*)index);
    }

    public void FreeMemory(AllocationContext allocationContext)
    {
        if (Flags.HasFlag(StyleFlags.TextContent))
        {
            // The text buffer is freed through its pointer before PropertyData is disposed,
            // because the slot holding that pointer lives inside PropertyData.
            ref var value = ref Get_FromLowerBitMask<View<char>>(0x7FFFFFFFFFFF);
            if (value.Value.Ptr != null)
            {
                allocationContext.Free(value.Value.Ptr);
                value.Value.Ptr = null;
            }
        }
        Selector.Dispose();
        PropertyData.Dispose();
        Shapes.FreeMemory(allocationContext);
        Variables.FreeMemory(allocationContext);
        PropertyPrograms.FreeMemory(allocationContext);
        EffectGroups.FreeMemory(allocationContext);
    }
}
