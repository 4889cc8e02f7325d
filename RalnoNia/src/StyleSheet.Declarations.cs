/*
 * Style declarations. At file level, 'selector { members }' declares the style of the selector's
 * last tag; a selector that is just one tag fills the style itself, any other (ancestors, ':hover'
 * and other requirements) fills a conditional modifier of that style which is active while the
 * selector matches. Inside a style body, ':requirement(duration easing) { members }' declares a
 * conditional modifier of the style, and a nested 'selector { members }' is read as that selector
 * below the style's own tag.
 */
using RalnoNia.Internal;

namespace RalnoNia;

public unsafe partial struct StyleSheet
{
    public static unsafe partial class Parser
    {
        /// <summary>
        /// Returns false and rewinds the reader only when no selector can be read, so the caller
        /// can try other forms. Once a selector is read, it returns true even if the body is
        /// malformed.
        /// </summary>
        internal static bool ParseStyleDeclaration(ref Reader reader)
        {
            var start = reader.Pos;
            if (!ParseSelector(ref reader, out var selector))
            {
                reader.SetPos(start);
                return false;
            }
            return ParseStyleBodyForSelector(ref reader, selector, start);
        }

        internal static bool ParseInnerStyleDeclaration(ref Reader reader)
        {
            var start = reader.Pos;
            // A nested declaration is only tried inside a style body.
            if (reader.CurrentStyle == null || !ParseSelector(ref reader, out var selector))
            {
                reader.SetPos(start);
                return false;
            }

            // The nested selector is read below the enclosing style's tag.
            var first = selector.DataPtr;
            // PrevTest links run from the last tag back to the first, so this walks to the front
            // of the chain.
            while (first->PrevTest != null)
                first = first->PrevTest;
            // A test for the enclosing style's tag is prepended, and the original first test gets
            // AllowDeepSearch. For example, 'button:hover' inside the style of 'panel' becomes
            // panel followed by button:hover, and still targets button.
            var parent = Selector.Allocate((int)reader.CurrentStyle->Id);
            first->PrevTest = parent;
            first->AllowDeepSearch = true;
            return ParseStyleBodyForSelector(ref reader, selector, start);
        }

        /// <summary>
        /// The optional transition parameters come before '{'. If '{' is missing, the statement,
        /// including any attached scope, is skipped, and true is still returned because the text
        /// was consumed.
        /// </summary>
        static bool ParseStyleBodyForSelector(ref Reader reader, Selector selector, Reader.Position start)
        {
            var transition = DefaultTransitionParams;
            ParseTransitionParamsIfAny(ref reader, ref transition);
            if (!reader.ExpectSemantic('{'))
            {
                reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                return true;
            }

            var target = selector.DataPtr;
            // The last test in the chain (selector.DataPtr) chooses the style through its TagId.
            var style = reader.StyleSheet.GetOrCreateStyle((TagId)target->TagId).StylePtr;
            var modifier = default(ConditionalStyleModifier);
            // Only a bare single tag with no requirement fills the style itself. Nested
            // declarations always have a PrevTest, so they always land in a modifier.
            if (target->PrevTest != null || target->Type != RequirementFlags.None)
            {
                modifier = style->OnSelector(selector, transition.Duration);
                // The easing is only kept when a modifier exists. For a plain style, the parsed
                // transition is ignored.
                modifier.DataPtr->Easing = transition.Easing;
            }

            ParseScopeBody(ref reader, style, modifier);
            return true;
        }

        internal static bool ParseConditionalStyleModifierDeclaration(ref Reader reader)
        {
            var start = reader.Pos;
            // Without a current style or a leading ':', the reader is rewound and false returned.
            // Past the ':', every path returns true.
            if (reader.CurrentStyle == null || !reader.EatSemantic(':'))
            {
                reader.SetPos(start);
                return false;
            }
            if (!reader.TryReadIdentifierSemantic(out var requirement))
            {
                reader.LogErrorForNextSemanticToken("Expected a condition after ':', for example ':hover'.");
                reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                return true;
            }
            // A condition inside another condition's body is rejected, and its whole statement is
            // skipped.
            if (reader.CurrentModifier.DataPtr != null)
            {
                reader.LogErrorAtPositionFromTo($"The condition ':{requirement}' cannot be declared inside another condition.", start, reader.Pos);
                reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                return true;
            }

            var transition = DefaultTransitionParams;
            ParseTransitionParamsIfAny(ref reader, ref transition);
            if (!reader.ExpectSemantic('{'))
            {
                reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                return true;
            }

            var style = reader.CurrentStyle;
            // Known condition names map to OnCondition. Any other requirement is treated as a
            // modifier tag and goes to OnModifier.
            var requirementType = GetRequirementType(requirement);
            var modifier = requirementType.Type switch
            {
                RequirementFlags.Hover => style->OnCondition(ConditionType.OnHover, transition.Duration),
                RequirementFlags.Hold => style->OnCondition(ConditionType.OnHold, transition.Duration),
                RequirementFlags.Focus => style->OnCondition(ConditionType.HasFocus, transition.Duration),
                RequirementFlags.FocusNavigation => style->OnCondition(ConditionType.HasFocusNavigation, transition.Duration),
                RequirementFlags.FocusInteract => style->OnCondition(ConditionType.HasFocusInteract, transition.Duration),
                RequirementFlags.AnyChildFocus => style->OnCondition(ConditionType.AnyChildFocus, transition.Duration),
                RequirementFlags.GuiEnabled => style->OnCondition(ConditionType.OnGuiEnabled, transition.Duration),
                RequirementFlags.GuiDisabled => style->OnCondition(ConditionType.OnGuiDisabled, transition.Duration),
                RequirementFlags.GuiReadonly => style->OnCondition(ConditionType.OnGuiReadonly, transition.Duration),
                _ => style->OnModifier(requirementType.ModifierTagId, transition.Duration),
            };
            // Each of the branches above yields a modifier, so DataPtr is dereferenced without a
            // check.
            modifier.DataPtr->Easing = transition.Easing;

            ParseScopeBody(ref reader, style, modifier);
            return true;
        }

        /// <summary>Reads members into the style (or its modifier) up to the closing '}'.</summary>
        static void ParseScopeBody(ref Reader reader, GuiStyleData* style, ConditionalStyleModifier modifier)
        {
            // The enclosing style and modifier are saved and restored in finally. Nested bodies
            // therefore hand the context back even when parsing throws.
            var outerStyle = reader.CurrentStyle;
            var outerModifier = reader.CurrentModifier;
            reader.CurrentStyle = style;
            reader.CurrentModifier = modifier;
            try
            {
                ParseAllStyleMembersInScope(ref reader);
                // A missing '}' is left to ExpectSemantic.
                reader.ExpectSemantic('}');
            }
            finally
            {
                reader.CurrentStyle = outerStyle;
                reader.CurrentModifier = outerModifier;
            }
        }
    }
}
