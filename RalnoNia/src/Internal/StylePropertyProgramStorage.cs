/*
 * Stores compiled style programs with their result types, keeping at most one entry per single
 * property flag, because SetSingleProgram replaces a matching entry instead of adding another.
 * SetProgram and ClearProgram split a multi-flag mask into single bits. The first bit takes
 * ownership of the caller's program; every later bit gets its own copy. UpdateRuntimeValues runs
 * each program and converts the result to the property's value type. SetValue then writes it to a
 * modifier slot or to both values of the style. CopyProgramsToComposite and FreeMemory give each
 * entry separately owned program memory.
 */
using System;
using System.Numerics;
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public unsafe partial struct StylePropertyProgramStorage
{
    // --- Program storage/commands ---

    public void SetProgram(StyleFlags properties, StyleVariableDataType expressionType, ref StyleProgram program, AllocationContext allocationContext)
    {
        // Records whether the caller's program has already been handed to an entry; it also
        // decides whether the caller's reference is cleared at the end.
        bool set = false;

        StyleFlags remainingProperties = properties;
        while (remainingProperties != StyleFlags.None)
        {
            // Two's-complement trick that isolates the lowest set bit: for remaining = 0b1100, the
            // negation ends in ...0100, so flag = 0b0100.
            StyleFlags flag = remainingProperties & (StyleFlags)(0 - (ulong)remainingProperties);
            
            StyleProgram programToSet;
            // Only the first flag receives the original program; each later flag gets a copy, so
            // every stored entry can free its own program without touching another.
            if (set)
                programToSet = program.CreateCopy(allocationContext);
            else
            {
                programToSet = program;
                set = true;
            }
            SetSingleProgram(flag, expressionType, programToSet, allocationContext);
            
            // Drops the handled bit, e.g. 0b1100 becomes 0b1000 for the next pass.
            remainingProperties &= ~flag;
        }
        
        // With at least one flag, ownership has moved into the list, so the caller's reference is
        // reset; with an empty mask the caller keeps its program.
        if (set)
            program = default;
    }

    /// <summary>
    /// Compares with ==, so property must be a single flag; the entry takes ownership of program.
    /// </summary>
    public void SetSingleProgram(StyleFlags property, StyleVariableDataType expressionType, StyleProgram program, AllocationContext allocationContext)
    {
        // The list is created lazily on the first stored program.
        if (!Items.IsAllocated)
            Items = ArenaList<StylePropertyProgram>.Create(allocationContext);

        foreach (var item in Items)
        {
            if (item->Property == property)
            {
                // The old program is freed before the entry is overwritten in place, so the entry
                // keeps its position in the list.
                item->FreeMemory(allocationContext);
                *item = new StylePropertyProgram
                {
                    Property = property,
                    ExpressionType = expressionType,
                    Program = program,
                };
                return;
            }
        }

        *Items.Add() = new StylePropertyProgram
        {
            Property = property,
            ExpressionType = expressionType,
            Program = program,
        };
    }

    /// <summary>
    /// Returns true if at least one entry was removed; it returns false when the list was never
    /// allocated or no flag matched.
    /// </summary>
    public bool ClearProgram(StyleFlags properties, AllocationContext allocationContext)
    {
        if (!Items.IsAllocated)
            return false;

        bool changed = false;
        
        StyleFlags remainingProperties = properties;
        while (remainingProperties != StyleFlags.None)
        {
            // Same lowest-bit split as SetProgram.
            StyleFlags flag = remainingProperties & (StyleFlags)(0 - (ulong)remainingProperties);

            for (int i = 0; i < Items.Count; i++)
            {
                StylePropertyProgram* item = Items.GetPtr(i);
                if (item->Property == flag)
                {
                    // The program is freed while the pointer still refers to this entry, and only
                    // then is the entry removed.
                    item->FreeMemory(allocationContext);
                    Items.RemoveAt(i);
                    changed = true;
                    // Since a property has at most one entry, the search stops at the first match
                    // and never continues past a removal.
                    break;
                }
            }

            remainingProperties &= ~flag;
        }

        return changed;
    }

    // --- Composite ---
    
    public void PatchVariableReads(StyleSheet styleSheet, GuiStyleData* style, ConditionalStyleModifier modifier)
    {
        // Each program is patched with the context variables forbidden for its property, and gets
        // the style's issue context and the property for reporting.
        if (!Items.IsAllocated)
            return;
        foreach (var programValue in Items)
            programValue->Program.PatchVariableReads(styleSheet, style, modifier, GetDisallowedContextDependencies(programValue->Property), style->IssueContext, programValue->Property);
    }

    /// <summary>
    /// Evaluates every stored program in list order; a null modifier makes SetValue write into the
    /// style's own values instead of a modifier slot.
    /// </summary>
    public void UpdateRuntimeValues(ref ProgramExecutionContext programContext, GuiStyleData* style, ConditionalStyleModifierData* modifier)
    {
        if (!Items.IsAllocated)
            return;
        foreach (var item in Items)
            ApplyProgramValue(item, ref programContext, style, modifier);
    }

    public void CopyProgramsToComposite(ref StylePropertyProgramStorage otherPrograms, AllocationContext allocationContext)
    {
        if (!Items.IsAllocated)
            return;
        
        foreach (StylePropertyProgram* program in Items)
        {
            // A copy is needed because otherPrograms owns and frees its entries on its own; any
            // entry there for the same property is freed and replaced.
            StylePropertyProgram copy = program->CreateCopy(allocationContext);
            otherPrograms.SetSingleProgram(copy.Property, copy.ExpressionType, copy.Program, allocationContext);
        }
    }

    public void FreeMemory(AllocationContext allocationContext)
    {
        if (!Items.IsAllocated)
            return;

        // Each program's memory is released before the list that holds the entries is disposed.
        foreach (StylePropertyProgram* value in Items)
            value->FreeMemory(allocationContext);
        Items.Dispose();
        // Items is reset to default so the storage no longer holds the disposed list.
        Items = default;
    }

    // --- Static helpers ---

    public static ContextVariableFlags GetDisallowedContextDependencies(StyleFlags property)
    {
        // Any property in LayoutProperties may not read the width, height or content-size context
        // variables; every other property has no such limit.
        if ((property & StyleFlags.LayoutProperties) != 0)
            return ContextVariableFlags.Width | ContextVariableFlags.Height | ContextVariableFlags.ContentWidth | ContextVariableFlags.ContentHeight;
        return ContextVariableFlags.None;
    }
    
    public static void ApplyProgramValue(StylePropertyProgram* item, ref ProgramExecutionContext programContext, GuiStyleData* style, ConditionalStyleModifierData* modifier)
    {
        // Dispatches on the single property flag to the evaluator for that property's value type;
        // the result is written through SetValue.
        switch (item->Property)
        {
            case StyleFlags.ZIndex:                     SetValue(style, modifier, item->Property, EvaluateInt(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.FontSize:                   SetValue(style, modifier, item->Property, EvaluateFloat(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.TextColor:                  SetValue(style, modifier, item->Property, EvaluateColor(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.BlendColor:                 SetValue(style, modifier, item->Property, EvaluateColor(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.TextAlign:                  SetValue(style, modifier, item->Property, EvaluateVector2(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.TextOffset:                 SetValue(style, modifier, item->Property, EvaluateVector2(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.LineHeight:                 SetValue(style, modifier, item->Property, EvaluateFloat(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.Translate:                  SetValue(style, modifier, item->Property, EvaluateVector2(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.Scale:                      SetValue(style, modifier, item->Property, EvaluateVector2(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.ScalePivot:                 SetValue(style, modifier, item->Property, EvaluateVector2(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.Rotation:                   SetValue(style, modifier, item->Property, EvaluateFloat(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.RotationPivot:              SetValue(style, modifier, item->Property, EvaluateVector2(ref programContext, ref item->Program, item->ExpressionType)); break;
            // A true result enables ClipIfContentOverflow; false turns clipping off.
            case StyleFlags.ClipContent:                SetValue(style, modifier, item->Property, (EvaluateBool(ref programContext, ref item->Program, item->ExpressionType) ? ClipContentMode.ClipIfContentOverflow : ClipContentMode.None)); break;
            case StyleFlags.Width:                      SetValue(style, modifier, item->Property, EvaluateSize(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.Height:                     SetValue(style, modifier, item->Property, EvaluateSize(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.MinWidth:                   SetValue(style, modifier, item->Property, EvaluateSize(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.MinHeight:                  SetValue(style, modifier, item->Property, EvaluateSize(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.MaxWidth:                   SetValue(style, modifier, item->Property, EvaluateSize(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.MaxHeight:                  SetValue(style, modifier, item->Property, EvaluateSize(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.GapX:                       SetValue(style, modifier, item->Property, EvaluateGap(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.GapY:                       SetValue(style, modifier, item->Property, EvaluateGap(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.MarginLeft:                 SetValue(style, modifier, item->Property, EvaluateMargin(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.MarginRight:                SetValue(style, modifier, item->Property, EvaluateMargin(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.MarginTop:                  SetValue(style, modifier, item->Property, EvaluateMargin(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.MarginBottom:               SetValue(style, modifier, item->Property, EvaluateMargin(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.PaddingLeft:                SetValue(style, modifier, item->Property, EvaluatePadding(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.PaddingRight:               SetValue(style, modifier, item->Property, EvaluatePadding(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.PaddingTop:                 SetValue(style, modifier, item->Property, EvaluatePadding(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.PaddingBottom:              SetValue(style, modifier, item->Property, EvaluatePadding(ref programContext, ref item->Program, item->ExpressionType)); break;
            // Negative results are clamped before the uint cast: -3 gives 0 and 5 gives 5u.
            case StyleFlags.Wrap:                       SetValue(style, modifier, item->Property, (uint)PgMath.Max(0, EvaluateInt(ref programContext, ref item->Program, item->ExpressionType))); break;
            case StyleFlags.ContentOffsetX:             SetValue(style, modifier, item->Property, EvaluateOffset(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.ContentOffsetY:             SetValue(style, modifier, item->Property, EvaluateOffset(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.ContentAlignX:              SetValue(style, modifier, item->Property, EvaluateFloat(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.ContentAlignY:              SetValue(style, modifier, item->Property, EvaluateFloat(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.BackgroundColor:            SetValue(style, modifier, item->Property, EvaluateColor(ref programContext, ref item->Program, item->ExpressionType)); break;
            case StyleFlags.ContentPercentage:          SetValue(style, modifier, item->Property, EvaluateFloat(ref programContext, ref item->Program, item->ExpressionType)); break;
            default:
                // A property with no case is reported as not implemented, and no value is written.
                PgDebug.NotImplemented($"Dynamic property program for {item->Property}.");
                break;
        }
    }

    public static float EvaluateFloat(ref ProgramExecutionContext programContext, ref StyleProgram program, StyleVariableDataType expressionType)
    {
        // An Int expression runs as int and is widened, so 3 becomes 3f; any other type, including
        // INVALID, runs as float.
        return expressionType switch
        {
            StyleVariableDataType.Int       => Instructions.EvaluateProgram<int>(ref programContext, ref program),
            _                               => Instructions.EvaluateProgram<float>(ref programContext, ref program),
        };
    }
    
    public static int EvaluateInt(ref ProgramExecutionContext programContext, ref StyleProgram program, StyleVariableDataType expressionType)
    {
        // A Float result is truncated toward zero by the cast: 2.7 gives 2 and -2.7 gives -2.
        return expressionType switch
        {
            StyleVariableDataType.Float     => (int)Instructions.EvaluateProgram<float>(ref programContext, ref program),
            _                               => Instructions.EvaluateProgram<int>(ref programContext, ref program),
        };
    }

    public static bool EvaluateBool(ref ProgramExecutionContext programContext, ref StyleProgram program, StyleVariableDataType expressionType)
    {
        // expressionType is ignored; the program always runs as bool.
        return Instructions.EvaluateProgram<bool>(ref programContext, ref program);
    }

    public static Vector2 EvaluateVector2(ref ProgramExecutionContext programContext, ref StyleProgram program, StyleVariableDataType expressionType)
    {
        // A scalar result fills both components: an Int 7 gives (7, 7), and a float does the same;
        // only a Vector2 expression is taken as is.
        return expressionType switch
        {
            StyleVariableDataType.Int       => new Vector2((int)Instructions.EvaluateProgram<int>(ref programContext, ref program)),
            StyleVariableDataType.Vector2   => Instructions.EvaluateProgram<Vector2>(ref programContext, ref program),
            _                               => new Vector2(Instructions.EvaluateProgram<float>(ref programContext, ref program)),
        };
    }

    public static PgColor EvaluateColor(ref ProgramExecutionContext programContext, ref StyleProgram program, StyleVariableDataType expressionType)
    {
        // Vector3 gets alpha 1; for any type other than Color, Vector3 or Vector4, the program is
        // not run and the default PgColor is returned.
        return expressionType switch
        {
            StyleVariableDataType.Color     => Instructions.EvaluateProgram<PgColor>(ref programContext, ref program),
            StyleVariableDataType.Vector3   => new PgColor(Instructions.EvaluateProgram<Vector3>(ref programContext, ref program), 1f),
            StyleVariableDataType.Vector4   => new PgColor(Instructions.EvaluateProgram<Vector4>(ref programContext, ref program)),
            _                               => default,
        };
    }

    public static Size EvaluateSize(ref ProgramExecutionContext programContext, ref StyleProgram program, StyleVariableDataType expressionType)
    {
        // The value goes through EvaluateFloat, so an Int 12 yields Size { Pixels, 12 }; program
        // results are never given another size mode.
        float value = EvaluateFloat(ref programContext, ref program, expressionType);
        return new Size { Type = SizeMode.Pixels, Value = value };
    }

    public static Margin EvaluateMargin(ref ProgramExecutionContext programContext, ref StyleProgram program, StyleVariableDataType expressionType)
    {
        // Same float path as EvaluateSize; the result is always a pixel margin.
        float value = EvaluateFloat(ref programContext, ref program, expressionType);
        return new Margin { Type = MarginMode.Pixels, Value = value };
    }

    public static Padding EvaluatePadding(ref ProgramExecutionContext programContext, ref StyleProgram program, StyleVariableDataType expressionType)
    {
        // Same float path; the result is always a pixel padding.
        float value = EvaluateFloat(ref programContext, ref program, expressionType);
        return new Padding { Type = PaddingMode.Pixels, Value = value };
    }

    public static Gap EvaluateGap(ref ProgramExecutionContext programContext, ref StyleProgram program, StyleVariableDataType expressionType)
    {
        // Same float path; the result is always a pixel gap.
        float value = EvaluateFloat(ref programContext, ref program, expressionType);
        return new Gap { Type = GapMode.Pixels, Value = value };
    }

    public static Offset EvaluateOffset(ref ProgramExecutionContext programContext, ref StyleProgram program, StyleVariableDataType expressionType)
    {
        // Same float path; the result is always a pixel offset.
        float value = EvaluateFloat(ref programContext, ref program, expressionType);
        return new Offset { Type = OffsetMode.Pixels, Value = value };
    }
    
    public static void SetValue<T>(GuiStyleData* style, ConditionalStyleModifierData* modifier, StyleFlags property, T value) where T : unmanaged
    {
        // For a single-bit flag 1<<n, subtracting one gives the mask of all lower bits, which is
        // what slot lookup takes: flag 8 gives 0b111. Unchecked means a zero property would wrap
        // to ulong.MaxValue.
        ulong bitIndex = unchecked((ulong)property - 1u);
        if (modifier != null)
            modifier->Get_FromLowerBitMask<T>(bitIndex).Value = value;
        else
        {
            ref var valueData = ref style->Values.Get_FromLowerBitMask<T>(bitIndex);
            // Without a modifier, both the base and the runtime value are set, so they agree after
            // evaluation.
            valueData.BaseValue = value;
            valueData.RuntimeValue = value;
        }
    }
}
