/*
 * Holds a style's variables in one arena list keyed by TagId, and finds them by a linear scan that
 * returns the first match. Registration creates the list on first use and refuses a name that is
 * already present. CopyVariablesToComposite merges one style's variables into a composite by name.
 * SetVariables overwrites values for a pass and hands back each variable's previous value, so the
 * caller can put them back afterwards.
 */
using System;
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public unsafe partial struct VariableStorage
{
    public void PatchVariableReads(StyleSheet styleSheet, GuiStyleData* style, ConditionalStyleModifier modifier)
    {
        // Each variable's program resolves its variable reads against this sheet, style and
        // modifier, with no context flags and default values for the last two arguments.
        foreach (StyleVariableData* value in Items)
            value->Program.PatchVariableReads(styleSheet, style, modifier, ContextVariableFlags.None, default, default);
    }

    public bool TryGetVariable(TagId identifier, out StyleVariableData* result)
    {
        // A storage with no registered variables has no list yet, so nothing can be found.
        if (!Items.IsAllocated)
        {
            result = default;
            return false;
        }
        
        foreach (StyleVariableData* value in Items)
        {
            if (value->Name == identifier)
            {
                result = value;
                return true;
            }
        }
        result = default;
        return false;
    }

    public bool TryRegisterVariable(TagId identifier, StyleVariableDataType type, StyleVariableSource owner, AllocationContext allocationContext, out StyleVariableData* variable)
    {
        // A newly created list is empty, so the duplicate check is only needed when the list
        // already exists.
        if (!Items.IsAllocated)
            Items = ArenaList<StyleVariableData>.Create(allocationContext);
        else if (TryGetVariable(identifier, out _))
        {
            variable = null;
            return false;
        }

        variable = Items.AddZeroed();
        variable->Name = identifier;
        variable->Type = type;
        variable->Owner = owner;
        // Id is the count after the add, so the first variable gets Id 1; the checked cast throws
        // if the count exceeds int.MaxValue.
        variable->Id = checked((int)Items.Count);
        return true;
    }

    public void FreeMemory(AllocationContext allocationContext)
    {
        if (Items.IsAllocated)
        {
            foreach (StyleVariableData* item in Items)
                item->FreeMemory(allocationContext);
            Items.Dispose();
        }
    }

    public void CopyVariablesToComposite(ref VariableStorage otherVariables, GuiStyleData* composite)
    {
        if (!Items.IsAllocated)
            return;
        if (!otherVariables.Items.IsAllocated)
            otherVariables.Items = ArenaList<StyleVariableData>.Create(composite->AllocationContext, Items.Count);
        
        foreach (StyleVariableData* item in Items)
        {
            // On a name match with the same type, the target's old program is released and the
            // source's program is copied in. Both values are overwritten. A type mismatch only
            // records an error and leaves the target as it was.
            if (otherVariables.TryGetVariable(item->Name, out StyleVariableData* otherVariable))
            {
                if (otherVariable->Type != item->Type)
                    composite->IssueContext.AddIssue(IssueKind.Error, $"Error when copying variable '{item->Name}' of type '{item->Type}' into composite style for '{TagId.GetString(composite->Id)}'; a variable with that name already existed on the target style, but it had a different type, '{otherVariable->Type}'. The stylesheet parser should detect this case earlier, so if you got this error, something is very wrong.", out _);
                else
                {
                    if (otherVariable->IsProgramControlled)
                        otherVariable->Program.FreeMemory(composite->AllocationContext);
                    if (item->IsProgramControlled)
                        otherVariable->Program = item->Program.CreateCopy(composite->AllocationContext);
                    
                    otherVariable->Value = item->Value;
                    otherVariable->RuntimeValue = item->RuntimeValue;
                }
            }
            else
            {
                // Names the target lacks are appended as copies made on the composite's allocation
                // context.
                var newVariable = item->CreateCopy(composite->AllocationContext);
                otherVariables.Items.Add(newVariable);
            }
        }
    }

    public void SetVariables(Span<StyleVariable> variable, ScratchArena scratch, out View<SetValueCommand> unset)
    {
        ScratchList<SetValueCommand> oldValues = scratch.GetScratchList<SetValueCommand>();
        foreach (ref StyleVariable newVariable in variable)
        {
            foreach (StyleVariableData* item in Items)
            {
                if (item->Name != newVariable.Id)
                    continue;
                
                // The old value is recorded before it is overwritten. Names with no matching
                // variable produce no entry, so unset lists only the variables that actually
                // changed, in input order.
                oldValues.Push(new SetValueCommand
                {
                    Dest = item,
                    Value = item->Value,
                });
                item->SetValueFromConstant(newVariable.Constant);
                break;
            }
        }
        
        unset = oldValues.GetValues();
    }
}
