/*
 * Linking a style program's variable reads: each read names a variable, which is looked up in the
 * modifier, the style and the sheet, in that order; its owner and place in that storage are written
 * into the read instruction, which the interpreter then loads from. The context values a program
 * depends on through the variables it reads are collected the same way.
 */
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

public partial struct StyleProgram
{
    public unsafe void PatchVariableReads(
        StyleSheet styleSheet,
        GuiStyleData* style,
        ConditionalStyleModifier modifier,
        ContextVariableFlags disallowedContextDependencies = ContextVariableFlags.None,
        IssueContext issueContext = default,
        StyleFlags property = StyleFlags.None)
    {
        // Returns without patching anything when there is no code or no recorded read, and in that
        // case RecursiveContextDependencies keeps whatever value it had before.
        if (Ptr == null || AllVariableReads.Ptr == null)
            return;

        for (var i = 0; i < AllVariableReads.Count; i++)
        {
            var read = AllVariableReads[i];
            // Each recorded read holds the byte offset of its load opcode. The two int operands
            // that this loop fills follow directly after that opcode.
            var instruction = Ptr + read.InstructionOffset;
            var owner = StyleVariableSource.VariableMissing;
            var id = 0;
            // A name is looked up in the modifier, then the style, then the sheet. An unresolved
            // name keeps owner VariableMissing and id 0.
            if (TryResolveVariable(styleSheet, style, modifier, read.Name, out var variable, out var source))
            {
                owner = source;
                // The id is the index in the owner's storage plus one, so 0 can mark a missing
                // variable. For example, the third variable of a style (index 2) gets id 3.
                id = IndexInStorage(styleSheet, style, modifier, source, variable) + 1;
                // The expected type is the opcode's distance from LoadStyleVariable_Float added to
                // StyleVariableDataType.Float. The load opcodes and the data types must therefore
                // be declared in the same order.
                var expected = StyleVariableDataType.Float + (*(Instructions.OpCode*)instruction - Instructions.OpCode.LoadStyleVariable_Float);
                // A type mismatch is only a warning: the owner and id are still written below.
                if (variable->Type != expected)
                    Report(issueContext, $"Variable '{read.Name}' is read as {expected}, but it holds a {variable->Type}.");
            }
            else
                Report(issueContext, $"Variable '{read.Name}' is read but never declared; it reads as zero.");

            *(int*)(instruction + sizeof(Instructions.OpCode)) = (int)owner;
            *(int*)(instruction + sizeof(Instructions.OpCode) + sizeof(int)) = id;
        }

        // The result is stored on the program, then checked against the dependencies the caller
        // forbids for this property.
        RecursiveContextDependencies = GetRecursiveContextDependencies(styleSheet, style, modifier);
        var disallowed = RecursiveContextDependencies & disallowedContextDependencies;
        if (disallowed != ContextVariableFlags.None)
            Report(issueContext, $"The program for {property} depends on {disallowed}, which it may not read.");
    }

    /// <summary>
    /// ORs this program's own ContextDependencies with those of every resolvable variable it reads,
    /// recursing into each variable's program. visitedVariables collects the variable pointers
    /// already walked, so a variable read along several paths, or a cycle of variables reading each
    /// other, is walked only once. Names that do not resolve are skipped.
    /// </summary>
    public unsafe ContextVariableFlags GetRecursiveContextDependencies(
        StyleSheet styleSheet,
        GuiStyleData* style,
        ConditionalStyleModifier modifier,
        ref ScratchList<nint> visitedVariables)
    {
        var result = ContextDependencies;
        if (AllVariableReads.Ptr == null)
            return result;

        for (var i = 0; i < AllVariableReads.Count; i++)
        {
            if (!TryResolveVariable(styleSheet, style, modifier, AllVariableReads[i].Name, out var variable, out _))
                continue;
            // Variables without a program contribute nothing here.
            if (variable->Program.Ptr == null || VisitedContains(ref visitedVariables, (nint)variable))
                continue;
            // The push happens before the recursion, so a variable that is reached again through
            // its own program stops there.
            visitedVariables.Push((nint)variable);
            result |= variable->Program.GetRecursiveContextDependencies(styleSheet, style, modifier, ref visitedVariables);
        }

        return result;
    }

    /// <summary>
    /// Returns the pointer distance from item 0 of the storage that the source names. Any source
    /// other than Modifier or Style is taken as the sheet. The variable must lie inside that
    /// storage.
    /// </summary>
    static unsafe int IndexInStorage(StyleSheet styleSheet, GuiStyleData* style, ConditionalStyleModifier modifier, StyleVariableSource source, StyleVariableData* variable)
    {
        var items = source == StyleVariableSource.Modifier ? modifier.Variables.Items
            : source == StyleVariableSource.Style ? style->Variables.Items
            : styleSheet.DataPtr->Variables.Items;
        return (int)(variable - items.GetPtr(0));
    }

    static unsafe void Report(IssueContext issueContext, string message)
    {
        // Without an issue context, warnings are dropped.
        if (issueContext.Ptr != null)
            issueContext.AddIssue(IssueKind.Warning, message, out _);
    }
}
