/*
 * Applying a style to a node. Variables and property programs are run first, then every
 * conditional modifier is tested (hover, hold, focus, selector, modifier tag, gui mode) and its
 * transition advanced: a modifier with a duration keeps its progress in the node's data scope and
 * eases towards 1 while its condition holds and back towards 0 after. Modifier values are blended
 * over the style's runtime values (numbers, vectors and colours lerp; layout sizes lerp when their
 * modes agree; the rest switch at the halfway point); values that only modifiers set are blended in
 * a scratch buffer. The result goes to the gui state (text, blend colour, z-index, transform, clip)
 * and to the node's layout; the background and the effect groups are drawn, and the runtime values
 * are set back to the base values for the next apply.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

public partial struct GuiStyleData
{
    /// <summary>
    /// ApplyValues leaves these five flags out of its per-flag loop and passes them together to
    /// CreateTransformFromFlags, so one transform is set per apply whichever of them are present.
    /// </summary>
    const StyleFlags TransformFlags = StyleFlags.Translate | StyleFlags.Scale | StyleFlags.ScalePivot | StyleFlags.Rotation | StyleFlags.RotationPivot;

    /// <summary>
    /// BlendValue reads and lerps the value of any flag in this set as size / 4 consecutive floats;
    /// TextAlign, a Vector2, blends as two floats.
    /// </summary>
    const StyleFlags FloatComponentFlags = StyleFlags.FontSize | StyleFlags.LineHeight | StyleFlags.Rotation | StyleFlags.ContentAlignX |
        StyleFlags.ContentAlignY | StyleFlags.ContentPercentage | StyleFlags.TextColor | StyleFlags.BlendColor | StyleFlags.BackgroundColor |
        StyleFlags.TextAlign | StyleFlags.TextOffset | TransformFlags;

    public static unsafe void Apply(StyleSheet styleSheet, GuiStyleData* style, Gui gui, LayoutNode node, Interactable e, ReadOnlySpan<TagId> modifiers, out float contentPercentage)
    {
        contentPercentage = 1.0f;
        // Must run before the Cached_ flag sets are read further down, since the split into base,
        // special and other flags depends on them.
        style->UpdateCachedValuesIfVersionIsDifferent(styleSheet);

        var ctx = new ProgramExecutionContext { Gui = gui, StyleSheet = styleSheet, Style = style, Node = node };
        var modifierCount = style->ConditionalModifiers.IsAllocated ? (int)style->ConditionalModifiers.Count : 0;
        // One float per modifier, each computed exactly once here. AdvanceTransition steps the
        // stored progress on every call, so calling it again in a later pass would advance a timed
        // transition twice in one apply; the passes below read these values instead.
        var transitions = stackalloc float[modifierCount + 1];
        for (var i = 0; i < modifierCount; i++)
            transitions[i] = AdvanceTransition(gui, style->ConditionalModifiers.GetPtr(i), IsConditionMet(gui, style->ConditionalModifiers.GetPtr(i), e, modifiers));

        // Variables: the style's own, then those of active modifiers, which override the style's.
        if (style->Variables.Items.IsAllocated)
            foreach (StyleVariableData* variable in style->Variables.Items)
                variable->UpdateRuntimeValue(ref ctx);
        // Base variables were refreshed first, so each overriding modifier variable blends from
        // this apply's base value. Modifiers run in index order, so a later active modifier blends
        // over what earlier ones left in the base variable.
        for (var i = 0; i < modifierCount; i++)
        {
            var modifier = style->ConditionalModifiers.GetPtr(i);
            // A modifier with t <= 0 is fully off: its variable programs do not run and the base
            // variables keep the values the style computed.
            if (transitions[i] <= 0f || !modifier->Variables.Items.IsAllocated)
                continue;
            // A modifier's variable programs run with it set as the context's current modifier; it
            // is cleared after the loop so the base property programs below run without one.
            ctx.ConditionalModifier.DataPtr = modifier;
            foreach (StyleVariableData* variable in modifier->Variables.Items)
            {
                variable->UpdateRuntimeValue(ref ctx);
                // With no base reference the variable is computed but blended into no base
                // variable.
                if (variable->Cached_BaseVariableReference != null)
                    LerpVariable(variable->Cached_BaseVariableReference, variable, transitions[i]);
            }
        }
        ctx.ConditionalModifier = default;

        // Base property programs run after every variable holds its blended value, so their
        // expressions see the modifiers' overrides; no modifier is passed here.
        style->PropertyPrograms.UpdateRuntimeValues(ref ctx, style, null);
        UpdateShapes(ref ctx, ref style->Shapes);

        // Values only modifiers set are blended in a scratch buffer laid out flag by flag.
        var baseFlags = style->Values.Flags;
        // Flags that some modifier sets but the base style does not have no slot in Values, so
        // their blended results go to the stack buffers below instead.
        var modifierOnlyFlags = style->Cached_AllModifierFlags & ~baseFlags;
        var specialFlags = style->Cached_SpecialFlagsWhichAreInModifiersButNotBaseStyle;
        var otherFlags = modifierOnlyFlags & ~specialFlags;
        // TempOffset with bit 63 as the target sums the byte sizes of every flag in the set below
        // bit 63, which is the end of the packed layout; the 16 extra bytes leave room past it.
        // With specialFlags = Scale | ScalePivot, two Vector2 values, this is 16 + 16 = 32 bytes.
        var specialBuffer = stackalloc byte[TempOffset(specialFlags, (StyleFlags)(1UL << 63)) + 16];
        var otherBuffer = stackalloc byte[TempOffset(otherFlags, (StyleFlags)(1UL << 63)) + 16];
        // Seeds starting values for the flags that have one, so a modifier partway in blends from
        // these rather than from whatever the buffer held.
        InitModifierOnlyValues(gui, specialFlags, specialBuffer);
        InitModifierOnlyValues(gui, otherFlags, otherBuffer);

        // Collects the modifier-only flags that at least one active modifier wrote; flags of
        // modifiers at t <= 0 are never applied.
        var touchedModifierOnlyFlags = StyleFlags.None;
        for (var i = 0; i < modifierCount; i++)
        {
            var t = transitions[i];
            if (t <= 0f)
                continue;
            var modifier = style->ConditionalModifiers.GetPtr(i);
            ctx.ConditionalModifier.DataPtr = modifier;
            // Each active modifier's property programs and shapes run before its values are read,
            // so the blend below uses values computed in this apply.
            modifier->PropertyPrograms.UpdateRuntimeValues(ref ctx, style, modifier);
            UpdateShapes(ref ctx, ref modifier->Shapes);

            StyleFlags flag;
            for (var remaining = modifier->Flags; remaining != 0; remaining &= ~flag)
            {
                // Isolates the lowest set bit: for remaining = 0b1100, ~remaining + 1 ends in 0100
                // and the AND leaves 0b0100; the loop update then clears that bit.
                flag = remaining & (~remaining + 1);
                // TextContent is never blended from a modifier.
                if (flag == StyleFlags.TextContent)
                    continue;
                // ValueSize bytes are blended, while buffer offsets for modifier-only flags come
                // from StyleFlagInfo.GetByteSizeOfFlag, so the two sizes have to agree for each
                // flag.
                var size = ValueSize(flag);
                byte* target;
                if ((baseFlags & flag) != 0)
                    target = (byte*)Unsafe.AsPointer(ref style->Values.Get_FromLowerBitMask<byte>((ulong)flag - 1)) + size;
                else
                {
                    // Modifier-only values go to the special or the other buffer at the offset
                    // their bit order gives, and the flag is marked so ApplyValues applies it.
                    target = (specialFlags & flag) != 0 ? specialBuffer + TempOffset(specialFlags, flag) : otherBuffer + TempOffset(otherFlags, flag);
                    touchedModifierOnlyFlags |= flag;
                }
                // A modifier stores one value per flag with no runtime half, so the source is the
                // slot itself.
                var source = (byte*)Unsafe.AsPointer(ref modifier->Get_FromLowerBitMask<byte>((ulong)flag - 1));
                // The blend works in place on the target, so with two active modifiers the second
                // blends over the first's result: a float 0 blended towards 10 at t = 1 and then
                // towards 20 at t = 0.5 ends at 15.
                BlendValue(flag, target, source, size, t);
            }
        }
        ctx.ConditionalModifier = default;

        // Base flags are applied from their blended runtime halves; of the modifier-only flags,
        // just those an active modifier touched are applied from the buffers.
        style->ApplyValues(gui, node, baseFlags | touchedModifierOnlyFlags, specialFlags, specialBuffer, otherFlags, otherBuffer, out contentPercentage);
        // Effect groups are drawn after ApplyValues has drawn the background and set the transform
        // and clip.
        style->DrawEffectGroups(gui, node, ref ctx, transitions, modifierCount);
        // Copies every base value back over its runtime half; without this the next apply would
        // start from this apply's blended result and modifier effects would compound from frame to
        // frame.
        style->ResetRuntimeValues(baseFlags);
    }

    /// <summary>
    /// The test is chosen by modifier-&gt;Type. Hover, hold and the focus conditions need an
    /// interactable and are false when e has no data; OnSelector asks the gui's selector system,
    /// OnModifier checks the tags passed into Apply, and the gui mode conditions compare
    /// gui.State.GuiMode. Any other type is never met.
    /// </summary>
    static unsafe bool IsConditionMet(Gui gui, ConditionalStyleModifierData* modifier, Interactable e, ReadOnlySpan<TagId> modifiers)
    {
        var hasInteractable = e.DataPtr != null;
        switch (modifier->Type)
        {
            case ConditionType.OnHover: return hasInteractable && e.OnHover();
            case ConditionType.OnHold: return hasInteractable && e.OnHold();
            case ConditionType.HasFocus: return hasInteractable && e.HasFocus();
            case ConditionType.HasFocusNavigation: return hasInteractable && e.HasFocus(FocusReason.Navigation);
            case ConditionType.HasFocusInteract: return hasInteractable && e.HasFocus(FocusReason.Interact);
            // True when a child has focus, read from the interactable's ChildPresentFlags rather
            // than from its own focus.
            case ConditionType.AnyChildFocus: return hasInteractable && (e.DataPtr->ChildPresentFlags & Interactions.HasFocus) != 0;
            case ConditionType.OnSelector: return gui.InternalData.SelectorSystem.TestSelector(modifier->Selector);
            case ConditionType.OnModifier: return modifiers.Contains(modifier->ModifierId);
            case ConditionType.OnGuiEnabled: return gui.State.GuiMode == GuiMode.Enabled;
            case ConditionType.OnGuiDisabled: return gui.State.GuiMode == GuiMode.Disabled;
            case ConditionType.OnGuiReadonly: return gui.State.GuiMode == GuiMode.Readonly;
            default: return false;
        }
    }

    /// <summary>
    /// A Duration of 0 or less snaps straight to 0 or 1 and leaves storage untouched. Otherwise the
    /// linear progress kept in gui.Storage moves by DeltaTime / Duration towards 1 while active and
    /// towards 0 when not, clamped to [0, 1], and only the returned value is eased. With Duration
    /// 0.25 and DeltaTime 0.05 each step is 0.2, so a full fade takes five applies.
    /// </summary>
    static unsafe float AdvanceTransition(Gui gui, ConditionalStyleModifierData* modifier, bool active)
    {
        if (modifier->Duration <= 0f)
            return active ? 1f : 0f;
        // The value passed is active ? 1 : 0; if it seeds a new entry, a modifier already active
        // on its first apply starts fully on rather than fading in.
        ref var progress = ref gui.Storage.GetValue(active ? 1f : 0f, ValueEntryType.Float);
        var step = gui.Time.DeltaTime / modifier->Duration;
        progress = active ? MathF.Min(1f, progress + step) : MathF.Max(0f, progress - step);
        return Ease(modifier->Easing, progress);
    }

    /// <summary>The easings come in families of three (in, out, in-out) after Linear.</summary>
    static float Ease(Easing easing, float t)
    {
        // Ends are returned as they are, so curves that miss or overshoot there, such as the
        // exponential one giving 2^-10 at 0, still start at exactly 0 and end at exactly 1.
        if (easing == Easing.Linear || t <= 0f || t >= 1f)
            return t;
        // After Linear, n = enum value - 1 splits into family n / 3 and variant n % 3. For an enum
        // value of 5, n = 4 gives family 1 (t * t) and variant 1 (out), so t = 0.5 yields 1 - 0.25
        // = 0.75. The in-out variant runs the in curve at double speed on each half: family 1 at t
        // = 0.25 gives 0.5^2 * 0.5 = 0.125.
        var family = ((int)easing - 1) / 3;
        return ((int)easing - 1) % 3 switch
        {
            0 => EaseIn(family, t),
            1 => 1f - EaseIn(family, 1f - t),
            _ => t < 0.5f ? EaseIn(family, 2f * t) * 0.5f : 1f - EaseIn(family, 2f - 2f * t) * 0.5f,
        };
    }

    /// <summary>
    /// The ease-in curve of each family on [0, 1]: 0 is sine, 1 to 4 are powers 2 to 5, 5 is
    /// exponential, 6 circular, 7 dips below 0 before rising, 8 oscillates, and any family from 9
    /// up falls through to the mirrored bounce.
    /// </summary>
    static float EaseIn(int family, float t) => family switch
    {
        0 => 1f - MathF.Cos(t * MathF.PI * 0.5f),
        1 => t * t,
        2 => t * t * t,
        3 => t * t * t * t,
        4 => t * t * t * t * t,
        5 => MathF.Pow(2f, 10f * t - 10f),
        6 => 1f - MathF.Sqrt(1f - t * t),
        7 => 2.70158f * t * t * t - 1.70158f * t * t,
        8 => -MathF.Pow(2f, 10f * t - 10f) * MathF.Sin((t * 10f - 10.75f) * (2f * MathF.PI / 3f)),
        _ => 1f - Bounce(1f - t),
    };

    /// <summary>
    /// Four parabolic arcs split at 1/d, 2/d and 2.5/d. In each (t -= x) * t the assignment runs
    /// first, so both factors use the shifted t. At t = 1 the last arc gives 7.5625 * (0.125 /
    /// 2.75)^2 + 0.984375 = 0.015625 + 0.984375 = 1.
    /// </summary>
    static float Bounce(float t)
    {
        const float n = 7.5625f, d = 2.75f;
        if (t < 1f / d) return n * t * t;
        if (t < 2f / d) return n * (t -= 1.5f / d) * t + 0.75f;
        if (t < 2.5f / d) return n * (t -= 2.25f / d) * t + 0.9375f;
        return n * (t -= 2.625f / d) * t + 0.984375f;
    }

    /// <summary>
    /// Blends an overriding variable's runtime value into the base variable's, leaving variables of
    /// different types alone. Ints lerp and then round with MathF.Round's default to-even rule, so
    /// 10 towards 20 at t = 0.25 gives 12.5 and rounds to 12; bools switch at t &gt;= 0.5; every
    /// other type lerps as a Vector4.
    /// </summary>
    static unsafe void LerpVariable(StyleVariableData* target, StyleVariableData* source, float t)
    {
        if (target->Type != source->Type)
            return;
        if (target->Type == StyleVariableDataType.Int)
            target->RuntimeValue.Int = (int)MathF.Round(target->RuntimeValue.Int + (source->RuntimeValue.Int - target->RuntimeValue.Int) * t);
        else if (target->Type == StyleVariableDataType.Bool)
            target->RuntimeValue.Boolean = t >= 0.5f ? source->RuntimeValue.Boolean : target->RuntimeValue.Boolean;
        else
            target->RuntimeValue.Vector4 = Vector4.Lerp(target->RuntimeValue.Vector4, source->RuntimeValue.Vector4, t);
    }

    /// <summary>
    /// TempShape is cleared on every shape, skipped ones included, so no shape keeps a value from
    /// an earlier apply; only shapes without Cached_SkipWhenUpdating rerun their update.
    /// </summary>
    static unsafe void UpdateShapes(ref ProgramExecutionContext ctx, ref ShapeStorage shapes)
    {
        if (!shapes.Items.IsAllocated)
            return;
        foreach (StyleShape* shape in shapes.Items)
        {
            shape->TempShape = null;
            if (!shape->Cached_SkipWhenUpdating)
                shape->Update(ref ctx);
        }
    }

    /// <summary>Where a flag's value starts in a buffer that holds the given flags in bit order.</summary>
    static int TempOffset(StyleFlags bufferFlags, StyleFlags flag)
    {
        var offset = 0;
        StyleFlags lower;
        // Only flags of the set below flag count, lowest first, using StyleFlagInfo sizes. For a
        // set A | B | C of sizes 4, 8 and 16 in bit order, C starts at 12 and A at 0; flag need
        // not be in the set, which is how Apply sizes a whole buffer.
        for (var remaining = bufferFlags & (StyleFlags)((ulong)flag - 1); remaining != 0; remaining &= ~lower)
        {
            lower = remaining & (~remaining + 1);
            offset += StyleFlagInfo.GetByteSizeOfFlag(lower);
        }
        return offset;
    }

    /// <summary>
    /// Only these seven flags get a seeded start; colours and font size take the gui state current
    /// at this apply, so a modifier-only colour fades from the colour already set.
    /// </summary>
    static unsafe void InitModifierOnlyValues(Gui gui, StyleFlags flags, byte* buffer)
    {
        StyleFlag(flags, StyleFlags.Scale, buffer, Vector2.One);
        StyleFlag(flags, StyleFlags.ScalePivot, buffer, new Vector2(0.5f));
        StyleFlag(flags, StyleFlags.RotationPivot, buffer, new Vector2(0.5f));
        StyleFlag(flags, StyleFlags.TextColor, buffer, gui.State.TextColor);
        StyleFlag(flags, StyleFlags.BlendColor, buffer, gui.State.BlendColor);
        StyleFlag(flags, StyleFlags.FontSize, buffer, gui.State.TextProperties.FontSize);
        StyleFlag(flags, StyleFlags.ContentPercentage, buffer, 1f);
    }

    static unsafe void StyleFlag<T>(StyleFlags flags, StyleFlags flag, byte* buffer, T value) where T : unmanaged
    {
        if ((flags & flag) != 0)
            *(T*)(buffer + TempOffset(flags, flag)) = value;
    }

    /// <summary>
    /// Three cases. FloatComponentFlags lerp every float. Layout values lead with an int mode
    /// followed by a float; when both modes match only the float lerps, so a size of 100 towards
    /// 200 at t = 0.3 gives 130. Anything else, a layout value whose modes differ included,
    /// switches to the whole source value once t &gt;= 0.5.
    /// </summary>
    static unsafe void BlendValue(StyleFlags flag, byte* target, byte* source, int size, float t)
    {
        if ((flag & FloatComponentFlags) != 0)
        {
            for (var i = 0; i < size / 4; i++)
                ((float*)target)[i] += (((float*)source)[i] - ((float*)target)[i]) * t;
        }
        else if ((flag & StyleFlags.BlendableLayoutProperties) != 0 && *(int*)target == *(int*)source)
        {
            // Sizes, gaps, margins and paddings: the mode, then the value.
            ((float*)target)[1] += (((float*)source)[1] - ((float*)target)[1]) * t;
        }
        else if (t >= 0.5f)
            Buffer.MemoryCopy(source, target, size, size);
    }

    /// <summary>The byte size of the value type a flag stores.</summary>
    static unsafe int ValueSize(StyleFlags flag) => flag switch
    {
        StyleFlags.Font => sizeof(PgFont),
        StyleFlags.TextColor or StyleFlags.BlendColor or StyleFlags.BackgroundColor => sizeof(PgColor),
        StyleFlags.TextAlign or StyleFlags.TextOffset or StyleFlags.Translate or StyleFlags.Scale or StyleFlags.ScalePivot or StyleFlags.RotationPivot => sizeof(Vector2),
        StyleFlags.LineBreakMode => sizeof(LineBreakMode),
        StyleFlags.LineFeedMode => sizeof(LineFeedMode),
        StyleFlags.ClipContent => sizeof(ClipContentMode),
        StyleFlags.Width or StyleFlags.Height or StyleFlags.MinWidth or StyleFlags.MinHeight or StyleFlags.MaxWidth or StyleFlags.MaxHeight => sizeof(Size),
        StyleFlags.GapX or StyleFlags.GapY => sizeof(Gap),
        StyleFlags.MarginLeft or StyleFlags.MarginRight or StyleFlags.MarginTop or StyleFlags.MarginBottom => sizeof(Margin),
        StyleFlags.PaddingLeft or StyleFlags.PaddingRight or StyleFlags.PaddingTop or StyleFlags.PaddingBottom => sizeof(Padding),
        StyleFlags.FlowDir => sizeof(Axis),
        StyleFlags.PositionType => sizeof(PositionType),
        StyleFlags.PosX or StyleFlags.PosY => sizeof(RelativePos),
        StyleFlags.Spacing => sizeof(Spacing),
        StyleFlags.ContentOffsetX or StyleFlags.ContentOffsetY => sizeof(Offset),
        StyleFlags.TextContent => sizeof(View<char>),
        _ => 4,
    };

    /// <summary>
    /// Looks the flag up in the base values first, returning the runtime half that holds the
    /// blended result, then in the special buffer, else in the other buffer; callers pass only
    /// flags that belong to one of these sets.
    /// </summary>
    unsafe T Read<T>(StyleFlags flag, StyleFlags baseFlags, StyleFlags specialFlags, byte* specialBuffer, StyleFlags otherFlags, byte* otherBuffer) where T : unmanaged
    {
        if ((Values.Flags & flag) != 0)
            return Values.Get_FromLowerBitMask<T>((ulong)flag - 1).RuntimeValue;
        if ((specialFlags & flag) != 0)
            return *(T*)(specialBuffer + TempOffset(specialFlags, flag));
        return *(T*)(otherBuffer + TempOffset(otherFlags, flag));
    }

    unsafe void ApplyValues(Gui gui, LayoutNode node, StyleFlags flags, StyleFlags specialFlags, byte* specialBuffer, StyleFlags otherFlags, byte* otherBuffer, out float contentPercentage)
    {
        contentPercentage = 1.0f;
        var baseFlags = Values.Flags;
        StyleFlags flag;
        // Flags are walked lowest bit first, so the gui and node setters run in bit order;
        // transform flags are held back and combined once after the loop.
        for (var remaining = flags & ~TransformFlags; remaining != 0; remaining &= ~flag)
        {
            flag = remaining & (~remaining + 1);
            switch (flag)
            {
            case StyleFlags.ZIndex: gui.SetZIndex(Read<int>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.Font: gui.SetTextFont(Read<PgFont>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.FontSize: gui.SetTextSize(Read<float>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.TextColor: gui.SetTextColor(Read<PgColor>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.BlendColor: gui.SetBlendColor(Read<PgColor>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.TextAlign: gui.SetTextAlign(Read<Vector2>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.TextOffset: gui.SetTextOffset(Read<Vector2>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.LineBreakMode: gui.SetTextLineBreakMode(Read<LineBreakMode>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.LineFeedMode: gui.SetTextLineFeedMode(Read<LineFeedMode>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.Width: node.Width(Read<Size>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.Height: node.Height(Read<Size>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.MinWidth: node.MinWidth(Read<Size>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.MinHeight: node.MinHeight(Read<Size>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.MaxWidth: node.MaxWidth(Read<Size>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.MaxHeight: node.MaxHeight(Read<Size>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.GapX: node.GapX(Read<Gap>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.GapY: node.GapY(Read<Gap>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.MarginLeft: node.MarginLeft(Read<Margin>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.MarginRight: node.MarginRight(Read<Margin>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.MarginTop: node.MarginTop(Read<Margin>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.MarginBottom: node.MarginBottom(Read<Margin>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.PaddingLeft: node.PaddingLeft(Read<Padding>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.PaddingRight: node.PaddingRight(Read<Padding>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.PaddingTop: node.PaddingTop(Read<Padding>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.PaddingBottom: node.PaddingBottom(Read<Padding>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.Wrap: node.Wrap(Read<uint>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.FlowDir: node.FlowDir(Read<Axis>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.ContentOffsetX: node.ContentOffsetX(Read<Offset>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.ContentOffsetY: node.ContentOffsetY(Read<Offset>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.ContentAlignX: node.ContentAlignX(Read<float>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.ContentAlignY: node.ContentAlignY(Read<float>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer)); break;
            case StyleFlags.ContentPercentage: contentPercentage = Read<float>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer); break;
            case StyleFlags.ClipContent:
                // Any mode other than None clips the node's content.
                if (Read<ClipContentMode>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer) != ClipContentMode.None)
                    ClipContent(gui, node);
                break;
            case StyleFlags.BackgroundColor:
                var color = Read<PgColor>(flag, baseFlags, specialFlags, specialBuffer, otherFlags, otherBuffer);
                // Only a background with alpha above 0 is drawn, and it is drawn here, before any
                // effect group.
                if (color.A > 0f)
                    DrawBackgroundColor(gui, node, baseFlags, specialFlags, color);
                break;
            }
        }

        if ((flags & TransformFlags) != 0)
            gui.SetTransform(CreateTransformFromFlags(node, flags & TransformFlags, specialFlags & TransformFlags & ~baseFlags, specialBuffer));
    }

    /// <summary>
    /// Links every active modifier's effect groups into this apply's lists, then draws: standalone
    /// Prepend groups first, each base group in index order, then the remaining standalone groups.
    /// </summary>
    unsafe void DrawEffectGroups(Gui gui, LayoutNode node, ref ProgramExecutionContext ctx, float* transitions, int modifierCount)
    {
        // There is nothing to draw when the style has no groups and no modifiers.
        if (!EffectGroups.Items.IsAllocated && modifierCount == 0)
            return;
        using var scratch = ScratchArena.Get();
        var groupCount = EffectGroups.Items.IsAllocated ? (int)EffectGroups.Items.Count : 0;
        for (var i = 0; i < groupCount; i++)
        {
            var group = EffectGroups.Items.GetPtr(i);
            // Links from an earlier apply pointed into that apply's scratch arena, so every base
            // group's lists are emptied before new links are pushed.
            group->TempBefore = null;
            group->TempAfter = null;
            group->TempModifiers = default;
        }

        // Active modifier groups blend over the base group of the same name, or are drawn before
        // or after the group they name; the others are drawn on their own once half blended in.
        var standalone = scratch.GetScratchList<nint>();
        for (var m = 0; m < modifierCount; m++)
        {
            var modifier = ConditionalModifiers.GetPtr(m);
            if (transitions[m] <= 0f || !modifier->EffectGroups.Items.IsAllocated)
                continue;
            foreach (StyleEffectGroup* group in modifier->EffectGroups.Items)
            {
                // A Set group with a base counterpart is linked onto that base group together with
                // its transition for any t > 0, so it can fade in; new links go to the head, so
                // later modifiers come first in the list.
                if (group->CachedBaseEffectIndex >= 0 && group->GroupInsertionMode == InsertionMode.Set)
                {
                    var link = scratch.PushStructZeroed<TempModifierEffectGroup>();
                    link->Group = group;
                    link->TransitionT = transitions[m];
                    var baseGroup = EffectGroups.Items.GetPtr(group->CachedBaseEffectIndex);
                    link->Next = baseGroup->TempModifiers.First;
                    baseGroup->TempModifiers.First = link;
                }
                else if (transitions[m] >= 0.5f && group->CachedModifierInsertionIndex >= 0 &&
                         (group->GroupInsertionMode == InsertionMode.Before || group->GroupInsertionMode == InsertionMode.After))
                {
                    var link = scratch.PushStructZeroed<StyleEffectGroupLink>();
                    link->Group = group;
                    var target = EffectGroups.Items.GetPtr(group->CachedModifierInsertionIndex);
                    ref var list = ref group->GroupInsertionMode == InsertionMode.Before ? ref target->TempBefore : ref target->TempAfter;
                    link->Next = list;
                    list = link;
                }
                else if (transitions[m] >= 0.5f)
                    standalone.Push((nint)group);
            }
        }

        // One allocator is fetched and shared by every draw below.
        var sdfAllocator = SdShapeAllocator.GetAllocator();
        foreach (var group in standalone)
            if (((StyleEffectGroup*)group)->GroupInsertionMode == InsertionMode.Prepend)
                DrawEffectGroup(gui, ThisPtr, node, ref ctx, (StyleEffectGroup*)group, sdfAllocator);
        for (var i = 0; i < groupCount; i++)
            DrawEffectGroup(gui, ThisPtr, node, ref ctx, EffectGroups.Items.GetPtr(i), sdfAllocator);
        foreach (var group in standalone)
            if (((StyleEffectGroup*)group)->GroupInsertionMode != InsertionMode.Prepend)
                DrawEffectGroup(gui, ThisPtr, node, ref ctx, (StyleEffectGroup*)group, sdfAllocator);
    }

    /// <summary>
    /// Restores each base value into its runtime half by copying the first size bytes of the slot
    /// over the next size bytes; TextContent is left alone, as the blend loop never writes it.
    /// </summary>
    unsafe void ResetRuntimeValues(StyleFlags baseFlags)
    {
        StyleFlags flag;
        for (var remaining = baseFlags & ~StyleFlags.TextContent; remaining != 0; remaining &= ~flag)
        {
            flag = remaining & (~remaining + 1);
            var size = ValueSize(flag);
            var slot = (byte*)Unsafe.AsPointer(ref Values.Get_FromLowerBitMask<byte>((ulong)flag - 1));
            Buffer.MemoryCopy(slot, slot + size, size, size);
        }
    }
}
