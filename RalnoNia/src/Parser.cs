/*
 * Parses the statements of a stylesheet's root scope and of style bodies, one construct at a time.
 * Each Parse method looks for one construct at the reader's position and returns false when it
 * isn't there. Once the construct's leading token has been consumed it returns true, even if it
 * then logged an error and skipped ahead, so callers don't retry other parsers on that text. Macro
 * declarations store the raw body text and its source location in the stylesheet's macro tables.
 * Macro references push the macro on the reader's macro stack, expand it into a separate reader
 * and parse that with the same methods. Selectors are built as chains of SelectorData nodes linked
 * backwards through PrevTest.
 */
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

#nullable disable

public unsafe partial struct StyleSheet
{
    public static partial class Parser
    {
        /// <summary>
        /// Tries each root-scope construct in a fixed order, and the first parser that returns true
        /// wins. ParseStyleClear comes before ParseStyleDeclaration, so 'clear;' is not read as a
        /// style for a tag named clear. The macro declaration parsers come before
        /// ParseStyleMacroReference, which also starts by eating '@'.
        /// </summary>
        public static bool ParseStyleSheetBaseMemberDeclaration(ref Reader reader)
        {
            if (ParseStyleClear(ref reader))
                return true;

            if (ParseVariableDeclaration(ref reader))
                return true;

            if (ParseShapeMacroDeclaration(ref reader))
                return true;

            if (ParseEffectMacroDeclaration(ref reader))
                return true;

            if (ParseMixinMacroDeclaration(ref reader))
                return true;

            if (ParseConstMacroDeclaration(ref reader))
                return true;

            if (ParseStyleMacroDeclaration(ref reader))
                return true;

            if (ParseStyleMacroReference(ref reader, false))
                return true;

            if (ParseStyleDeclaration(ref reader))
                return true;

            if (ParseEmptyStatement(ref reader))
                return true;



            // Nothing here matched, and the caller decides how to recover.
            return false;
        }

        /// <summary>
        /// 'clear;' empties every style declared so far, 'clear tag;' the style of that tag; the
        /// styles stay, so handles to them stay valid.
        /// </summary>
        public static bool ParseStyleClear(ref Reader reader)
        {
            // Whitespace and other non-semantic text are skipped first, so start sits on the
            // 'clear' token itself and restoring to it puts that token back in front of the next
            // parser.
            reader.SkipToNextSemanticTokenOrFileEnd();
            var start = reader.Pos;
            if (!reader.EatIdentifierSemantic("clear"))
                return false;

            // The bare form 'clear;' clears every style in the stylesheet.
            if (reader.EatSemantic(';'))
            {
                // Styles is an ArenaDictionary keyed by int, and the enumerator yields untyped
                // entry pointers that are cast back to Entry*. Each style's contents are freed in
                // place while the GuiStyle entries stay in the dictionary.
                var enumerator = reader.StyleSheet.DataPtr->Styles.GetEnumerator();
                while (enumerator.MoveNext())
                    ((ArenaDictionary<int, GuiStyle>.Entry*)enumerator.Current)->Value.StylePtr->ClearAndFreeMemory_NotThreadSafe();
                return true;
            }

            // This is the form 'clear tag;'. If no style exists for that tag, nothing is cleared,
            // but the statement still counts as consumed and true is returned.
            if (reader.TryReadIdentifierSemantic(out var tag) && reader.EatSemantic(';'))
            {
                if (reader.StyleSheet.TryGetStyle(TagId.FromString(tag), out var style))
                    style.StylePtr->ClearAndFreeMemory_NotThreadSafe();
                return true;
            }

            // A tag called 'clear' that starts a style declaration.
            reader.SetPos(start);
            return false;
        }

        public static bool ParseStyleMacroDeclaration(ref Reader reader)
        {
            // @style name(args) = { Some.Style.Declaration { immense: yes; } }

            if(reader.EatIdentifierSemantic("@style"))
            {
                // The builder collects the name, any parameters, the body text and their locations
                // before SetMacro stores them.
                MacroBuilder macroBuilder = default;

                reader.SkipToNextSemanticTokenOrFileEnd();
                var nameStartPos = reader.Pos;
                if(!reader.TryReadIdentifierSemantic(out macroBuilder.Name))
                {
                    reader.LogErrorForNextSemanticToken("Expected style macro name.");
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }
                // The name's location is taken from the token start and the name's length, so it
                // spans exactly the identifier.
                macroBuilder.NameLocation = Reader.MakeLocation(nameStartPos, macroBuilder.Name.Length);

                // When parameter parsing fails, the rest of the statement and any attached braces
                // are skipped so parsing resumes at the next statement.
                if(!macroBuilder.ReadMacroParametersIfAny(ref reader))
                {
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }

                // Style and mixin macros share one namespace, so a name already used by a mixin is
                // refused here. ParseMixinMacroDeclaration makes the mirror check against style
                // macros.
                if(reader.StyleSheet.MixinMacros.FindMacro(macroBuilder.Name) != null)
                {
                    reader.LogErrorAtPositionFromTo(
                        $"A mixin macro called '{macroBuilder.Name}' has already been declared, so that name is not available for style macros, since mixin and style macros share the same namespace.", 
                        nameStartPos, reader.Pos);
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }

                if(!reader.ExpectSemantic('='))
                {
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }

                reader.SkipToNextSemanticTokenOrFileEnd();
                // The body starts at the first semantic token after '='.
                var bodyStartPosition = reader.Pos;

                reader.SkipToEndOfCurrentStatement();

                // On this path no recovery skip is done, and the reader is left wherever the
                // statement skip stopped.
                if(!reader.EatSemantic('{'))
                {
                    reader.LogErrorForNextSemanticToken("Expected '{' for start of style macro declaration body.");
                    return true;
                }

                reader.SkipToSemanticScopeEnd('{', '}');
                reader.ExpectSemantic('}');

                // The stored text runs from bodyStartPosition to the reader's position after the
                // closing-brace check. It therefore includes the '{' and, when it was found, the
                // closing '}'.
                macroBuilder.Text = reader.Text.Slice(bodyStartPosition.Index, reader.Pos.Index - bodyStartPosition.Index);
                macroBuilder.TextLocation = Reader.MakeLocation(bodyStartPosition, macroBuilder.Text.Length);

                // Storage for the macro comes from the reader's AllocationContext rather than the
                // scratch arena, so it outlives this parse.
                reader.StyleSheet.StyleMacros.SetMacro(ref macroBuilder, reader.AllocationContext);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Declares a shape macro whose body is everything after '=' up to the end of the
        /// statement. Unlike style and mixin macros, it is not checked against other macro tables.
        /// </summary>
        public static bool ParseShapeMacroDeclaration(ref Reader reader)
        {
            // @shape name(args) = ...

            if (reader.EatIdentifierSemantic("@shape"))
            {
                MacroBuilder macroBuilder = default;

                reader.SkipToNextSemanticTokenOrFileEnd();
                var nameStartPos = reader.Pos;
                if (!reader.TryReadIdentifierSemantic(out macroBuilder.Name))
                {
                    reader.LogErrorForNextSemanticToken("Expected shape macro name.");
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }
                macroBuilder.NameLocation = Reader.MakeLocation(nameStartPos, macroBuilder.Name.Length);

                if (!macroBuilder.ReadMacroParametersIfAny(ref reader))
                {
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }

                if (!reader.ExpectSemantic('='))
                {
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }

                reader.SkipToNextSemanticTokenOrFileEnd();
                var bodyStartPosition = reader.Pos;

                // SkipToEndOfCurrentStatement returns the skipped text, and that text becomes the
                // body directly. Its location is derived from the start position and the text's
                // length.
                macroBuilder.Text = reader.SkipToEndOfCurrentStatement();
                macroBuilder.TextLocation = Reader.MakeLocation(bodyStartPosition, macroBuilder.Text.Length);

                reader.StyleSheet.ShapeMacros.SetMacro(ref macroBuilder, reader.AllocationContext);

                // The ';' is checked only after the macro is stored, so a missing semicolon logs
                // an error but the macro still exists.
                reader.ExpectSemantic(';');

                return true;
            }

            return false;
        }

        /// <summary>
        /// Declares an effect macro written with braces and no '='. The stored text is only the
        /// inside of the braces.
        /// </summary>
        public static bool ParseEffectMacroDeclaration(ref Reader reader)
        {
            // @effect name(args) { ... }
            if (reader.EatIdentifierSemantic("@effect"))
            {
                MacroBuilder macroBuilder = default;

                reader.SkipToNextSemanticTokenOrFileEnd();
                var nameStartPos = reader.Pos;
                if (!reader.TryReadIdentifierSemantic(out macroBuilder.Name))
                {
                    reader.LogErrorForNextSemanticToken("Expected effect macro name.");
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }
                macroBuilder.NameLocation = Reader.MakeLocation(nameStartPos, macroBuilder.Name.Length);

                if (!macroBuilder.ReadMacroParametersIfAny(ref reader))
                {
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }

                if(!reader.ExpectSemantic('{'))
                {
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }

                reader.SkipToNextSemanticTokenOrFileEnd();
                // The body starts after the opening '{' has been eaten, and the scope skip stops
                // before the matching '}'. For '@effect e { a; b; }' the stored text is 'a; b; '
                // without either brace.
                var bodyStartPosition = reader.Pos;
                reader.SkipToSemanticScopeEnd('{', '}');

                macroBuilder.Text = reader.Text.Slice(bodyStartPosition.Index, reader.Pos.Index - bodyStartPosition.Index);
                macroBuilder.TextLocation = Reader.MakeLocation(bodyStartPosition, macroBuilder.Text.Length);

                reader.StyleSheet.EffectMacros.SetMacro(ref macroBuilder, reader.AllocationContext);

                // The closing '}' is checked after storing, so a missing brace is reported but
                // does not drop the macro.
                reader.ExpectSemantic('}');

                return true;
            }

            return false;
        }

        /// <summary>
        /// Declares a mixin macro in the same braced form as an effect macro. Its stored text
        /// excludes both braces because ParseMixinMacroReference parses the expansion as a bare
        /// list of style members.
        /// </summary>
        public static bool ParseMixinMacroDeclaration(ref Reader reader)
        {
            // @mixin name(args) { ... }

            if (reader.EatIdentifierSemantic("@mixin"))
            {
                MacroBuilder macroBuilder = default;

                reader.SkipToNextSemanticTokenOrFileEnd();
                var nameStartPos = reader.Pos;
                if (!reader.TryReadIdentifierSemantic(out macroBuilder.Name))
                {
                    reader.LogErrorForNextSemanticToken("Expected mixin macro name.");
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }
                macroBuilder.NameLocation = Reader.MakeLocation(nameStartPos, macroBuilder.Name.Length);

                if (!macroBuilder.ReadMacroParametersIfAny(ref reader))
                {
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }

                // This is the counterpart of the check in ParseStyleMacroDeclaration; whichever
                // kind is declared first keeps the name.
                if (reader.StyleSheet.StyleMacros.FindMacro(macroBuilder.Name) != null)
                {
                    reader.LogErrorAtPositionFromTo(
                        $"A style macro called '{macroBuilder.Name}' has already been declared, so that name is not available for mixin macros, since mixin and style macros share the same namespace.",
                        nameStartPos, reader.Pos);
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }

                if (!reader.ExpectSemantic('{'))
                {
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }

                reader.SkipToNextSemanticTokenOrFileEnd();
                var bodyStartPosition = reader.Pos;
                reader.SkipToSemanticScopeEnd('{', '}');

                macroBuilder.Text = reader.Text.Slice(bodyStartPosition.Index, reader.Pos.Index - bodyStartPosition.Index);
                macroBuilder.TextLocation = Reader.MakeLocation(bodyStartPosition, macroBuilder.Text.Length);

                reader.StyleSheet.MixinMacros.SetMacro(ref macroBuilder, reader.AllocationContext);

                reader.ExpectSemantic('}');

                return true;
            }

            return false;
        }

        /// <summary>
        /// Declares a const macro. It has no parameter list, so '=' must follow the name directly,
        /// and the body is the rest of the statement.
        /// </summary>
        public static bool ParseConstMacroDeclaration(ref Reader reader)
        {
            // @const name = ...
            if (reader.EatIdentifierSemantic("@const"))
            {
                MacroBuilder macroBuilder = default;

                reader.SkipToNextSemanticTokenOrFileEnd();
                var nameStartPos = reader.Pos;
                if (!reader.TryReadIdentifierSemantic(out macroBuilder.Name))
                {
                    reader.LogErrorForNextSemanticToken("Expected const macro name.");
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }
                macroBuilder.NameLocation = Reader.MakeLocation(nameStartPos, macroBuilder.Name.Length);

                if (!reader.ExpectSemantic('='))
                {
                    reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                    return true;
                }

                reader.SkipToNextSemanticTokenOrFileEnd();
                var bodyStartPosition = reader.Pos;
                // The returned statement text is the macro body, and ';' is expected only after
                // SetMacro has run.
                macroBuilder.Text = reader.SkipToEndOfCurrentStatement();
                macroBuilder.TextLocation = Reader.MakeLocation(bodyStartPosition, macroBuilder.Text.Length);

                reader.StyleSheet.ConstMacros.SetMacro(ref macroBuilder, reader.AllocationContext);

                reader.ExpectSemantic(';');

                return true;

            }

            return false;
        }

        /// <summary>
        /// Parses style members until a member fails to parse while the reader is at '}' or end of
        /// file. The '}' is only peeked, so the caller consumes it.
        /// </summary>
        public static void ParseAllStyleMembersInScope(ref Reader reader)
        {
            while (true)
            {
                var memberDeclarationParsed = ParseStyleMemberDeclaration(ref reader);
                if (!memberDeclarationParsed)
                {
                    // A failed parse anywhere else is an invalid member, not the end of the scope.
                    if (reader.PeekSemantic('}') || reader.IsAtEndOfFile)
                        break;

                    // Logging and skipping the offending statement moves the reader forward so the
                    // loop can continue with the next member.
                    reader.SkipNextStatementAndPotentiallyBodyAndLogInvalidMemberError(false, false);
                }
            }
        }

        /// <summary>
        /// Builds a selector chain left to right: each new node's PrevTest points to the node
        /// before it, and the rightmost node is returned in result.DataPtr. On failure the reader
        /// is rewound to the starting position and the tail node is passed to
        /// SelectorData.FreeSelectorData. The early failures for a leading '&gt;' or ':' happen
        /// before any node exists, so nothing is freed there.
        /// </summary>
        public static bool ParseSelector(ref Reader reader, out Selector result)
        {
            // Copies the requirement flag and the modifier tag that GetRequirementType resolves
            // into a single node.
            static void SetRequirements(ReadOnlySpan<char> requirementStr, SelectorData* selector)
            {
                var requirementType = GetRequirementType(requirementStr);
                selector->Type = requirementType.Type;
                selector->ModifierId = requirementType.ModifierTagId;
            }

            var startingPosition = reader.Pos;
            SelectorData* currentSelector = null;
            result = default;

            while (true)
            {
                if(reader.EatSemantic('>'))
                {
                    if (currentSelector == null)
                    {
                        reader.LogErrorForNextSemanticToken("Unexpected '>' in selector; expected tag first.");
                        reader.SetPos(startingPosition);
                        return false;
                    }

                    ReadOnlySpan<char> tagStr;
                    if (reader.EatSemantic('*'))
                        tagStr = "*";
                    else if(!reader.TryReadIdentifierSemantic(out tagStr))
                    {
                        reader.LogErrorForNextSemanticToken("Expected a tag after '>' in selector.");
                        reader.SetPos(startingPosition);
                        SelectorData.FreeSelectorData(currentSelector);
                        return false;
                    }
                    var tag = TagId.FromString(tagStr);

                    // A '>' turns off AllowDeepSearch on the node before it and chains a new node
                    // for the following tag or '*'. For "button > text" the chain is button with
                    // AllowDeepSearch false, then text with AllowDeepSearch true, and text is
                    // returned.
                    currentSelector->AllowDeepSearch = false;
                    var nextSelector = Selector.Allocate((int)tag);
                    nextSelector->PrevTest = currentSelector;
                    nextSelector->AllowDeepSearch = true;
                    currentSelector = nextSelector;
                }
                else if(reader.EatSemantic(':'))
                {
                    if (currentSelector == null)
                    {
                        reader.LogErrorForNextSemanticToken("Unexpected ':' in selector; expected tag first.");
                        reader.SetPos(startingPosition);
                        return false;
                    }

                    if(!reader.TryReadIdentifierSemantic(out var requirementStr))
                    {
                        reader.LogErrorForNextSemanticToken("Expected a requirement after ':' in selector. For example, \"button:hold text\".");
                        reader.SetPos(startingPosition);
                        SelectorData.FreeSelectorData(currentSelector);
                        return false;
                    }

                    // The first requirement after ':' goes on the current node itself.
                    SetRequirements(requirementStr, currentSelector);
                    while (reader.EatSemantic('&'))
                    {
                        if (!reader.TryReadIdentifierSemantic(out requirementStr))
                        {
                            reader.LogErrorForNextSemanticToken("Expected another requirement after '&' in selector. For example, \"button:hold & selected text\".");
                            reader.SetPos(startingPosition);
                            SelectorData.FreeSelectorData(currentSelector);
                            return false;
                        }

                        // Each '&' adds another node with the same TagId, DontAdvanceTag set, and
                        // the next requirement. For "button:hold & selected text" the chain is
                        // button(Hold), button(Modifier selected, DontAdvanceTag), then text.
                        var nextSelector = Selector.Allocate(currentSelector->TagId);
                        SetRequirements(requirementStr, nextSelector);
                        nextSelector->DontAdvanceTag = true;
                        nextSelector->AllowDeepSearch = true;
                        nextSelector->PrevTest = currentSelector;
                        currentSelector = nextSelector;
                    }
                }
                else if(reader.TryReadIdentifierSemantic(out var tagStr))
                {
                    var tag = TagId.FromString(tagStr);
                    var nextSelector = Selector.Allocate((int)tag);
                    nextSelector->PrevTest = currentSelector;
                    nextSelector->AllowDeepSearch = true;
                    currentSelector = nextSelector;
                }
                else if(reader.EatSemantic('*'))
                {
                    // A bare '*' becomes a node whose tag id is the one TagId.FromString gives for
                    // "*", the same as '*' after '>'.
                    var nextSelector = Selector.Allocate((int)TagId.FromString("*"));
                    nextSelector->PrevTest = currentSelector;
                    nextSelector->AllowDeepSearch = true;
                    currentSelector = nextSelector;
                }
                else
                {
                    break;
                }
            }

            // A selector is accepted only when it is followed by end of file, '(' or '{'. That
            // token is left unread for the caller.
            if (reader.IsAtEndOfFile 
                || reader.PeekSemantic('(')
                || reader.PeekSemantic('{'))
            {
                // Nothing was read into a selector, so the reader is rewound and false is returned
                // without an error.
                if(currentSelector == null)
                {
                    reader.SetPos(startingPosition);
                    return false;
                }

                result.DataPtr = currentSelector;
                return true;
            }

            // Reaching here with no node means no selector started, so false is returned without
            // logging, letting the caller try other constructs.
            if(currentSelector == null)
            {
                return false;
            }

            // Selector tokens followed by anything else are an error. The reader is rewound and
            // the partial chain is released.
            reader.LogErrorForNextSemanticToken("Unexpected token in selector declaration.");
            reader.SetPos(startingPosition);
            SelectorData.FreeSelectorData(currentSelector);
            return false;

        }

        /// <summary>
        /// Maps a requirement name to its flag. Each named state carries a modifier id of
        /// (TagId)(-1). Any other name becomes a Modifier requirement whose id is the tag of that
        /// name: "hover" gives Hover, while "selected" gives Modifier with
        /// TagId.FromString("selected").
        /// </summary>
        public static RequirementType GetRequirementType(ReadOnlySpan<char> requirementStr)
        {
            return requirementStr switch
            {
                "hover" => new RequirementType(RequirementFlags.Hover, (TagId)(-1)),
                "hold" => new RequirementType(RequirementFlags.Hold, (TagId)(-1)),
                "focus" => new RequirementType(RequirementFlags.Focus, (TagId)(-1)),
                "focus-navigation" => new RequirementType(RequirementFlags.FocusNavigation, (TagId)(-1)),
                "focus-interact" => new RequirementType(RequirementFlags.FocusInteract, (TagId)(-1)),
                "any-child-focus" => new RequirementType(RequirementFlags.AnyChildFocus, (TagId)(-1)),
                "gui-enabled" => new RequirementType(RequirementFlags.GuiEnabled, (TagId)(-1)),
                "gui-disabled" => new RequirementType(RequirementFlags.GuiDisabled, (TagId)(-1)),
                "gui-readonly" => new RequirementType(RequirementFlags.GuiReadonly, (TagId)(-1)),
                _ => new RequirementType(RequirementFlags.Modifier, TagId.FromString(requirementStr))
            };
        }

        /// <summary>
        /// Dispatches one statement inside a style body, trying parsers in order until one returns
        /// true. Property declarations are tried before the '@' forms. The check for macro
        /// declarations written inside a body comes before the two macro reference parsers, which
        /// also start by eating '@'.
        /// </summary>
        public static bool ParseStyleMemberDeclaration(ref Reader reader)
        {
            if(ParseConditionalStyleModifierDeclaration(ref reader))
                return true;

            if(ParseVariableDeclaration(ref reader))
                return true;

            if(ParseStyleShapeDeclaration(ref reader))
                return true;

            if(ParseEffectGroupDeclaration(ref reader))
                return true;

            if(ParsePropertyDeclaration(ref reader))
                return true;

            if(ParseErrorForInvalidStyleBodyMacroDeclarationAttempt(ref reader))
                return true;

            // The mixin reference parser comes before the style reference parser. When the name is
            // a shape macro, it rewinds and returns false, leaving the text to the parsers after
            // it.
            if(ParseMixinMacroReference(ref reader))
                return true;

            if(ParseStyleMacroReference(ref reader, true))
                return true;

            if(ParseInnerStyleDeclaration(ref reader))
                return true;

            if (ParseEmptyStatement(ref reader))
                return true;

            return false;
        }

        /// <summary>
        /// Each declaration keyword is reported, and the whole statement with any attached braces
        /// is skipped. True is returned so the body loop carries on with the next member.
        /// </summary>
        public static bool ParseErrorForInvalidStyleBodyMacroDeclarationAttempt(ref Reader reader)
        {
            if (reader.PeekIdentifierSemantic("@style"))
            {
                reader.LogErrorForNextSemanticToken("You cannot declare @style macros inside of style declaration bodies; they must be declared in the root file scope.");
                reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                return true;
            }

            if (reader.PeekIdentifierSemantic("@mixin"))
            {
                reader.LogErrorForNextSemanticToken("You cannot declare @mixin macros inside of style declaration bodies; they must be declared in the root file scope.");
                reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                return true;
            }

            if (reader.PeekIdentifierSemantic("@shape"))
            {
                reader.LogErrorForNextSemanticToken("You cannot declare @shape macros inside of style declaration bodies; they must be declared in the root file scope.");
                reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                return true;
            }

            if (reader.PeekIdentifierSemantic("@const"))
            {
                reader.LogErrorForNextSemanticToken("You cannot declare @const variables inside of style declaration bodies; they must be declared in the root file scope.");
                reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                return true;
            }

            if (reader.PeekIdentifierSemantic("@effect"))
            {
                reader.LogErrorForNextSemanticToken("You cannot declare @effect macros inside of style declaration bodies; they must be declared in the root file scope.");
                reader.SkipPastEndOfCurrentStatementIncludingAttachedScopeIfAny();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Expands a style macro reference. The isStyleBodyScope flag chooses between
        /// ParseInnerStyleDeclaration and file-level ParseStyleDeclaration for the expanded text.
        /// Anything other than '@' plus an identifier rewinds to startPos and returns false.
        /// </summary>
        public static unsafe bool ParseStyleMacroReference(ref Reader reader, bool isStyleBodyScope)
        {
            var startPos = reader.Pos;
            if(reader.EatSemantic('@') && reader.TryReadIdentifier(out var macroName))
            {
                var macro = reader.StyleSheet.StyleMacros.FindMacro(macroName);
                if (macro == null)
                {
                    // Inside a style body an unknown name is skipped silently; only at root scope
                    // is it reported.
                    if (!isStyleBodyScope)
                    {
                        reader.LogErrorAtPositionFromTo($"No style macro '{macroName}' has been declared in the current scope.", startPos, reader.Pos);
                    }
                    reader.SkipToEndOfCurrentStatement();
                    return true;
                }

                // The reader's macro stack holds every macro currently being expanded. Expanding
                // one already on it is refused, and the statement is skipped. False is returned
                // here even though text was consumed.
                if (reader.IsInMacro(macro))
                {
                    reader.LogErrorAtPositionFromTo(
                        $"Detected macro recursion; was about to expand style macro '{macroName}', but this macro is already in the middle of expanding. The macro expansion stack is currently '{reader.GetMacroStackString().AsSpan()}'.",
                        startPos, reader.Pos);
                    reader.SkipToEndOfCurrentStatement();
                    return false;
                }

                // Pushed before any parameters are read. The finally block pops it on every exit
                // from the try, including the early return after a failed parameter read.
                reader.CurrentMacroStack.Add(macro);
                try
                {
                    if (!macro->ReadMacroReferenceParametersIfAny(ref reader, in startPos, out var parameters))
                    {
                        reader.SkipToEndOfCurrentStatement();
                        return true;
                    }

                    // The expansion gets its own reader, so errors logged in it are tracked
                    // separately through macroReader.AnyErrorsLogged.
                    var macroReader = macro->BuildMacroTextAndMakeReader(ref reader, parameters);

                    if (isStyleBodyScope)
                    {
                        // The 'failed to parse' message is logged only when the inner parser
                        // returned false without logging anything itself, so one failure isn't
                        // reported twice with different wording.
                        if (!ParseInnerStyleDeclaration(ref macroReader) && !macroReader.AnyErrorsLogged)
                        {
                            reader.LogErrorAtPositionFromTo(
                                $"Failed to parse inner style declaration from expansion of the macro '{macroName}'.",
                                $"The macro expanded to the following text:\n\n{macroReader.Text}",
                                startPos, reader.Pos);
                        }
                    }
                    else
                    {
                        if (!ParseStyleDeclaration(ref macroReader) && !macroReader.AnyErrorsLogged)
                        {
                            reader.LogErrorAtPositionFromTo(
                                $"Failed to parse file level style declaration from expansion of the macro '{macroName}'.",
                                $"The macro expanded to the following text:\n\n{macroReader.Text}",
                                startPos, reader.Pos);
                        }
                    }

                    // Any error inside the expansion is reported again on the outer reader at the
                    // reference's position, together with the expanded text.
                    if (macroReader.AnyErrorsLogged)
                    {
                        reader.LogErrorAtPositionFromTo(
                            $"Parsing of style macro '{macro->MakeSignatureString(reader.ScratchArena).AsSpan()}' failed.",
                            $"The macro expanded to the following text:\n\n{macroReader.Text}",
                            startPos, reader.Pos);
                    }

                    // The reference statement must end with ';' on the outer reader after
                    // expansion.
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
                reader.SetPos(startPos);
                return false;
            }
        }

        /// <summary>
        /// Expands a mixin reference into the current style body. The expanded text is parsed as a
        /// list of members, unlike a style macro, whose expansion is one declaration. Macro stack
        /// handling and recursion refusal match ParseStyleMacroReference.
        /// </summary>
        public static unsafe bool ParseMixinMacroReference(ref Reader reader)
        {
            reader.SkipToNextSemanticTokenOrFileEnd();
            var startPos = reader.Pos;
            if(reader.EatSemantic('@') && reader.TryReadIdentifier(out var macroName))
            {
                var macro = reader.StyleSheet.MixinMacros.FindMacro(macroName);
                if (macro == null)
                {
                    // A shape macro name is not a mixin. Restoring startPos and returning false
                    // hands the statement to the later parsers in ParseStyleMemberDeclaration.
                    if (reader.StyleSheet.ShapeMacros.FindMacro(macroName) != null)
                    {
                        reader.SetPos(startPos);
                        return false;
                    }
                    else
                    {
                        reader.LogErrorAtPositionFromTo($"No mixin or style macro '{macroName}' has been declared in the current scope.", startPos, reader.Pos);
                        reader.SkipToEndOfCurrentStatement();
                        return true;
                    }
                }

                if (reader.IsInMacro(macro))
                {
                    reader.LogErrorAtPositionFromTo(
                        $"Detected macro recursion; was about to expand mixin macro '{macroName}', but this macro is already in the middle of expanding. The macro expansion stack is currently '{reader.GetMacroStackString().AsSpan()}'.",
                        startPos, reader.Pos);
                    reader.SkipToEndOfCurrentStatement();
                    return false;
                }

                reader.CurrentMacroStack.Add(macro);
                try
                {
                    if (!macro->ReadMacroReferenceParametersIfAny(ref reader, in startPos, out var parameters))
                    {
                        reader.SkipToEndOfCurrentStatement();
                        return true;
                    }

                    var macroReader = macro->BuildMacroTextAndMakeReader(ref reader, parameters);
                    // The expansion is read until '}' or its end, with invalid members logged
                    // inside macroReader and then summarised on the outer reader below.
                    ParseAllStyleMembersInScope(ref macroReader);
                    if (macroReader.AnyErrorsLogged)
                    {
                        reader.LogErrorAtPositionFromTo(
                            $"Parsing of mixin macro '{macro->MakeSignatureString(reader.ScratchArena).AsSpan()}' caused errors.",
                            $"The macro expanded to the following text:\n\n{macroReader.Text}",
                            startPos, reader.Pos);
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
                reader.SetPos(startPos);
                return false;
            }
        }

        /// <summary>
        /// Handles '$name = expression;'. The variable goes into the innermost active scope, and
        /// its value is stored either as a constant or as a compiled program. Every path after '$'
        /// returns true.
        /// </summary>
        public static bool ParseVariableDeclaration(ref Reader reader)
        {
            if(reader.EatSemantic('$'))
            {
                reader.SkipToNextSemanticTokenOrFileEnd();
                var varNameStart = reader.Pos;
                if(!reader.TryReadIdentifierSemantic(out var variableName))
                {
                    reader.LogErrorForNextSemanticToken("Expected variable identifier.");
                    reader.SkipToEndOfCurrentStatement();
                    return true;
                }
                var varNameEnd = reader.Pos;

                // The name is converted to a TagId and checked against ReservedVariableNames
                // before any lookup or registration.
                if(ReservedVariableNames.Contains((TagId)variableName.ToString()))
                {
                    reader.LogErrorAtPositionFromTo(
                        $"The variable name '{variableName}' is reserved for special pre-declared variables.",
                        varNameStart, varNameEnd);
                    reader.SkipToEndOfCurrentStatement();
                    return true;
                }

                if(!reader.EatSemantic('='))
                {
                    reader.LogErrorForNextSemanticToken("Expected '=' after variable identifier");
                    reader.SkipToEndOfCurrentStatement();
                    return true;
                }

                reader.SkipToNextSemanticTokenOrFileEnd();
                var exprStartPos = reader.Pos;

                if(!ParseValueExpression(ref reader, out var expr, 0, true))
                {
                    // On an invalid expression the reader is rewound to the expression start, so
                    // the whole rest of the statement can be captured for the message and skipped.
                    reader.SetPos(exprStartPos);
                    var exprText = reader.SkipToEndOfCurrentStatement();
                    reader.LogErrorAtPositionFromTo($"Invalid expression '{exprText}' for variable '{variableName}'.", exprStartPos, reader.Pos);
                    reader.ExpectSemantic(';');
                    return true;
                }

                var exprType = expr.GetExprType();

                // The scope follows the reader's state: a current modifier wins over a current
                // style, and with neither the variable belongs to the stylesheet.
                Reader.VariableLookupScope scope;
                if (reader.CurrentModifier.DataPtr != null)
                    scope = Reader.VariableLookupScope.Modifier;
                else if(reader.CurrentStyle != null)
                    scope = Reader.VariableLookupScope.Style;
                else
                    scope = Reader.VariableLookupScope.StyleSheet;

                // An existing variable in that lookup scope is reused, and its type must equal the
                // new expression's type. Otherwise a new variable is registered in the current
                // scope with the expression's type.
                if(reader.TryGetVariable(TagId.FromString(variableName.ToString()), out var variableData, scope))
                {
                    if(variableData->Type != exprType)
                    {
                        reader.LogErrorAtPositionFromTo($"Variable type mismatch; existing variable '{variableName}' is of type '{variableData->Type}' but expression to assign is of type '{exprType}'.", exprStartPos, reader.Pos);
                    }
                }
                else
                {
                    if(!reader.CurrentScope_TryRegisterVariable(TagId.FromString(variableName.ToString()), exprType, out variableData))
                    {
                        reader.LogErrorAtPositionFromTo($"Failed to register variable '{variableName}'. This indicates a bug in the stylesheet.", varNameStart, varNameEnd);
                        reader.SkipToEndOfCurrentStatement();
                        return true;
                    }
                }



                // A constant value first clears any program attached to the variable, so the
                // constant replaces the computed value.
                if (expr.IsConstant)
                {
                    if (variableData->IsProgramControlled)
                        variableData->ClearProgram(reader.AllocationContext);

                    variableData->SetValueFromConstant(in expr.ConstantData);
                }
                else
                {
                    // Non-constant expressions are written as instructions into a builder backed
                    // by the scratch arena. SetProgram then stores the program using the reader's
                    // AllocationContext.
                    ProgramBuilder program = default;
                    program.StartWriting(reader.ScratchArena);
                    Instructions.WriteExpression(ref program, expr.Node);
                    variableData->SetProgram(ref program, reader.AllocationContext);
                }

                // When the trailing ';' is missing, the rest of the statement is skipped so the
                // next member starts cleanly.
                if(!reader.ExpectSemantic(';'))
                {
                    reader.SkipToEndOfCurrentStatement();
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Declares a shape in the current scope, either under an explicit name or an anonymous
        /// name generated by the scope.
        /// </summary>
        public static bool ParseStyleShapeDeclaration(ref Reader reader)
        {
            // shape = ...; or shape mystylehere = ...; 
            if(reader.EatIdentifierSemantic("shape"))
            {
                reader.SkipToNextSemanticTokenOrFileEnd();
                var shapeNameStart = reader.Pos;
                ReadOnlySpan<char> shapeName = default;
                // After 'shape' the text may be '= expr' (anonymous), 'name = expr' (named), or
                // the shape expression directly. For 'shape rect(...)' the identifier is not
                // followed by '=', so the reader is rewound to shapeNameStart and 'rect' becomes
                // part of the expression, with an anonymous name.
                if(reader.EatSemantic('='))
                {
                    shapeName = reader.CurrentScope_GetNextAnonymousShapeName();
                } 
                else if(reader.TryReadIdentifierSemantic(out var recognizedIdentifier))
                {
                    if(reader.EatSemantic('='))
                    {
                        shapeName = recognizedIdentifier;
                    }
                    else
                    {
                        reader.SetPos(shapeNameStart);
                        shapeName = reader.CurrentScope_GetNextAnonymousShapeName();
                    }
                }
                else
                {
                    shapeName = reader.CurrentScope_GetNextAnonymousShapeName();
                }

                reader.SkipToNextSemanticTokenOrFileEnd();
                var shapeStartPos = reader.Pos;
                if(!ParseShape(ref reader, out var result))
                {
                    // On failure the reader is rewound to the expression start so the rest of the
                    // statement is captured for the message and skipped, and the statement still
                    // counts as handled.
                    reader.SetPos(shapeStartPos);
                    var shapeTokenText = reader.SkipToEndOfCurrentStatement();
                    reader.LogErrorForNextSemanticToken(
                        $"Expected valid shape expression after declaration of shape '{shapeName}', but got invalid expression '{shapeTokenText}'.");
                    reader.ExpectSemantic(';');
                    return true;
                }

                // The parsed shape is registered under the chosen name before the trailing ';' is
                // checked.
                reader.CurrentScope_SetShape(shapeName, result);
                reader.ExpectSemantic(';');

                return true;
            }

            return false;
        }
    }
}
