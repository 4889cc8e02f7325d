/*
 * Parses effect group declarations and the statements inside their bodies.
 * ParseEffectGroupDeclaration settles the group's name (explicit or anonymous), an optional shape
 * expression and optional insertion parameters. It then creates the group in the active modifier
 * if there is one, otherwise in the current style, and works out which shape the group draws on. A
 * group with no shape expression and no '=' reuses its own name as the shape name when that shape
 * exists or the name is bg-shape; otherwise an error is logged and parsing continues. Body
 * statements are tried as an empty statement, then base-effect(), clear, an @macro reference and
 * finally an effect, and anything none of these accept is skipped and reported. Macro references
 * expand into a sub-reader fed through the same member loop, with a macro stack that stops
 * recursion.
 */
using RalnoNia.Internal;
using RalnoNia.Debugging;
using static RalnoNia.StyleSheet.Parser;
using RalnoNia.Memory;

namespace RalnoNia;

public partial struct StyleSheet : IDisposable
{
    public static partial class Parser
    {
        /// <summary>
        /// Used only to pick which usage example the missing-insertion-mode error shows.
        /// </summary>
        public enum ParseInsertionParametersContext
        {
            EffectGroup,
            Effect,
        }

        /// <summary>
        /// Returns false only when the 'effect' keyword is absent. Once the keyword is eaten, every
        /// malformed form is logged and skipped and true is returned.
        /// </summary>
        public static unsafe bool ParseEffectGroupDeclaration(ref Reader reader)
        {
            // Effect group
            if (reader.EatIdentifierSemantic("effect"))
            {
                reader.SkipToNextSemanticTokenOrFileEnd();

                // Parse name
                var nameStart = reader.Pos;
                // This is the same position as nameStart. It is used to rewind so that an
                // identifier already read can be re-read as the head of a shape expression.
                var restorePoint = reader.Pos;
                ReadOnlySpan<char> name = default;
                ShapeBuilder expr = default;
                bool wasShapeExpressionUsed = false;
                bool isAnonymous = false;
                // A '{' or ':' straight after 'effect' means an unnamed group without a shape;
                // such a group later falls back to bg-shape.
                if (reader.PeekSemantic('{') || reader.PeekSemantic(':'))
                {
                    // anonymous effect group
                    name = reader.CurrentScope_GetNextAnonymousEffectName();
                    isAnonymous = true;
                }
                else if (reader.EatSemantic('='))
                {
                    // anonymous effect group with a shape expression after the =
                    name = reader.CurrentScope_GetNextAnonymousEffectName();
                    // This is the effect = shape form. The group gets an anonymous name and the
                    // expression becomes its shape.
                    reader.SkipToNextSemanticTokenOrFileEnd();
                    var shapeExprStart = reader.Pos;
                    if (!ParseShape(ref reader, out expr))
                    {
                        // The reader is rewound to the shape's start so the logged error covers
                        // the rest of the statement from there.
                        reader.SetPos(shapeExprStart);
                        reader.LogErrorForRestOfStatement("Expected shape expression after anonymous effect group declaration.");
                        reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                        return true;
                    }
                    wasShapeExpressionUsed = true;
                }
                else
                {
                    if (reader.TryReadIdentifierSemantic(out var groupName))
                    {
                        // An identifier directly followed by '(' is taken as the start of a shape
                        // expression rather than a group name. The reader rewinds so ParseShape
                        // sees that identifier.
                        if (reader.PeekSemantic('('))
                        {
                            reader.SetPos(restorePoint);
                            name = reader.CurrentScope_GetNextAnonymousEffectName();
                            if (!ParseShape(ref reader, out expr))
                            {
                                reader.SetPos(restorePoint);
                                reader.LogErrorForNextSemanticToken("Expected effect name, effect body, or shape expression after 'effect' keyword.");
                                reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                                return true;
                            }
                            wasShapeExpressionUsed = true;
                        }
                        else
                        {
                            // Any other identifier is the group's name, and the shape is resolved
                            // further down.
                            name = groupName;
                        }
                    }
                    else
                    {
                        // With no identifier and none of '{', ':' or '=', the remaining text can
                        // only be a shape expression.
                        name = reader.CurrentScope_GetNextAnonymousEffectName();
                        if (!ParseShape(ref reader, out expr))
                        {
                            reader.SetPos(restorePoint);
                            reader.LogErrorForNextSemanticToken("Expected effect name, effect body, or shape expression after 'effect' keyword.");
                            reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                            return true;
                        }
                        wasShapeExpressionUsed = true;
                    }
                }

                // Check for insertion mode parameters (:before(other) and :after(other) and :prepend and :append)
                var possibleParametersStart = reader.Pos;
                ReadOnlySpan<char> insertTarget = default;
                InsertionMode insertMode = InsertionMode.Set;
                if (reader.PeekSemantic(':'))
                {
                    // Bad insertion parameters discard the whole declaration, including any body
                    // braces that follow.
                    if (!ExpectValidInsertionParameters(ref reader, ParseInsertionParametersContext.EffectGroup, out insertTarget, out insertMode))
                    {
                        reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                        return true;
                    }
                }

                // Allocate the effect group in the style or in the modifier
                StyleEffectGroup* group;
                // A non-null modifier data pointer means a style modifier is being parsed, so the
                // group is stored in the modifier instead of the style.
                if (reader.CurrentModifier.DataPtr != null)
                {
                    if (insertMode is InsertionMode.Before or InsertionMode.After)
                    {
                        // A before/after target that doesn't exist in the modifier is not an
                        // error. The group is set in plain Set mode with no target.
                        if (reader.CurrentModifier.EffectGroups.GetGroupIndex(insertTarget) == -1)
                        {
                            // Nothing to insert before or after; treat as normal declaration, not an actual error
                            group =
                                reader.CurrentModifier.EffectGroups.SetGroup(name, default,
                                    InsertionMode.Set,
                                    reader.AllocationContext);
                        }
                        else
                        {
                            group =
                                reader.CurrentModifier.EffectGroups.SetGroup(name, insertTarget,
                                            insertMode,
                                            reader.AllocationContext);
                        }
                    }
                    else
                    {
                        group =
                            reader.CurrentModifier.EffectGroups.SetGroup(name, insertTarget,
                                    insertMode,
                                    reader.AllocationContext);
                    }
                }
                else
                    group =
                        reader.CurrentStyle->EffectGroups.SetGroup(name, insertTarget,
                            insertMode,
                            reader.AllocationContext);

                group->GroupInsertionMode = insertMode;
                // The previous target string is freed before being replaced, so an allocation the
                // group already held is not left behind.
                group->GroupInsertionTarget.FreeMemory(reader.AllocationContext);
                group->GroupInsertionTarget = PgString.Allocate(insertTarget, reader.AllocationContext);

                // If we parsed a shape, define a shape variable with a unique name and use it
                if (wasShapeExpressionUsed)
                {
                    // The parsed shape is stored in the current scope under a generated name, and
                    // the group refers to it by that name.
                    var shapeName = reader.CurrentScope_GetNextAnonymousShapeName();
                    reader.CurrentScope_SetShape(shapeName, expr);
                    group->ShapeName.FreeMemory(reader.AllocationContext);
                    group->ShapeName = PgString.Allocate(shapeName, reader.AllocationContext);
                }
                // An anonymous effect group without a shape expression uses the background shape
                else if (isAnonymous)
                {
                    // An unnamed group with no shape expression always draws on bg-shape.
                    group->ShapeName.FreeMemory(reader.AllocationContext);
                    group->ShapeName = PgString.Allocate("bg-shape", reader.AllocationContext);
                }
                // If we don't have a shape expression, we need to figure out how shape be determined for the group
                else
                {
                    // Did we have a shape = ... expression?
                    if (reader.EatSemantic('='))
                    {
                        // Clear any already set shape ptr (we got it from the base style and we don't have to copy it, we just need a new ptr)
                        group->ShapeName.FreeMemory(reader.AllocationContext);
                        // The shape name is cleared so that an empty name later signals that the
                        // identifier path did not resolve a shape.
                        group->ShapeName = default;
                        reader.SkipToNextSemanticTokenOrFileEnd();
                        // Inline shape reference
                        var shapeStart = reader.Pos;
                        if (reader.TryReadIdentifierSemantic(out var shapeName))
                        {
                            // The text counts as a plain reference only when the identifier is
                            // followed by ';' or '{'. It must also name a shape found in the
                            // current modifier or style, or be bg-shape.
                            if (reader.PeekSemantic(';') || reader.PeekSemantic('{'))
                            {
                                // Shape simply references an existing shape in scope
                                if (reader.FindShape_InCurrentModifierOrStyle(shapeName) != null ||
                                    shapeName.SequenceEqual("bg-shape".AsSpan()))
                                    group->ShapeName = PgString.Allocate(shapeName, reader.AllocationContext);
                            }
                        }

                        // If no reference was resolved, the text is re-read as an inline shape
                        // expression under a generated name. For example, = myShape; with no such
                        // shape declared ends up here.
                        if (group->ShapeName.CharCount == 0)
                        {
                            reader.SetPos(shapeStart);

                            // Parse as inline shape expression and give it an anonymous name
                            if (ParseShape(ref reader, out ShapeBuilder shape))
                            {
                                var anonymousShapeName = reader.CurrentScope_GetNextAnonymousShapeName();
                                reader.CurrentScope_SetShape(anonymousShapeName, shape);
                                group->ShapeName = PgString.Allocate(anonymousShapeName, reader.AllocationContext);
                            }
                            else
                            {
                                reader.LogErrorForRestOfStatement("Expected shape name or expression after effect group declaration.");
                                reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                                return true;
                            }
                        }

                    }
                    // If there is no shape expression and no shape = expression, we want to automatically try to copy the name of the group as the shape name if nothing has been explicitly set
                    else if (group->ShapeName.CharCount == 0)
                    {
                        // If such a shape exists in the scope and was inherited from the base style, we want to copy its name
                        if (reader.FindShape_InCurrentModifierOrStyle(name) != null || name.SequenceEqual("bg-shape".AsSpan()))
                            group->ShapeName = PgString.Allocate(name, reader.AllocationContext);
                        else
                        {
                            // No such shape, error
                            reader.LogErrorAtPositionFromTo($"A shape '{name}' does not exist in the current scope.",
                                nameStart, possibleParametersStart);
                        }
                    }
                }

                // A ';' ends a declaration that has no body.
                if (reader.EatSemantic(';'))
                    return true;

                if (!reader.ExpectSemantic('{'))
                {
                    reader.LogErrorForNextSemanticToken("Expected effect group body start '{' after effect group declaration.");
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }

                // The member loop stops at '}' without consuming it, so the closing brace is
                // checked here.
                ParseAllMembersInEffectGroup(ref reader, group);
                reader.ExpectSemantic('}');
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs until the next token is '}' or the end of input. The inner loop eats every
        /// statement a member parser accepts; otherwise one whole statement is skipped and
        /// reported. Reported text is cut to 100 characters with "..." added, so a 150-character
        /// statement shows its first 100.
        /// </summary>
        public static unsafe void ParseAllMembersInEffectGroup(ref Reader reader, StyleEffectGroup* effectGroup)
        {
            while (true)
            {
                reader.SkipToNextSemanticTokenOrFileEnd();
                var start = reader.Pos;
                while (ParseEffectGroupMemberDeclaration(ref reader, effectGroup))
                {
                }

                if (reader.PeekSemantic('}') || reader.IsAtEndOfFile)
                    break;
                var invalidStatement = reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                bool overflow = invalidStatement.Length > 100;
                if (overflow)
                    invalidStatement = invalidStatement[..100];
                reader.LogErrorAtPositionFromTo($"Invalid effect member declaration: '{invalidStatement}{(overflow ? "..." : "")}'.",
                    start, reader.Pos);
            }
        }

        /// <summary>
        /// Effect is tried last because it cannot tell whether a statement is an effect until it
        /// has read the effect type.
        /// </summary>
        public static unsafe bool ParseEffectGroupMemberDeclaration(ref Reader reader, StyleEffectGroup* group)
        {
            if (reader.EatSemantic(';'))
                return true;

            // Before checking if it's a regular effect...
            // We want to check and skip clear; and base-effect(); expressions

            if (ParseEffectMember_BaseEffectInclude(ref reader, group)) return true;
            if (ParseEffectMember_Clear(ref reader, group)) return true;

            if (ParseEffectMember_MacroReference(ref reader, group)) return true;

            // We don't know if the statement is an effect without reading its type, so we have to try it last
            if (ParseEffectMember_Effect(ref reader, group)) return true;

            return false;
        }

        /// <summary>
        /// Expects base-effect ( ) ;. Inside a modifier, it appends copies of the effects from the
        /// base style's group with the same name. Outside a modifier, or with no such group, it
        /// logs an error but still returns true.
        /// </summary>
        public static unsafe bool ParseEffectMember_BaseEffectInclude(ref Reader reader, StyleEffectGroup* group)
        {
            var start = reader.Pos;
            if (reader.EatIdentifierSemantic("base-effect"))
            {
                reader.ExpectSemantic('(');
                reader.ExpectSemantic(')');
                // No base style; the source modifier may not use base-effect()
                if (reader.CurrentModifier.DataPtr == null)
                {
                    // This branch is taken when no modifier is active.
                    reader.LogErrorAtPositionFromTo(
                        $"You cannot use base-effect() outside of a style modifier.",
                        start, reader.Pos);
                }
                else
                {
                    // Base style; include the corresponding effect. If there is no corresponding effect, log an error.
                    var baseEffect = reader.CurrentStyle->EffectGroups.FindGroup(group->Name);
                    if (baseEffect == null)
                    {
                        reader.LogErrorAtPositionFromTo(
                            $"No effect named '{group->Name}' was found on base style '{reader.CurrentStyle->GetName()}'. There is nothing to copy base effects from!",
                            start, reader.Pos);
                    }
                    else
                    {
                        // Copy effects
                        baseEffect->AppendEffectCopiesTo(group, reader.AllocationContext);
                    }
                }

                reader.ExpectSemantic(';');
                return true;
            }

            return false;
        }

        /// <summary>
        /// Expects clear ; and removes every effect already in the group.
        /// </summary>
        public static unsafe bool ParseEffectMember_Clear(ref Reader reader, StyleEffectGroup* group)
        {
            if (reader.EatIdentifierSemantic("clear"))
            {
                group->ClearEffects(reader.AllocationContext);
                reader.ExpectSemantic(';');
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts name = effect, name:mode(target) = effect, or a bare effect with no name. A
        /// failed effect parse rewinds to start and returns false, so the member loop reports the
        /// statement; ParseEffectPropertyValue may already have logged its own error by then.
        /// </summary>
        public static unsafe bool ParseEffectMember_Effect(ref Reader reader, StyleEffectGroup* group)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();
            var start = reader.Pos;
            // Optional "carrier" name
            if (reader.TryReadIdentifierSemantic(out var name))
            {
                var mode = InsertionMode.Set;
                var target = default(ReadOnlySpan<char>);
                // And optional insertion mode parameters
                if (reader.PeekSemantic(':') || reader.PeekSemantic('='))
                {
                    if (reader.PeekSemantic(':'))
                    {
                        if (!ExpectValidInsertionParameters(ref reader, ParseInsertionParametersContext.Effect, out target, out mode))
                        {
                            // Invalid insertion parameters drop the statement but still consume
                            // its ';', and true is returned so the member loop does not report the
                            // statement again.
                            reader.SkipToEndOfCurrentStatement();
                            reader.ExpectSemantic(';');
                            return true;
                        }
                    }

                    // This branch handles a name followed by ':' with valid parameters but no '='
                    // after them, which is also dropped.
                    if (!reader.ExpectSemantic('='))
                    {
                        reader.SkipToEndOfCurrentStatement();
                        reader.ExpectSemantic(';');
                        return true;
                    }
                }
                else
                {
                    // We didn't actually need that.
                    reader.SetPos(start);
                    // An identifier not followed by ':' or '=' is the effect type itself, so the
                    // reader rewinds and the effect gets no name.
                    name = default;
                }

                // Parse the effect itself
                if (!ParseEffectPropertyValue(ref reader, out var effect))
                {
                    // We don't know yet
                    reader.SetPos(start);
                    return false;
                }

                group->SetEffect(name, effect, target, mode, reader.AllocationContext);
                reader.ExpectSemantic(';');
                return true;
            }

            return false;
        }

        public static unsafe bool ParseEffectMember_MacroReference(ref Reader reader, StyleEffectGroup* effectGroup)
        {
            var start = reader.Pos;
            if (reader.EatSemantic('@') && reader.TryReadIdentifier(out var macroName))
            {
                var macro = reader.StyleSheet.DataPtr->EffectMacros.FindMacro(macroName);
                if (macro == null)
                {
                    reader.LogErrorAtPositionFromTo($"No effect macro '{macroName}' has been declared in the current scope.", start, reader.Pos);
                    reader.SetPos(start);
                    return false;
                }

                // Expanding a macro that is already on the expansion stack is refused, which
                // prevents a macro from expanding itself forever.
                if (reader.IsInMacro(macro))
                {
                    reader.LogErrorAtPositionFromTo($"Detected macro recursion; was about to expand effect macro '{macroName}', but this macro is already in the middle of expanding. The macro expansion stack is currently '{reader.GetMacroStackString().AsSpan()}'.", start, reader.Pos);
                    reader.SkipToEndOfCurrentStatement();
                    return false;
                }

                // The macro is pushed before expansion so nested references can detect recursion.
                // The finally block pops it on every exit path.
                reader.CurrentMacroStack.Add(macro);

                try
                {
                    // Parse parameter expressions
                    if (!macro->ReadMacroReferenceParametersIfAny(ref reader, start, out var args))
                    {
                        // Parameters that fail to read end the statement early, but the reference
                        // still counts as handled.
                        reader.SkipToEndOfCurrentStatement();
                        return true;
                    }

                    // Build macro text by replacing parameters
                    var subReader = macro->BuildMacroTextAndMakeReader(ref reader, args);

                    // And parse in our own reader, but hooked up to the macro's text buffer
                    ParseAllMembersInEffectGroup(ref subReader, effectGroup);

                    // If there were any errors, generate an additional error that wraps the error of the reader's, pointing out that the macro text is wrong
                    if (subReader.AnyErrorsLogged)
                    {
                        // Errors from the expanded text point into the sub-reader's buffer. This
                        // extra error on the reference itself includes the expanded text so the
                        // failure can be traced back.
                        reader.LogErrorAtPositionFromTo($"Parsing of effect macro '{macro->MakeSignatureString(reader.ScratchArena).AsSpan()}' caused errors.", $"The macro expanded to the following text:\n\n{subReader.Text}", start, reader.Pos);
                    }

                    reader.ExpectSemantic(';');
                    return true;
                }
                finally
                {
                    reader.CurrentMacroStack.RemoveLast();
                }
            }
            else
            {
                reader.SetPos(start);
                return false;
            }
        }

        /// <summary>
        /// Outputs start as Set with no target. Returns false only when ':' is missing, the mode
        /// name is missing, or a closing ')' is missing; the last two also rewind to start. For
        /// example, :before(glow) yields Before with target glow.
        /// </summary>
        public static bool ExpectValidInsertionParameters(ref Reader reader, ParseInsertionParametersContext ctx, out ReadOnlySpan<char> insertionTarget, out InsertionMode insertionMode)
        {
            insertionMode = InsertionMode.Set;
            insertionTarget = default;

            var start = reader.Pos;

            if (!reader.ExpectSemantic(':'))
                return false;

            reader.SkipToNextSemanticTokenOrFileEnd();
            var posStart = reader.Pos;
            if (!reader.TryReadIdentifierSemantic(out var mode))
            {
                switch (ctx)
                {
                    case ParseInsertionParametersContext.EffectGroup:
                        reader.LogErrorForNextSemanticToken("Expected insertion mode after ':' (For example, 'effect myEffect:before(otherEffect) ...'). Insertion modes are: before(target), after(target), append and prepend.");
                        break;
                    case ParseInsertionParametersContext.Effect:
                        reader.LogErrorForNextSemanticToken("Expected insertion mode after ':' (For example, 'bgColor:before(glow) = ...'). Insertion modes are: before(target), after(target), append and prepend.");
                        break;

                    default:
                        PgDebug.NotImplemented(ctx.ToString());
                        break;
                }

                // The reader rewinds so the ':' is left unconsumed after the error.
                reader.SetPos(start);
                return false;
            }

            // Verify the [before, after] cases
            if (mode.SequenceEqual("before".AsSpan()) || mode.SequenceEqual("after".AsSpan()))
            {
                // A before or after with no '(' returns true with the mode still Set.
                if (!reader.ExpectSemantic('('))
                    return true;

                if (reader.TryReadIdentifierSemantic(out insertionTarget))
                {
                    // The mode is set only after a target name is read. With '(' but no name, an
                    // error is logged and the mode stays Set.
                    insertionMode = mode.SequenceEqual("before".AsSpan()) ? InsertionMode.Before : InsertionMode.After;
                }
                else
                    reader.LogErrorForNextSemanticToken("Expected name of insertion target.");

                if (!reader.ExpectSemantic(')'))
                {
                    reader.SetPos(start);
                    return false;
                }
            }
            // Verify the append and prepend cases
            else if (mode.SequenceEqual("prepend".AsSpan()) || mode.SequenceEqual("append".AsSpan()))
            {
                // For prepend and append the parentheses are optional, and any name inside them is
                // reported and skipped.
                insertionMode = mode.SequenceEqual("prepend".AsSpan()) ? InsertionMode.Prepend : InsertionMode.Append;

                if (!reader.EatSemantic('('))
                    return true;
                // If there is a target, log an error about it but skip it
                if (reader.PeekValidIdentifierSemantic(out var target))
                {
                    reader.LogErrorForNextSemanticToken($"Unexpected insertion target name '{target}'; {mode} cannot use an insertion target.");
                    reader.TryReadIdentifierSemantic(out _);
                }

                if (!reader.ExpectSemantic(')'))
                {
                    reader.SetPos(start);
                    return false;
                }
            }
            // Unknown insertion mode
            else
            {
                // An unknown mode is logged, and an optional (name) after it is skipped. True is
                // returned with the mode left as Set.
                reader.LogErrorAtPositionFromTo($"Unknown insertion mode '{mode}'; insertion modes are: before(target), after(target), append and prepend.", posStart, reader.Pos);
                if (reader.EatSemantic('('))
                {
                    reader.TryReadIdentifierSemantic(out _);

                    if (!reader.ExpectSemantic(')'))
                    {
                        reader.SetPos(start);
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
