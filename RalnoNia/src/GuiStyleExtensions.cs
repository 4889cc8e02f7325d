/*
 * Applies stylesheet styles to layout nodes and builds styles through chained setters. The
 * StyledNode overloads push the node's tag onto the selector system, look up the composite style
 * for that tag, set any style variables, apply the style to the node and pop the tag again. The
 * shorter overloads create the node or derive its interactable state first, then funnel into
 * those. EnterStyledNode opens the node's layout scope and applies the style, but leaves the tag
 * pushed and returns the scope together with the style pointer and content percentage. GuiStyle
 * setters write straight through the style pointer and return the same handle for chaining, while
 * ConditionalStyleModifier setters store a value in the modifier's slot for one style flag and
 * bump the owning style's version after every write.
 */
using System.Numerics;
using RalnoNia.Memory;

namespace RalnoNia;

public static partial class GuiStyleExtensions
{
    /// <summary>
    /// Copies the style to the provided LayoutNode, calculates layout (if applicable) and tracks style versioning
    /// </summary>
    /// <param name="gui">gui object</param>
    /// <param name="tagId">style tag/id</param>
    /// <param name="node">node to have style applied to</param>
    /// <param name="interactable">node's interactible states</param>
    /// <param name="variables">variables used by the style</param>
    /// <param name="modifiers">modifiers applied to the style</param>
    public static unsafe void StyledNode(this Gui gui, TagId tagId, LayoutNode node, Interactable interactable,
        Span<StyleVariable> variables, ReadOnlySpan<TagId> modifiers)
    {
        // The tag is pushed before the lookup and popped at the end of the method whether or not a
        // style was found, so the selector stack is back to its entry state on return, and both
        // the lookup and the apply run with this node's tag and modifiers pushed.
        gui.InternalData.SelectorSystem.PushTag(interactable, tagId, in modifiers);
        // When no composite style exists for the tag, the node is left as it was and the variables
        // are not used; only the push and pop take effect.
        if (StyleSheet.Internal.TryGetCompositeStyle(gui, tagId, out GuiStyleData* style))
        {
            // The caller's variables are set on the style's own variable storage, with
            // gui.Storage.Scratch as working memory, before the apply call, so they are in place
            // when the style is applied to the node.
            style->Variables.SetVariables(variables, gui.Storage.Scratch, out View<RalnoNia.Internal.VariableStorage.SetValueCommand> commands);           
            // The same modifiers that were pushed with the tag are passed on to the apply step;
            // the float that ApplyAndCaptureState reports is discarded.
            GuiStyleData.ApplyAndCaptureState(gui.StyleSheet, style, gui, node, interactable, modifiers, out float _);
        }
        gui.InternalData.SelectorSystem.PopTag();
    }
    
    /// <summary>
    /// Same push, lookup, set, apply and pop sequence as the overload above, but with no modifiers;
    /// after applying, it also copies every variable change into its destination, so the values
    /// stay set after the call returns.
    /// </summary>
    public static unsafe void StyledNode(this Gui gui, TagId tagId, LayoutNode node, Interactable interactable, Span<StyleVariable> variables)
    {
        gui.InternalData.SelectorSystem.PushTag(interactable, tagId);
        if (StyleSheet.Internal.TryGetCompositeStyle(gui, tagId, out GuiStyleData* style))
        {
            style->Variables.SetVariables(variables, gui.Storage.Scratch, out View<RalnoNia.Internal.VariableStorage.SetValueCommand> commands);           
            // default here is an empty ReadOnlySpan<TagId>, so the style is applied with no
            // modifiers, matching the PushTag call that received none.
            GuiStyleData.ApplyAndCaptureState(gui.StyleSheet, style, gui, node, interactable, default, out float _);
            
            // Only update this if the call is permanent, otherwise just apply the styles
            foreach (RalnoNia.Internal.VariableStorage.SetValueCommand command in commands)
            {
                command.Dest->Value = command.Value;
                unsafe
                {
                    // RuntimeValue gets the same value as Value, so both read the caller's setting
                    // after this call.
                    command.Dest->RuntimeValue = command.Value;
                }
            }
        }
        gui.InternalData.SelectorSystem.PopTag();
    }
    
    /// <summary>
    /// Modifier-only overload: no variables are set; the push, lookup, apply and pop steps are
    /// unchanged.
    /// </summary>
    public static unsafe void StyledNode(this Gui gui, TagId tagId, LayoutNode node, Interactable interactable,
         ReadOnlySpan<TagId> modifiers)
    {
        gui.InternalData.SelectorSystem.PushTag(interactable, tagId, in modifiers);
        if (StyleSheet.Internal.TryGetCompositeStyle(gui, tagId, out GuiStyleData* style))
        {
            GuiStyleData.ApplyAndCaptureState(gui.StyleSheet, style, gui, node, interactable, modifiers, out float _);
        }
        gui.InternalData.SelectorSystem.PopTag();
    }
    
    /// <summary>
    /// The caller supplies an interactable that has already been computed, and an empty modifier
    /// span is passed to both the selector system and the apply step.
    /// </summary>
    public static unsafe void StyledNode(this Gui gui, TagId tagId, LayoutNode node, Interactable interactable)
    {
        gui.InternalData.SelectorSystem.PushTag(interactable, tagId);
        if (StyleSheet.Internal.TryGetCompositeStyle(gui, tagId, out GuiStyleData* style))
        {
            GuiStyleData.ApplyAndCaptureState(gui.StyleSheet, style, gui, node, interactable, default, out float _);
        }
        gui.InternalData.SelectorSystem.PopTag();
    }
    
    public static unsafe void StyledNode(this Gui gui, TagId tagId, LayoutNode node)
    {
        // The interactable is derived from the node using the same tag, so one tag drives both the
        // interaction state and the style lookup.
        Interactable interactable = node.GetInteractable(tagId);
        gui.InternalData.SelectorSystem.PushTag(interactable, tagId);
        if (StyleSheet.Internal.TryGetCompositeStyle(gui, tagId, out GuiStyleData* style))
        {
            GuiStyleData.ApplyAndCaptureState(gui.StyleSheet, style, gui, node, interactable, default, out float _);
        }
        gui.InternalData.SelectorSystem.PopTag();
    }
    
    /// <summary>
    /// Creates a fresh node on the Gui, styles it with the given modifiers and returns it, so the
    /// caller can keep configuring the node.
    /// </summary>
    public static LayoutNode StyledNode(this Gui gui, TagId tagId, ReadOnlySpan<TagId> modifiers)
    {
        LayoutNode node = gui.Node();
        // The interactable comes from the parameterless GetInteractable here, unlike the tag-based
        // call in the node-only overload.
        Interactable interactable = node.GetInteractable();
        
        StyledNode(gui, tagId, node, interactable, modifiers);
        return node;
    }

    /// <summary>
    /// Creates a fresh node and styles it through the node-only overload, which derives the
    /// interactable from the tag.
    /// </summary>
    public static LayoutNode StyledNode(this Gui gui, TagId tagId)
    {
        LayoutNode node = gui.Node();
        StyledNode(gui, tagId, node);
        return node;
    }
    
    /// <summary>
    /// Forwards to the overload that takes an explicit interactable, using
    /// node.GetInteractable(tagId) for it.
    /// </summary>
    public static EnteredLayoutNodeScopeStyle EnterStyledNode(this Gui gui, TagId tagId, LayoutNode node, ReadOnlySpan<TagId> modifiers)
    {
        return gui.EnterStyledNode(tagId, node, node.GetInteractable(tagId), modifiers);
    }
    
    /// <summary>
    /// Creates a new node and enters it through the overload taking only a tag and a node, so no
    /// modifiers or variables are involved.
    /// </summary>
    public static EnteredLayoutNodeScopeStyle EnterStyledNode(this Gui gui, TagId tagId)
    {
        return gui.EnterStyledNode(tagId, gui.Node());
    }
    
    /// <summary>
    /// Creates a new node, then goes through the overload taking a node and variables, which hands
    /// off to EnterStyle.
    /// </summary>
    public static EnteredLayoutNodeScopeStyle EnterStyledNode(this Gui gui, TagId tagId, Span<StyleVariable> variables)
    {
        return gui.EnterStyledNode(tagId, gui.Node(), variables);
    }
    
    /// <summary>
    /// Despite its name, this creates a new node and goes through the EnterStyledNode overload
    /// taking a node and modifiers, so it yields the same result as the tag-and-modifiers
    /// EnterStyledNode overload below.
    /// </summary>
    public static EnteredLayoutNodeScopeStyle EnterStyle(this Gui gui, TagId tagId, ReadOnlySpan<TagId> modifiers)
    {
        return gui.EnterStyledNode(tagId, gui.Node(), modifiers);
    }
    
    /// <summary>
    /// Resolves the interactable from the node and tag, then forwards to EnterStyle along with the
    /// variables.
    /// </summary>
    public static EnteredLayoutNodeScopeStyle EnterStyledNode(this Gui gui, TagId tagId, LayoutNode node, Span<StyleVariable> variables)
    {
        return gui.EnterStyle(tagId, node, node.GetInteractable(tagId), variables);
    }
    
    /// <summary>
    /// Creates a node, derives its interactable from the tag and enters it with the given
    /// modifiers; this matches EnterStyle with a tag and modifiers.
    /// </summary>
    public static EnteredLayoutNodeScopeStyle EnterStyledNode(this Gui gui, TagId tagId, ReadOnlySpan<TagId> modifiers)
    {
        LayoutNode node = gui.Node();
        return gui.EnterStyledNode(tagId, node, node.GetInteractable(tagId), modifiers);
    }
    
    /// <summary>
    /// Enters the node's layout scope first, then pushes the tag and applies the style, returning
    /// everything the caller needs in one struct.
    /// </summary>
    public static unsafe EnteredLayoutNodeScopeStyle EnterStyledNode(this Gui gui, TagId tagId, LayoutNode node)
    {
        // These initial values are what the caller gets when no style is found: Style stays null
        // and ContentPercentage stays 1.0f, while the layout scope is still entered.
        EnteredLayoutNodeScopeStyle entered = new()
        {
          LayoutNodeScope = node.Enter(),
          ContentPercentage = 1.0f,
          Interactable = node.GetInteractable(tagId),
          Style = null
        };

        // No PopTag follows in this method, so the tag is still on the selector stack when it
        // returns, while the caller works inside the entered scope.
        gui.InternalData.SelectorSystem.PushTag(entered.Interactable, tagId);

        // The lookup writes straight into entered.Style, so on success the returned struct carries
        // the composite style pointer.
        if (StyleSheet.Internal.TryGetCompositeStyle(gui, tagId, out entered.Style))
        {
            // Apply is used here, not ApplyAndCaptureState, and its float output overwrites the
            // 1.0f default in ContentPercentage.
            GuiStyleData.Apply(gui.StyleSheet, entered.Style, gui, node, entered.Interactable, default, out entered.ContentPercentage);
        }
        return entered;
    }
    
    /// <summary>
    /// EnterStyledNode with a given interactable and modifiers: the tag is pushed with the
    /// modifiers and stays pushed while the caller works inside the entered scope.
    /// </summary>
    public static unsafe EnteredLayoutNodeScopeStyle EnterStyledNode(this Gui gui, TagId tagId, LayoutNode node, Interactable interactable, ReadOnlySpan<TagId> modifiers)
    {
        EnteredLayoutNodeScopeStyle entered = new()
        {
            LayoutNodeScope = node.Enter(),
            ContentPercentage = 1.0f,
            Interactable = interactable,
            Style = null
        };
        gui.InternalData.SelectorSystem.PushTag(interactable, tagId, in modifiers);
        if (StyleSheet.Internal.TryGetCompositeStyle(gui, tagId, out entered.Style))
            GuiStyleData.Apply(gui.StyleSheet, entered.Style, gui, node, interactable, modifiers, out entered.ContentPercentage);
        return entered;
    }

    /// <summary>
    /// EnterStyledNode with the caller's variables set on the style before it is applied.
    /// </summary>
    public static unsafe EnteredLayoutNodeScopeStyle EnterStyle(this Gui gui, TagId tagId, LayoutNode node, Interactable interactable, Span<StyleVariable> variables)
    {
        EnteredLayoutNodeScopeStyle entered = new()
        {
            LayoutNodeScope = node.Enter(),
            ContentPercentage = 1.0f,
            Interactable = interactable,
            Style = null
        };
        gui.InternalData.SelectorSystem.PushTag(interactable, tagId);
        if (StyleSheet.Internal.TryGetCompositeStyle(gui, tagId, out entered.Style))
        {
            entered.Style->Variables.SetVariables(variables, gui.Storage.Scratch, out _);
            GuiStyleData.Apply(gui.StyleSheet, entered.Style, gui, node, interactable, default, out entered.ContentPercentage);
        }
        return entered;
    }

    /// <summary>
    /// General form of the condition helpers. The condition type and duration go straight to the
    /// style data, and the modifier it returns is the one the ConditionalStyleModifier setters
    /// below write into.
    /// </summary>
    public static unsafe ConditionalStyleModifier OnCondition(this GuiStyle style, ConditionType type, float duration)
    {
        return style.StylePtr->OnCondition(type, duration);
    }
    
    /// <summary>
    /// Adds a hover condition to the conditional style
    /// </summary>
    /// <param name="style">style</param>
    /// <returns>Type of conditional stylization</returns>
    public static unsafe ConditionalStyleModifier OnHover(this GuiStyle style)
    {
        // Forwards to the style data with no duration argument.
        return style.StylePtr->OnHover();
    }
    
    /// <summary>
    /// Adds a hover condition to the conditional style with a defined duration
    /// </summary>
    /// <param name="style">style</param>
    /// <param name="duration">amount of time to be hovering</param>
    /// <returns>Type of conditional stylization</returns>
    public static unsafe ConditionalStyleModifier OnHover(this GuiStyle style, float duration)
    {
        return style.StylePtr->OnHover(duration);
    }
    
    /// <summary>
    /// Adds a hold condition to the conditional style
    /// </summary>
    /// <param name="style">style</param>
    /// <returns>Type of conditional stylization</returns>
    public static unsafe ConditionalStyleModifier OnHold(this GuiStyle style)
    {
        return style.StylePtr->OnHold();
    }
    
    /// <summary>
    /// Adds a hold condition to the conditional style with a defined duration
    /// </summary>
    /// <param name="style">style</param>
    /// <param name="duration">amount of time to be hold</param>
    /// <returns>Type of conditional stylization</returns>
    public static unsafe ConditionalStyleModifier OnHold(this GuiStyle style, float duration)
    {
        return style.StylePtr->OnHold(duration);
    }
    
    /// <summary>
    /// Adds a modifier condition to the conditional style
    /// </summary>
    /// <param name="style">style</param>
    /// <param name="modifier">modifier</param>
    /// <param name="duration">amount of time for blending to be active</param>
    /// <returns>Type of conditional stylization</returns>
    public static unsafe ConditionalStyleModifier OnModifier(this GuiStyle style, string modifier, float duration)
    {
        // The string is converted with TagId's explicit cast before being forwarded, so string and
        // int modifiers end up as the same key type.
        return style.StylePtr->OnModifier((TagId)modifier, duration);
    }
    
    /// <summary>
    /// Adds a modifier condition to the conditional style
    /// </summary>
    /// <param name="style">style</param>
    /// <param name="modifier">modifier</param>
    /// <param name="duration">amount of time for blending to be active</param>
    /// <returns>Type of conditional stylization</returns>
    public static unsafe ConditionalStyleModifier OnModifier(this GuiStyle style, int modifier, float duration)
    {
        // The int goes through the same TagId cast as the string overload before being forwarded.
        return style.StylePtr->OnModifier((TagId)modifier, duration);
    }

    public static unsafe ConditionalStyleModifier OnSelector(this GuiStyle style, Selector selector, float duration, bool overrideOldDuration = true)
    {
        // overrideOldDuration defaults to true and is forwarded unchanged, together with the
        // selector and duration.
        return style.StylePtr->OnSelector(selector, duration, overrideOldDuration);
    }
    
    /// <summary>
    /// Every GuiStyle setter follows this shape: it writes through StylePtr into the style data and
    /// returns the same handle. Chained calls therefore all modify the one style that StylePtr
    /// points to.
    /// </summary>
    public static unsafe GuiStyle ZIndex(this GuiStyle style, int zindex)
    {
        style.StylePtr->ZIndex(zindex);
        return style;
    }
    
    public static unsafe GuiStyle Font(this GuiStyle style, PgFont textfont)
    {
        // Sets the font on the style data and returns the handle for the next setter in the chain.
        style.StylePtr->Font(textfont);
        return style;
    }
    
    public static unsafe GuiStyle FontSize(this GuiStyle style, float textsize)
    {
        style.StylePtr->FontSize(textsize);
        return style;
    }
    
    public static unsafe GuiStyle TextColor(this GuiStyle style, PgColor textcolor)
    {
        style.StylePtr->TextColor(textcolor);
        return style;
    }
    
    public static unsafe GuiStyle BlendColor(this GuiStyle style, PgColor blendcolor)
    {
        style.StylePtr->BlendColor(blendcolor);
        return style;
    }
    
    public static unsafe GuiStyle TextAlign(this GuiStyle style, Vector2 textalign)
    {
        style.StylePtr->TextAlign(textalign);
        return style;
    }

    public static unsafe GuiStyle TextOffset(this GuiStyle style, Vector2 textoffset)
    {
        style.StylePtr->TextOffset(textoffset);
        return style;
    }
    
    public static unsafe GuiStyle LineHeight(this GuiStyle style, float lineheight)
    {
        style.StylePtr->LineHeight(lineheight);
        return style;
    }
    
    public static unsafe GuiStyle Translate(this GuiStyle style, Vector2 translate)
    {
        style.StylePtr->Translate(translate);
        return style;
    }
    
    public static unsafe GuiStyle Scale(this GuiStyle style, Vector2 scale)
    {
        style.StylePtr->Scale(scale);
        return style;
    }
    
    public static unsafe GuiStyle ScalePivot(this GuiStyle style, Vector2 scalepivot)
    {
        style.StylePtr->ScalePivot(scalepivot);
        return style;
    }
    
    public static unsafe GuiStyle Rotation(this GuiStyle style, float rotation)
    {
        style.StylePtr->Rotation(rotation);
        return style;
    }
    
    public static unsafe GuiStyle RotationPivot(this GuiStyle style, Vector2 rotationpivot)
    {
        style.StylePtr->RotationPivot(rotationpivot);
        return style;
    }
    
    public static unsafe GuiStyle ClipContent(this GuiStyle style, ClipContentMode clipcontent)
    {
        style.StylePtr->ClipContent(clipcontent);
        return style;
    }
    
    /// <summary>
    /// Size values for width and height, and for their minimum and maximum forms, are passed
    /// through unchanged; any resolution of Size happens in the style data.
    /// </summary>
    public static unsafe GuiStyle Width(this GuiStyle style, Size width)
    {
        style.StylePtr->Width(width);
        return style;
    }
    
    public static unsafe GuiStyle Height(this GuiStyle style, Size height)
    {
        style.StylePtr->Height(height);
        return style;
    }
    
    public static unsafe GuiStyle MinWidth(this GuiStyle style, Size minwidth)
    {
        style.StylePtr->MinWidth(minwidth);
        return style;
    }
    
    public static unsafe GuiStyle MinHeight(this GuiStyle style, Size minheight)
    {
        style.StylePtr->MinHeight(minheight);
        return style;
    }
    
    public static unsafe GuiStyle MaxWidth(this GuiStyle style, Size maxwidth)
    {
        style.StylePtr->MaxWidth(maxwidth);
        return style;
    }
    
    public static unsafe GuiStyle MaxHeight(this GuiStyle style, Size maxheight)
    {
        style.StylePtr->MaxHeight(maxheight);
        return style;
    }
    
    public static unsafe GuiStyle GapX(this GuiStyle style, Gap gap)
    {
        style.StylePtr->GapX(gap);
        return style;
    }
    
    public static unsafe GuiStyle GapY(this GuiStyle style, Gap gap)
    {
        style.StylePtr->GapY(gap);
        return style;
    }
    
    public static unsafe GuiStyle MarginLeft(this GuiStyle style, Margin marginleft)
    {
        style.StylePtr->MarginLeft(marginleft);
        return style;
    }
    
    public static unsafe GuiStyle MarginRight(this GuiStyle style, Margin marginright)
    {
        style.StylePtr->MarginRight(marginright);
        return style;
    }
    
    public static unsafe GuiStyle MarginTop(this GuiStyle style, Margin margintop)
    {
        style.StylePtr->MarginTop(margintop);
        return style;
    }
    
    public static unsafe GuiStyle MarginBottom(this GuiStyle style, Margin marginbottom)
    {
        style.StylePtr->MarginBottom(marginbottom);
        return style;
    }
    
    public static unsafe GuiStyle PaddingLeft(this GuiStyle style, Padding paddingleft)
    {
        style.StylePtr->PaddingLeft(paddingleft);
        return style;
    }
    
    public static unsafe GuiStyle PaddingRight(this GuiStyle style, Padding paddingright)
    {
        style.StylePtr->PaddingRight(paddingright);
        return style;
    }
    
    public static unsafe GuiStyle PaddingTop(this GuiStyle style, Padding paddingtop)
    {
        style.StylePtr->PaddingTop(paddingtop);
        return style;
    }
    
    public static unsafe GuiStyle PaddingBottom(this GuiStyle style, Padding paddingbottom)
    {
        style.StylePtr->PaddingBottom(paddingbottom);
        return style;
    }
    
    public static unsafe GuiStyle Wrap(this GuiStyle style, uint wrap)
    {
        style.StylePtr->Wrap(wrap);
        return style;
    }
    
    public static unsafe GuiStyle FlowDir(this GuiStyle style, Axis flowdir)
    {
        style.StylePtr->FlowDir(flowdir);
        return style;
    }
    
    public static unsafe GuiStyle PositionType(this GuiStyle style, PositionType positiontype)
    {
        style.StylePtr->PositionType(positiontype);
        return style;
    }
    
    public static unsafe GuiStyle PosX(this GuiStyle style, RelativePos posx)
    {
        style.StylePtr->PosX(posx);
        return style;
    }
    
    public static unsafe GuiStyle PosY(this GuiStyle style, RelativePos posy)
    {
        style.StylePtr->PosY(posy);
        return style;
    }
    
    public static unsafe GuiStyle Spacing(this GuiStyle style, Spacing spacing)
    {
        style.StylePtr->Spacing(spacing);
        return style;
    }

    public static unsafe GuiStyle ContentOffsetX(this GuiStyle style, Offset contentOffsetX)
    {
        style.StylePtr->ContentOffsetX(contentOffsetX);
        return style;
    }
    
    public static unsafe GuiStyle ContentOffsetY(this GuiStyle style, Offset contentOffsetY)
    {
        style.StylePtr->ContentOffsetY(contentOffsetY);
        return style;
    }
    
    public static unsafe GuiStyle ContentAlignX(this GuiStyle style, float contentalignx)
    {
        style.StylePtr->ContentAlignX(contentalignx);
        return style;
    }
    
    public static unsafe GuiStyle ContentAlignY(this GuiStyle style, float contentaligny)
    {
        style.StylePtr->ContentAlignY(contentaligny);
        return style;
    }

    public static unsafe GuiStyle BackgroundColor(this GuiStyle style, PgColor backgroundcolor)
    {
        style.StylePtr->BackgroundColor(backgroundcolor);
        return style;
    }
    
    /// <summary>
    /// ContentPercentage set here is the kind of value that EnterStyledNode reads back through
    /// Apply when the style is used.
    /// </summary>
    public static unsafe GuiStyle ContentPercentage(this GuiStyle style, float contentPercentage)
    {
        style.StylePtr->ContentPercentage(contentPercentage);
        return style;
    }
    
    public static unsafe GuiStyle TextContent(this GuiStyle style, ReadOnlySpan<char> textContent)
    {
        style.StylePtr->TextContent(textContent);
        return style;
    }
    
    /// <summary>
    /// Every conditional setter follows this shape: GetOrCreateValue returns a ref to the
    /// modifier's slot for a style flag, the value is stored through that ref, and the owning
    /// style's version is then incremented. The second argument has the flag's bits set, the third
    /// has every bit below them set, and the fourth is how many bits the second holds.
    /// </summary>
    public static unsafe ConditionalStyleModifier ZIndex(this ConditionalStyleModifier modifier, int zindex)
    {
        // Worked example: 1UL << 0 is 1 (bit 0 only), (1UL << 0) - 1 is 0 because no bits lie
        // below it, and the count is 1.
        ref var var = ref modifier.GetOrCreateValue<int>(StyleFlags.ZIndex, 1UL << 0, (1UL << 0) - 1, 1);
        var.Value = zindex;
        // The version is bumped on every call, even if the stored value did not change, so each
        // conditional write always produces a new version.
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier Font(this ConditionalStyleModifier modifier, PgFont textfont)
    {
        ref var var = ref modifier.GetOrCreateValue<PgFont>(StyleFlags.Font, 1UL << 1, (1UL << 1) - 1, 1);
        var.Value = textfont;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier FontSize(this ConditionalStyleModifier modifier, float textsize)
    {
        ref var var = ref modifier.GetOrCreateValue<float>(StyleFlags.FontSize, 1UL << 2, (1UL << 2) - 1, 1);
        var.Value = textsize;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier TextColor(this ConditionalStyleModifier modifier, PgColor textcolor)
    {
        // Colours take two bits. 3UL << 3 is 24 (bits 3 and 4), (1UL << 3) - 1 is 7 (bits 0 to 2),
        // and the count is 2. BlendColor then takes bits 5 and 6.
        ref var var = ref modifier.GetOrCreateValue<PgColor>(StyleFlags.TextColor, 3UL << 3, (1UL << 3) - 1, 2);
        var.Value = textcolor;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier BlendColor(this ConditionalStyleModifier modifier, PgColor blendcolor)
    {
        ref var var = ref modifier.GetOrCreateValue<PgColor>(StyleFlags.BlendColor, 3UL << 5, (1UL << 5) - 1, 2);
        var.Value = blendcolor;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }
    
    public static unsafe ConditionalStyleModifier TextAlign(this ConditionalStyleModifier modifier, Vector2 textalign)
    {
        // After the two colour pairs, TextAlign starts at bit 7: 1UL << 7 is 128 and the lower
        // mask is 127.
        ref var var = ref modifier.GetOrCreateValue<Vector2>(StyleFlags.TextAlign, 1UL << 7, (1UL << 7) - 1, 1);
        var.Value = textalign;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier TextOffset(this ConditionalStyleModifier modifier, Vector2 textoffset)
    {
        ref var var = ref modifier.GetOrCreateValue<Vector2>(StyleFlags.TextOffset, 1UL << 8, (1UL << 8) - 1, 1);
        var.Value = textoffset;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier LineHeight(this ConditionalStyleModifier modifier, float lineheight)
    {
        // LineHeight uses 1UL << 11, which is 2048, with a lower mask of 2047; no setter in this
        // class uses bits 9 and 10.
        ref var var = ref modifier.GetOrCreateValue<float>(StyleFlags.LineHeight, 1UL << 11, (1UL << 11) - 1, 1);
        var.Value = lineheight;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier Translate(this ConditionalStyleModifier modifier, Vector2 translate)
    {
        ref var var = ref modifier.GetOrCreateValue<Vector2>(StyleFlags.Translate, 1UL << 12, (1UL << 12) - 1, 1);
        var.Value = translate;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }
    
    public static unsafe ConditionalStyleModifier Scale(this ConditionalStyleModifier modifier, Vector2 scale)
    {
        ref var var = ref modifier.GetOrCreateValue<Vector2>(StyleFlags.Scale, 1UL << 13, (1UL << 13) - 1, 1);
        var.Value = scale;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier ScalePivot(this ConditionalStyleModifier modifier, Vector2 scalepivot)
    {
        ref var var = ref modifier.GetOrCreateValue<Vector2>(StyleFlags.ScalePivot, 1UL << 14, (1UL << 14) - 1, 1);
        var.Value = scalepivot;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }
    
    public static unsafe ConditionalStyleModifier Rotation(this ConditionalStyleModifier modifier, float rotation)
    {
        ref var var = ref modifier.GetOrCreateValue<float>(StyleFlags.Rotation, 1UL << 15, (1UL << 15) - 1, 1);
        var.Value = rotation;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier RotationPivot(this ConditionalStyleModifier modifier, Vector2 rotationpivot)
    {
        ref var var = ref modifier.GetOrCreateValue<Vector2>(StyleFlags.RotationPivot, 1UL << 16, (1UL << 16) - 1, 1);
        var.Value = rotationpivot;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }
    
    public static unsafe ConditionalStyleModifier ClipContent(this ConditionalStyleModifier modifier, ClipContentMode clipcontent)
    {
        ref var var = ref modifier.GetOrCreateValue<ClipContentMode>(StyleFlags.ClipContent, 1UL << 17, (1UL << 17) - 1, 1);
        var.Value = clipcontent;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier Width(this ConditionalStyleModifier modifier, Size width)
    {
        // Width and the size setters after it each take one bit, from 18 for Width up to 23 for
        // MaxHeight, in the same order as their GuiStyle counterparts.
        ref var var = ref modifier.GetOrCreateValue<Size>(StyleFlags.Width, 1UL << 18, (1UL << 18) - 1, 1);
        var.Value = width;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier Height(this ConditionalStyleModifier modifier, Size height)
    {
        ref var var = ref modifier.GetOrCreateValue<Size>(StyleFlags.Height, 1UL << 19, (1UL << 19) - 1, 1);
        var.Value = height;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier MinWidth(this ConditionalStyleModifier modifier, Size minwidth)
    {
        ref var var = ref modifier.GetOrCreateValue<Size>(StyleFlags.MinWidth, 1UL << 20, (1UL << 20) - 1, 1);
        var.Value = minwidth;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier MinHeight(this ConditionalStyleModifier modifier, Size minheight)
    {
        ref var var = ref modifier.GetOrCreateValue<Size>(StyleFlags.MinHeight, 1UL << 21, (1UL << 21) - 1, 1);
        var.Value = minheight;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }
    
    public static unsafe ConditionalStyleModifier MaxWidth(this ConditionalStyleModifier modifier, Size maxwidth)
    {
        ref var var = ref modifier.GetOrCreateValue<Size>(StyleFlags.MaxWidth, 1UL << 22, (1UL << 22) - 1, 1);
        var.Value = maxwidth;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier MaxHeight(this ConditionalStyleModifier modifier, Size maxheight)
    {
        ref var var = ref modifier.GetOrCreateValue<Size>(StyleFlags.MaxHeight, 1UL << 23, (1UL << 23) - 1, 1);
        var.Value = maxheight;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier GapX(this ConditionalStyleModifier modifier, Gap gap)
    {
        ref var var = ref modifier.GetOrCreateValue<Gap>(StyleFlags.GapX, 1UL << 24, (1UL << 24) - 1, 1);
        var.Value = gap;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier GapY(this ConditionalStyleModifier modifier, Gap gap)
    {
        ref var var = ref modifier.GetOrCreateValue<Gap>(StyleFlags.GapY, 1UL << 25, (1UL << 25) - 1, 1);
        var.Value = gap;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }
    
    public static unsafe ConditionalStyleModifier MarginLeft(this ConditionalStyleModifier modifier, Margin marginleft)
    {
        ref var var = ref modifier.GetOrCreateValue<Margin>(StyleFlags.MarginLeft, 1UL << 26, (1UL << 26) - 1, 1);
        var.Value = marginleft;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier MarginRight(this ConditionalStyleModifier modifier, Margin marginright)
    {
        ref var var = ref modifier.GetOrCreateValue<Margin>(StyleFlags.MarginRight, 1UL << 27, (1UL << 27) - 1, 1);
        var.Value = marginright;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier MarginTop(this ConditionalStyleModifier modifier, Margin margintop)
    {
        ref var var = ref modifier.GetOrCreateValue<Margin>(StyleFlags.MarginTop, 1UL << 28, (1UL << 28) - 1, 1);
        var.Value = margintop;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier MarginBottom(this ConditionalStyleModifier modifier, Margin marginbottom)
    {
        ref var var = ref modifier.GetOrCreateValue<Margin>(StyleFlags.MarginBottom, 1UL << 29, (1UL << 29) - 1, 1);
        var.Value = marginbottom;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }
    
    public static unsafe ConditionalStyleModifier PaddingLeft(this ConditionalStyleModifier modifier, Padding paddingleft)
    {
        ref var var = ref modifier.GetOrCreateValue<Padding>(StyleFlags.PaddingLeft, 1UL << 30, (1UL << 30) - 1, 1);
        var.Value = paddingleft;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier PaddingRight(this ConditionalStyleModifier modifier, Padding paddingright)
    {
        ref var var = ref modifier.GetOrCreateValue<Padding>(StyleFlags.PaddingRight, 1UL << 31, (1UL << 31) - 1, 1);
        var.Value = paddingright;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier PaddingTop(this ConditionalStyleModifier modifier, Padding paddingtop)
    {
        // The UL suffix makes this a 64-bit shift, so bit 32 and above are representable; with an
        // int, 1 << 32 would wrap around to 1 because the shift count is taken modulo 32.
        ref var var = ref modifier.GetOrCreateValue<Padding>(StyleFlags.PaddingTop, 1UL << 32, (1UL << 32) - 1, 1);
        var.Value = paddingtop;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier PaddingBottom(this ConditionalStyleModifier modifier, Padding paddingbottom)
    {
        ref var var = ref modifier.GetOrCreateValue<Padding>(StyleFlags.PaddingBottom, 1UL << 33, (1UL << 33) - 1, 1);
        var.Value = paddingbottom;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }
    
    public static unsafe ConditionalStyleModifier Wrap(this ConditionalStyleModifier modifier, uint wrap)
    {
        ref var var = ref modifier.GetOrCreateValue<uint>(StyleFlags.Wrap, 1UL << 34, (1UL << 34) - 1, 1);
        var.Value = wrap;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier FlowDir(this ConditionalStyleModifier modifier, Axis flowdir)
    {
        ref var var = ref modifier.GetOrCreateValue<Axis>(StyleFlags.FlowDir, 1UL << 35, (1UL << 35) - 1, 1);
        var.Value = flowdir;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }
    
    public static unsafe ConditionalStyleModifier PositionType(this ConditionalStyleModifier modifier, PositionType positiontype)
    {
        ref var var = ref modifier.GetOrCreateValue<PositionType>(StyleFlags.PositionType, 1UL << 36, (1UL << 36) - 1, 1);
        var.Value = positiontype;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier PosX(this ConditionalStyleModifier modifier, RelativePos posx)
    {
        ref var var = ref modifier.GetOrCreateValue<RelativePos>(StyleFlags.PosX, 1UL << 37, (1UL << 37) - 1, 1);
        var.Value = posx;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }
    
    public static unsafe ConditionalStyleModifier PosY(this ConditionalStyleModifier modifier, RelativePos posy)
    {
        ref var var = ref modifier.GetOrCreateValue<RelativePos>(StyleFlags.PosY, 1UL << 38, (1UL << 38) - 1, 1);
        var.Value = posy;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier Spacing(this ConditionalStyleModifier modifier, Spacing spacing)
    {
        ref var var = ref modifier.GetOrCreateValue<Spacing>(StyleFlags.Spacing, 1UL << 39, (1UL << 39) - 1, 1);
        var.Value = spacing;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier ContentOffsetX(this ConditionalStyleModifier modifier, Offset offset)
    {
        ref var var = ref modifier.GetOrCreateValue<Offset>(StyleFlags.ContentOffsetX, 1UL << 40, (1UL << 40) - 1, 1);
        var.Value = offset;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }
    
    public static unsafe ConditionalStyleModifier ContentOffsetY(this ConditionalStyleModifier modifier, Offset offset)
    {
        ref var var = ref modifier.GetOrCreateValue<Offset>(StyleFlags.ContentOffsetY, 1UL << 41, (1UL << 41) - 1, 1);
        var.Value = offset;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }
    
    public static unsafe ConditionalStyleModifier ContentAlignX(this ConditionalStyleModifier modifier, float contentalignx)
    {
        ref var var = ref modifier.GetOrCreateValue<float>(StyleFlags.ContentAlignX, 1UL << 42, (1UL << 42) - 1, 1);
        var.Value = contentalignx;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier ContentAlignY(this ConditionalStyleModifier modifier, float contentaligny)
    {
        ref var var = ref modifier.GetOrCreateValue<float>(StyleFlags.ContentAlignY, 1UL << 43, (1UL << 43) - 1, 1);
        var.Value = contentaligny;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier BackgroundColor(this ConditionalStyleModifier modifier, PgColor backgroundcolor)
    {
        // BackgroundColor again takes two bits: 3UL << 44 sets bits 44 and 45, the lower mask
        // covers bits 0 to 43, and the count is 2. ContentPercentage follows at bit 46.
        ref var var = ref modifier.GetOrCreateValue<PgColor>(StyleFlags.BackgroundColor, 3UL << 44, (1UL << 44) - 1, 2);
        var.Value = backgroundcolor;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }
    
    public static unsafe ConditionalStyleModifier ContentPercentage(this ConditionalStyleModifier modifier, float contentPercentage)
    {
        ref var var = ref modifier.GetOrCreateValue<float>(StyleFlags.ContentPercentage, 1UL << 46, (1UL << 46) - 1, 1);
        var.Value = contentPercentage;
        modifier.GetOwningStyle()->IncrementVersion();
        return modifier;
    }

    public static unsafe ConditionalStyleModifier TextContent(this ConditionalStyleModifier modifier, ReadOnlySpan<char> textContent)
    {
        // Text content takes bits 47 and 48 (3UL << 47, count 2), and its slot holds a View<char>
        // rather than the caller's span.
        ref RalnoNia.Internal.ModifierData<View<char>> var = ref modifier.GetOrCreateValue<View<char>>(StyleFlags.TextContent, 3UL << 47, (1UL << 47) - 1, 2);
        GuiStyleData* style = modifier.GetOwningStyle();
        // A ReadOnlySpan cannot be stored in the slot, so a view of the same length is allocated
        // from the owning style's AllocationContext and the characters are copied into it. The
        // modifier then keeps the text after the caller's buffer goes away. Each call allocates a
        // new view, and the previous one is not released here.
        View<char> alloc = style->AllocationContext.AllocView<char>(textContent.Length);
        textContent.CopyTo(alloc.AsSpan());
        var.Value = alloc;
        // The version is bumped only after the new view is stored, so anyone reading the new
        // version sees the new text.
        style->IncrementVersion();
        return modifier;
    }
}
