/*
 * The data half of the stylesheet reader: the text and position it scans, the sheet, style and
 * modifier it writes into, the macros it is expanding, and the error logging that reports each
 * problem with its place (source, line and column) to the stylesheet's issue context.
 */
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

public partial struct StyleSheet
{
    /// <summary>Where a reader stands in its text.</summary>
    public struct BufferedStringReader
    {
        /// <summary>
        /// Pos reads this field, so every read of the reader's position goes through it.
        /// </summary>
        public Reader.Position Pos;
    }

    public unsafe ref partial struct Reader
    {
        /// <summary>
        /// Index is a character offset into Text. The logging code clamps it against Text.Length
        /// before slicing.
        /// </summary>
        public struct Position
        {
            public int Index;
            public int Line;
            public int IndexOfLastLineStart;
        }


        /// <summary>
        /// Chooses where TryGetVariable starts. Modifier searches modifier, style, then sheet.
        /// Style skips the modifier. StyleSheet searches only the sheet.
        /// </summary>
        public enum VariableLookupScope
        {
            Modifier,
            Style,
            StyleSheet,
        }

        /// <summary>
        /// The macros being expanded, innermost last; a copied reader carries the stack with it.
        /// </summary>
        public struct MacroStack
        {
            /// <summary>
            /// Add panics once 32 macros are already on the stack.
            /// </summary>
            public const int Capacity = 32;
            /// <summary>
            /// Macro pointers are stored as longs because a fixed buffer can hold only primitive
            /// types. The indexer casts them back.
            /// </summary>
            fixed long items[Capacity];
            public int Count;

            public void Add(Macro* macro)
            {
                if (Count >= Capacity)
                    PgDebug.Panic("Macro expansion stack overflow.");
                items[Count++] = (long)macro;
            }

            /// <summary>
            /// Popping an empty stack leaves Count at zero instead of going negative.
            /// </summary>
            public void RemoveLast()
            {
                if (Count > 0) Count--;
            }

            /// <summary>
            /// The index is not checked against Count, so callers keep it below Count, as IsInMacro
            /// and GetMacroStackString do.
            /// </summary>
            public Macro* this[int index] => (Macro*)items[index];
        }

        /// <summary>
        /// The text being scanned. Every Position.Index refers into it.
        /// </summary>
        public ReadOnlySpan<char> Text;
        /// <summary>
        /// Printed first in each issue message.
        /// </summary>
        public ReadOnlySpan<char> SourceName;
        public BufferedStringReader Internal;
        public IssueContext IssueContext;
        public int IndexOfCachedSemanticTokenDistance;
        public int CachedSemanticTokenDistance;
        public ScratchArena ScratchArena;
        public AllocationContext AllocationContext;
        public StyleSheet StyleSheet;
        /// <summary>
        /// Null outside a style. The CurrentScope_ helpers dereference it when no modifier is
        /// active, so they need a style or modifier to be set.
        /// </summary>
        public GuiStyleData* CurrentStyle;
        /// <summary>
        /// Counts as active when DataPtr is non-null, and then it takes precedence over
        /// CurrentStyle in every scope helper.
        /// </summary>
        public ConditionalStyleModifier CurrentModifier;
        public MacroStack CurrentMacroStack;
        /// <summary>
        /// Set by LogIssueAtPositionFromTo for Error issues only. This code never clears it.
        /// </summary>
        public bool AnyErrorsLogged;
        /// <summary>Where the expanded macro stands in the file, or -1 outside macros.</summary>
        public int ExtraErrorLoggingIndex;

        public Position Pos => Internal.Pos;

        /// <summary>
        /// Uses &gt;=, so an index past the end also counts as end of file.
        /// </summary>
        public bool IsAtEndOfFile => Pos.Index >= Text.Length;

        /// <summary>
        /// Compares pointers, not names, over at most 32 entries.
        /// </summary>
        public bool IsInMacro(Macro* macro)
        {
            for (int i = 0; i < CurrentMacroStack.Count; i++)
            {
                if (CurrentMacroStack[i] == macro)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Outermost first, joined with " &gt; ". For example, B expanded inside A gives "A &gt;
        /// B". Returns an empty string when no macro is active.
        /// </summary>
        public string GetMacroStackString()
        {
            var builder = new System.Text.StringBuilder();
            for (int i = 0; i < CurrentMacroStack.Count; i++)
            {
                if (i > 0) builder.Append(" > ");
                builder.Append(CurrentMacroStack[i]->Name.AsSpan());
            }

            return builder.ToString();
        }

        /// <summary>
        /// Searches innermost first, so a modifier variable hides a style variable of the same
        /// name, and that hides a sheet one. With scope Style and the name defined in both style
        /// and sheet, the style's variable is returned.
        /// </summary>
        public bool TryGetVariable(TagId name, out StyleVariableData* variable, VariableLookupScope scope)
        {
            if (scope == VariableLookupScope.Modifier && CurrentModifier.DataPtr != null &&
                CurrentModifier.DataPtr->Variables.TryGetVariable(name, out variable))
                return true;
            if (scope != VariableLookupScope.StyleSheet && CurrentStyle != null &&
                CurrentStyle->Variables.TryGetVariable(name, out variable))
                return true;
            if (StyleSheet.DataPtr != null && StyleSheet.DataPtr->Variables.TryGetVariable(name, out variable))
                return true;
            // Also reached when StyleSheet.DataPtr is null, so the caller always gets null with
            // false.
            variable = null;
            return false;
        }

        /// <summary>
        /// Registers in the innermost active scope and tags the variable's source to match. The
        /// final fallback needs StyleSheet.DataPtr to be set.
        /// </summary>
        public bool CurrentScope_TryRegisterVariable(TagId name, StyleVariableDataType type, out StyleVariableData* variable)
        {
            if (CurrentModifier.DataPtr != null)
                return CurrentModifier.DataPtr->Variables.TryRegisterVariable(name, type, StyleVariableSource.Modifier, AllocationContext, out variable);
            if (CurrentStyle != null)
                return CurrentStyle->Variables.TryRegisterVariable(name, type, StyleVariableSource.Style, AllocationContext, out variable);
            return StyleSheet.DataPtr->Variables.TryRegisterVariable(name, type, StyleVariableSource.StyleSheet, AllocationContext, out variable);
        }

        public void CurrentScope_SetPropertyProgram(StyleFlags property, StyleVariableDataType type, ref StyleProgram program)
        {
            if (CurrentModifier.DataPtr != null)
                CurrentModifier.DataPtr->SetPropertyProgram(property, type, ref program);
            else
                CurrentStyle->SetPropertyProgram(property, type, ref program);
        }

        public void CurrentScope_ClearPropertyProgram(StyleFlags property)
        {
            if (CurrentModifier.DataPtr != null)
                CurrentModifier.DataPtr->ClearPropertyProgram(property);
            else
                CurrentStyle->ClearPropertyProgram(property);
        }

        /// <summary>
        /// Modifier shapes are searched before style shapes, so a modifier shape hides a style
        /// shape of the same name. The sheet is not searched.
        /// </summary>
        public StyleShape* FindShape_InCurrentModifierOrStyle(ReadOnlySpan<char> name)
        {
            if (CurrentModifier.DataPtr != null)
            {
                int index = CurrentModifier.DataPtr->Shapes.GetShapeIndex(name);
                if (index >= 0)
                    return CurrentModifier.DataPtr->Shapes.Items.GetPtr(index);
            }

            if (CurrentStyle != null)
            {
                int index = CurrentStyle->Shapes.GetShapeIndex(name);
                if (index >= 0)
                    return CurrentStyle->Shapes.Items.GetPtr(index);
            }

            return null;
        }

        /// <summary>
        /// The suffix is the shape count of the active scope. With two shapes already present, the
        /// result is "anonymous-shape-2".
        /// </summary>
        public string CurrentScope_GetNextAnonymousShapeName()
        {
            int count = CurrentModifier.DataPtr != null
                ? (int)CurrentModifier.DataPtr->Shapes.Items.Count
                : (int)CurrentStyle->Shapes.Items.Count;
            return "anonymous-shape-" + count;
        }

        /// <summary>
        /// Same scheme as shapes, but counts effect groups.
        /// </summary>
        public string CurrentScope_GetNextAnonymousEffectName()
        {
            int count = CurrentModifier.DataPtr != null
                ? (int)CurrentModifier.DataPtr->EffectGroups.Items.Count
                : (int)CurrentStyle->EffectGroups.Items.Count;
            return "anonymous-effect-" + count;
        }

        /// <summary>
        /// These overloads all end in LogIssueAtPositionFromTo. They use kind Error unless a kind
        /// is given, and null details add nothing.
        /// </summary>
        public void LogErrorAtPositionFromTo(string message, Position from, Position to)
            => LogIssueAtPositionFromTo(IssueKind.Error, message, null, from, to);

        public void LogErrorAtPositionFromTo(string message, string? details, Position from, Position to)
            => LogIssueAtPositionFromTo(IssueKind.Error, message, details, from, to);

        public void LogIssueAtPositionFromTo(IssueKind kind, string message, Position from, Position to)
            => LogIssueAtPositionFromTo(kind, message, null, from, to);

        public void LogErrorAtPosition(string message, Position pos)
            => LogIssueAtPositionFromTo(IssueKind.Error, message, null, pos, pos);

        /// <summary>
        /// The default length of 1 marks the single character at the current position.
        /// </summary>
        public void LogErrorAtCurrentPosition(string message, int logLength = 1)
            => LogErrorAtCurrentPosition(message, null, logLength);

        public void LogErrorAtCurrentPosition(string message, string? details, int logLength)
        {
            Position to = Pos;
            // Only Index moves. The location is built from the start position and the span length.
            to.Index += logLength;
            LogIssueAtPositionFromTo(IssueKind.Error, message, details, Pos, to);
        }

        /// <summary>
        /// At Index 10, with offset 2 and length 3, the quoted span covers indexes 12 to 14.
        /// </summary>
        public void LogErrorAtCurrentPositionOffset(string message, int offset, int logLength)
        {
            Position from = Pos;
            from.Index += offset;
            Position to = from;
            to.Index += logLength;
            LogIssueAtPositionFromTo(IssueKind.Error, message, null, from, to);
        }

        public void LogErrorForNextSemanticToken(string message)
        {
            Position from = Pos;
            // The start is shifted by the distance to the next token on a copy of Pos. The end
            // then runs to the next whitespace character or the end of text.
            from.Index += GetDistanceToNextSemanticTokenOrFileEnd();
            Position to = from;
            while (to.Index < Text.Length && !char.IsWhiteSpace(Text[to.Index]))
                to.Index++;
            LogIssueAtPositionFromTo(IssueKind.Error, message, null, from, to);
        }

        public void LogErrorForRestOfStatement(string message)
        {
            Position from = Pos;
            from.Index += GetDistanceToNextSemanticTokenOrFileEnd();
            Position to = from;
            // Stops before the first ';' or newline. A statement that spans lines is marked only
            // up to its first line end.
            while (to.Index < Text.Length && Text[to.Index] != ';' && Text[to.Index] != '\n')
                to.Index++;
            LogIssueAtPositionFromTo(IssueKind.Error, message, null, from, to);
        }

        /// <summary>
        /// Reports "source(line,column): message" with the offending text; inside a macro the place
        /// is the macro's text, and the macro stack is added.
        /// </summary>
        public void LogIssueAtPositionFromTo(IssueKind kind, string message, string? details, Position from, Position to)
        {
            if (kind == IssueKind.Error)
                AnyErrorsLogged = true;
            // A "to" before "from" gives length 0 rather than a negative length.
            LocationInFile location = MakeLocation(from, Math.Max(0, to.Index - from.Index));
            // Clamping keeps the slice inside Text. With from 8, to 20 and Text length 10, the
            // slice is 8..10, and end never falls below start.
            int start = Math.Clamp(from.Index, 0, Text.Length);
            int end = Math.Clamp(to.Index, start, Text.Length);
            var text = new System.Text.StringBuilder();
            // Line and column are printed one-based. StartLine 0 with StartCharacterInLine 4
            // prints "(1,5)".
            text.Append(SourceName).Append('(').Append(location.StartLine + 1).Append(',')
                .Append(location.StartCharacterInLine + 1).Append("): ").Append(message);
            // An empty span, such as one at end of text, adds no quoted text.
            if (end > start)
                text.Append(" At '").Append(Text[start..end]).Append("'.");
            if (details != null)
                text.Append(' ').Append(details);
            if (CurrentMacroStack.Count > 0)
                text.Append(" (in macro expansion '").Append(GetMacroStackString()).Append("')");
            // Sends the issue to the sheet's issue context first, then the reader's own, and
            // finally to Issues.LogError, which is called whatever the kind.
            if (StyleSheet.DataPtr != null && StyleSheet.DataPtr->IssueContext.Ptr != null)
                StyleSheet.DataPtr->IssueContext.AddIssue(kind, text.ToString(), out _);
            else if (IssueContext.Ptr != null)
                IssueContext.AddIssue(kind, text.ToString(), out _);
            else
                Issues.LogError(text.ToString());
        }
    }
}
