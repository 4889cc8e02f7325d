/*
 * Holds one style's data, all allocated through its AllocationContext: typed property values,
 * variables, property programs, shapes, effect groups, conditional modifiers, selector sub-styles
 * and caches of composite styles. Every mutator calls IncrementVersion, which also bumps the base
 * style when called on a sub-style. UpdateCachedValuesIfVersionIsDifferent compares Version with
 * LastVersionWeUpdatedCachedValues and, on a change, rebuilds the modifier flag summary, shape and
 * effect indexes and variable links, and patches variable reads in every program. Composite styles
 * are filled by calling CopyStyleIntoComposite once per source style. The drawing helpers then
 * rely on those cached indexes, so the cache update has to run after edits and before drawing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Text;
using RalnoNia.Memory;
using RalnoNia.Debugging;
using RalnoNia.Internal;

namespace RalnoNia;

public partial struct GuiStyleData : IDisposable {
    /// <summary>
    /// Allocates the struct from the given context and stores its own address in ThisPtr.
    /// Conditional modifiers and sub-styles keep that pointer as OwningStyle or BaseStyle, so a
    /// style has to stay at this allocation and not be used as a copied value.
    /// </summary>
    public static unsafe GuiStyleData* Create(StyleSheet styleSheet, TagId id, AllocationContext allocationContext, IssueContext issueContext) {
        GuiStyleData* output = allocationContext.Alloc<GuiStyleData>();
        *output = new GuiStyleData {
            Id = id, AllocationContext = allocationContext, ThisPtr = output, IssueContext = issueContext, StyleSheet = styleSheet
        };
        return output;
    }

    /// <summary>
    /// Builds a debug label from the tag name and the style's kind. For a sub-style with selector S
    /// the result is "name (SubStyle with Selector 'S')". The sub-style check runs first, so it
    /// wins over the composite check.
    /// </summary>
    public override string ToString() {
        var sb = new StringBuilder();
        sb.Append(TagId.GetString(Id));
        if (IsSubStyle) {
            sb.Append(" (SubStyle with Selector '");
            sb.Append(SubStyleSelector.ToString());
            sb.Append("')");
        }
        else if (IsCompositeStyle) {
            sb.Append(" (Composite)");
        }
        else {
            sb.Append(" (Base)");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Releases every owned allocation, then resets each field to default so a later free or lookup
    /// sees an empty container. The caller must ensure no other thread reads or edits the style
    /// during this call.
    /// </summary>
    public unsafe void ClearAndFreeMemory_NotThreadSafe() {
        Variables.FreeMemory(AllocationContext);
        Variables = default;
        
        PropertyPrograms.FreeMemory(AllocationContext);
        PropertyPrograms = default;
        
        Shapes.FreeMemory(AllocationContext);
        Shapes = default;
        
        // The text content lives in its own buffer that the Values slot points to. It is freed
        // here, while Values can still be read. Once Values.FreeMemory runs, the slot cannot be
        // reached any more.
        if (Values.Flags.HasFlag(StyleFlags.TextContent)) {
            // The same mask constant is passed for TextContent in TextContent() and
            // CopyStyleIntoComposite, so all three read the same slot.
            ref var textcontent = ref Values.Get_FromLowerBitMask<View<char>>(140737488355327ul);
            if (textcontent.BaseValue.Ptr != null) {
                AllocationContext.Free(textcontent.BaseValue.Ptr);
                textcontent.BaseValue = default;
            }
        }
        
        Values.FreeMemory(AllocationContext);
        Values = default;
        
        EffectGroups.FreeMemory(AllocationContext);
        EffectGroups = default;
        
        // Each modifier owns nested allocations. Those are freed one entry at a time before the
        // list that holds the modifiers is disposed.
        if (ConditionalModifiers.IsAllocated) {
            var enumerator = ConditionalModifiers.GetEnumerator();
            while (enumerator.MoveNext()) {
                ((ConditionalStyleModifierData*)enumerator.Current)->FreeMemory(AllocationContext); 
            }
            ConditionalModifiers.Dispose();
            ConditionalModifiers = default;
        }
        
        // Each sub-style was created with Create, so it is torn down with Dispose and then its
        // struct memory is returned to the allocator.
        if (SelectorSubStyles.IsAllocated) {
            var enumerator = SelectorSubStyles.GetEnumerator();
            while (enumerator.MoveNext()) {
                var style = (GuiStyleDataPtr*) enumerator.Current;
                var ptr = style->Pointer;
                ptr->Dispose();
                AllocationContext.Free(ptr);
            }
            SelectorSubStyles.Dispose();
            SelectorSubStyles = default;
        }
        
        // Composite entries are freed and the dictionaries cleared first. Only after that are the
        // dictionaries themselves disposed.
        ClearAndFreeCompositeStyleCaches();
        DirectStackToCompositeLookup.Dispose();
        AllCompositeStyles.Dispose();
        
        // Bumping the version makes the next UpdateCachedValuesIfVersionIsDifferent call rebuild
        // its caches instead of trusting the ones just cleared.
        IncrementVersion();
    }

    /// <summary>
    /// Drops every cached composite style built from this style. UpdateCachedValues calls it for
    /// non-composite styles, because composites made from older data would be stale. The
    /// dictionaries are cleared, not disposed, so they can be filled again.
    /// </summary>
    public unsafe void ClearAndFreeCompositeStyleCaches() {
        if (DirectStackToCompositeLookup.IsAllocated) {
            var iterator = DirectStackToCompositeLookup.GetEnumerator();
            while (iterator.MoveNext()) {
                // This lookup only frees each entry's key. Its GuiStyleDataPtr values are left
                // alone here.
                var entry = (ArenaDictionary<SelectorSignature, GuiStyleDataPtr>.Entry*)iterator.Current;
                var key = entry->Key;
                key.FreeMemory(AllocationContext);
            }
            DirectStackToCompositeLookup.Clear();
        }
        if (AllCompositeStyles.IsAllocated) {
            var iterator = AllCompositeStyles.GetEnumerator();
            while (iterator.MoveNext()) {
                // Composite entries own both the key and the composite style. The style is
                // disposed and its memory freed, as for sub-styles.
                var entry = (ArenaDictionary<CompositeStyleKey, GuiStyleDataPtr>.Entry*)iterator.Current;
                var key = entry->Key;
                key.FreeMemory(AllocationContext);
                var value = entry->Value.Pointer;
                value->Dispose();
                AllocationContext.Free(value);
            }
            AllCompositeStyles.Clear();
        }
    }

    /// <summary>
    /// Merges this style into a composite. Calling it for several sources in turn layers them,
    /// because flags are OR-ed and CopyInto writes the source's present values over the
    /// composite's.
    /// </summary>
    public unsafe void CopyStyleIntoComposite(GuiStyleData* composite, ScratchArena scratch) {
        if (Values.Data.Ptr != null) {
            composite->Values.Flags |= Values.Flags;
            if (composite->Values.Data.Ptr == null) {
                // The composite's value storage is created lazily on the first source that has
                // values. It is seeded with that source's ContainedFlags and a first argument of
                // 16.
                composite->Values.Data = new BitFlagStorage(16u, Values.Data.ContainedFlags, composite->AllocationContext);
            }
            Values.Data.CopyInto(ref composite->Values.Data);
            // A raw copy of the storage would leave both styles pointing at one text buffer.
            // ClearAndFreeMemory_NotThreadSafe frees that buffer on each style, so the composite
            // gets its own copy. The base value and runtime value then share that copy.
            if (Values.Flags.HasFlag(StyleFlags.TextContent)) {
                ref var inData = ref Values.Get_FromLowerBitMask<View<char>>(140737488355327ul);
                ref var outData = ref composite->Values.Get_FromLowerBitMask<View<char>>(140737488355327ul);
                outData.BaseValue = AllocAndCopyView(inData.BaseValue);
                outData.RuntimeValue = outData.BaseValue;
            }
        }
        Variables.CopyVariablesToComposite(ref composite->Variables, composite);
        PropertyPrograms.CopyProgramsToComposite(ref composite->PropertyPrograms, composite->AllocationContext);
        Shapes.CopyShapesToComposite(ref composite->Shapes, composite);
        EffectGroups.CopyEffectsToComposite(ref composite->EffectGroups, composite, scratch);
        // Each source modifier is mapped to a modifier on the composite through the matching
        // find-or-create method. Two sources with the same condition, such as OnHover with a
        // duration of 0.2, therefore merge into one composite modifier. Different durations give
        // separate ones.
        var iterator = ConditionalModifiers.GetEnumerator();
        while (iterator.MoveNext()) {
            var conditionalStyleModifierData = (ConditionalStyleModifierData*)iterator.Current;
            var conditionalStyleModifier = conditionalStyleModifierData->Type switch {
                ConditionType.OnHover => composite->OnHover(conditionalStyleModifierData->Duration),
                ConditionType.OnHold => composite->OnHold(conditionalStyleModifierData->Duration),
                ConditionType.HasFocus => composite->HasFocus(FocusReason.Any, conditionalStyleModifierData->Duration),
                ConditionType.HasFocusNavigation => composite->HasFocus(FocusReason.Navigation, conditionalStyleModifierData->Duration),
                ConditionType.HasFocusInteract => composite->HasFocus(FocusReason.Interact, conditionalStyleModifierData->Duration),
                ConditionType.AnyChildFocus => composite->AnyChildFocus(conditionalStyleModifierData->Duration),
                ConditionType.OnGuiEnabled => composite->OnGuiEnabled(conditionalStyleModifierData->Duration),
                ConditionType.OnGuiDisabled => composite->OnGuiDisabled(conditionalStyleModifierData->Duration),
                ConditionType.OnGuiReadonly => composite->OnGuiReadonly(conditionalStyleModifierData->Duration),
                ConditionType.OnModifier => composite->OnModifier(conditionalStyleModifierData->ModifierId, conditionalStyleModifierData->Duration),
                ConditionType.OnSelector => composite->OnSelector(conditionalStyleModifierData->Selector, conditionalStyleModifierData->Duration),
                _ => throw new NotImplementedException(conditionalStyleModifierData->Type.ToString()),
            };
            CopyModifierIntoCompositeModifier(conditionalStyleModifierData, conditionalStyleModifier.DataPtr, composite, scratch);
        }
    }

    /// <summary>
    /// Copies one modifier into the matching composite modifier using the same layering as
    /// CopyStyleIntoComposite. Duration and Easing are overwritten outright, so the last source
    /// copied decides them.
    /// </summary>
    public unsafe void CopyModifierIntoCompositeModifier(ConditionalStyleModifierData* source, ConditionalStyleModifierData* otherModifier, GuiStyleData* composite, ScratchArena scratch) {
        if (source->PropertyData.Ptr != null) {
            otherModifier->Flags |= source->Flags;
            if (otherModifier->PropertyData.Ptr == null) {
                // Modifier property storage is created lazily as well, here with a first argument
                // of 8.
                otherModifier->PropertyData = new BitFlagStorage(8u, source->PropertyData.ContainedFlags, composite->AllocationContext);
            }
            source->PropertyData.CopyInto(ref otherModifier->PropertyData);
        }
        if (source->Flags.HasFlag(StyleFlags.TextContent)) {
            ref var inData = ref source->Get_FromLowerBitMask<View<char>>(140737488355327ul);
            ref var outData = ref otherModifier->Get_FromLowerBitMask<View<char>>(140737488355327ul);
            outData.Value = AllocAndCopyView(inData.Value);
        }
        source->Variables.CopyVariablesToComposite(ref otherModifier->Variables, composite);
        source->PropertyPrograms.CopyProgramsToComposite(ref otherModifier->PropertyPrograms, composite->AllocationContext);
        source->Shapes.CopyShapesToComposite(ref otherModifier->Shapes, composite);
        source->EffectGroups.CopyEffectsToComposite(ref otherModifier->EffectGroups, composite, scratch);
        otherModifier->Duration = source->Duration;
        otherModifier->Easing = source->Easing;
    }

    /// <summary>
    /// Allocates count elements of T from this style's AllocationContext and copies count elements
    /// from data into them. The caller owns the result and must free it through the same context.
    /// </summary>
    public unsafe T* AllocAndCopyData<T>(T* data, long count) where T : unmanaged {
        var output = AllocationContext.Alloc<T>(count);
        UnsafeUtils.CopyData(data, output, count);
        return output;
    }

    /// <summary>
    /// Allocates a view the same length as the input from this style's AllocationContext and copies
    /// the elements into it. An empty view yields an allocation of zero elements.
    /// </summary>
    public View<T> AllocAndCopyView<T>(View<T> view) where T : unmanaged {
        var output = AllocationContext.AllocView<T>(view.Count);
        view.CopyTo(output);
        return output;
    }

    /// <summary>
    /// Finalizes the builder into a program allocated from this style's context. It stores it with
    /// the INVALID expression type, since no type is supplied on this path.
    /// </summary>
    public void SetPropertyProgram(StyleFlags property, ref ProgramBuilder builder) {
        var program = builder.AllocateFinalProgram(AllocationContext);
        SetPropertyProgram(property, StyleVariableDataType.INVALID, ref program);
    }

    /// <summary>
    /// Stores the program for one property and bumps the version so cached variable patching runs
    /// again before the next use.
    /// </summary>
    public void SetPropertyProgram(StyleFlags property, StyleVariableDataType expressionType, ref StyleProgram program) {
        PropertyPrograms.SetProgram(property, expressionType, ref program, AllocationContext);
        IncrementVersion();
    }

    /// <summary>
    /// The version is only bumped when ClearProgram reports that a program was actually removed.
    /// Clearing a property with no program leaves the caches valid.
    /// </summary>
    public void ClearPropertyProgram(StyleFlags property) {
        if (PropertyPrograms.ClearProgram(property, AllocationContext)) IncrementVersion();
    }

    /// <summary>
    /// A sub-style bumps its base style before itself, so the base's cache check notices edits made
    /// through any of its sub-styles. The recursion climbs while each level is a sub-style with a
    /// BaseStyle.
    /// </summary>
    public unsafe void IncrementVersion() {
        if (IsSubStyle && BaseStyle != null) BaseStyle->IncrementVersion();
        Version++;
    }

    /// <summary>
    /// Builds a 2D transform for a node from translate, scale, rotation and their pivots. The
    /// defaults are no translation, unit scale, zero rotation and both pivots at the rect centre.
    /// Each flag in transformFlags is read either from the temporary buffer or from the style's
    /// stored values.
    /// </summary>
    unsafe Matrix4x4 CreateTransformFromFlags(LayoutNode node, StyleFlags transformFlags, StyleFlags tempBufferFlags, byte* tempBufferStorage) {
        var translate = Vector2.Zero;
        var scale = Vector2.One;
        var scalePivot = node.Rect.Center;
        var rotation = 0.0f;
        var rotationPivot = node.Rect.Center;

        StyleFlags flag;
        // Visits the set bits of transformFlags from lowest to highest and clears each one after
        // handling it.
        for (var remaining = transformFlags; remaining != 0; remaining &= ~flag) {
            // Two's-complement trick that isolates the lowest set bit. For remaining = 0b1100,
            // ~remaining + 1 ends in 0b0100, and the AND gives 0b0100.
            flag = remaining & (~remaining + 1);
            if (tempBufferFlags.HasFlag(flag)) {
                // Values in the temp buffer are packed in flag-bit order in 8-byte slots. The
                // offset is 8 times the number of tempBufferFlags bits below the current flag. If
                // two lower bits are set, the value starts at byte 16.
                var offset = BitOperations.PopCount((ulong) tempBufferFlags & ((ulong) flag - 1)) * 8;
                var valuePtr = tempBufferStorage + offset;
                switch (flag) {
                case StyleFlags.Translate: translate = *(Vector2*) valuePtr; break;
                case StyleFlags.Scale: scale = *(Vector2*) valuePtr; break;
                case StyleFlags.ScalePivot:
                    var pivotScale = *(Vector2*) valuePtr;
                    // The pivot is a fraction of the rect, not an absolute point. A pivot of (0.5,
                    // 1) on a rect at (10, 20) of size (100, 40) gives (60, 60).
                    scalePivot = node.Rect.TopLeft + (node.Rect.Size * pivotScale);
                    break;
                case StyleFlags.Rotation: rotation = *(float*) valuePtr; break;
                case StyleFlags.RotationPivot:
                    var pivotRotation = *(Vector2*) valuePtr;
                    rotationPivot = node.Rect.TopLeft + (node.Rect.Size * pivotRotation);
                    break;
                default:
                    Debugging.PgDebug.NotImplemented($"Transform flag: {flag}");
                    break;
                }
            }
            else {
                switch (flag) {
                case StyleFlags.Translate:
                    // Uses the same mask the Translate setter passes to GetOrCreate, so it
                    // addresses that property's slot.
                    ref var translateRef = ref Values.Get_FromLowerBitMask<Vector2>(4095ul);
                    translate = translateRef.RuntimeValue;
                    // The runtime value is used once and then reset to the base value, so an
                    // override written into RuntimeValue affects only this call.
                    translateRef.RuntimeValue = translateRef.BaseValue;
                    break;
                case StyleFlags.Scale:
                    ref var scaleRef = ref Values.Get_FromLowerBitMask<Vector2>(8191ul);
                    scale = scaleRef.RuntimeValue;
                    scaleRef.RuntimeValue = scaleRef.BaseValue;
                    break;
                case StyleFlags.ScalePivot:
                    ref var scalePivotRef = ref Values.Get_FromLowerBitMask<Vector2>(16383ul);
                    scalePivot = node.Rect.TopLeft + (node.Rect.Size * scalePivotRef.RuntimeValue);
                    scalePivotRef.RuntimeValue = scalePivotRef.BaseValue;
                    break;
                case StyleFlags.Rotation:
                    ref var rotationRef = ref Values.Get_FromLowerBitMask<float>(32767ul);
                    rotation = rotationRef.RuntimeValue;
                    rotationRef.RuntimeValue = rotationRef.BaseValue;
                    break;
                case StyleFlags.RotationPivot:
                    ref var rotationPivotRef = ref Values.Get_FromLowerBitMask<Vector2>(65535ul);
                    rotationPivot = node.Rect.TopLeft + (node.Rect.Size * rotationPivotRef.RuntimeValue);
                    rotationPivotRef.RuntimeValue = rotationPivotRef.BaseValue;
                    break;
                default:
                    Debugging.PgDebug.NotImplemented($"Transform flag: {flag}");
                    break;
                }
            }
        }

        // System.Numerics multiplies row vectors, so a point is translated first, then scaled
        // about scalePivot, then rotated about rotationPivot.
        return (Matrix4x4.CreateTranslation(new Vector3(translate, 0.0f)) *
               Matrix4x4.CreateScale(scale.X, scale.Y, 1.0f, new Vector3(scalePivot, 0.0f)) *
               Matrix4x4.CreateRotationZ(rotation, new Vector3(rotationPivot, 0.0f)));
    }

    /// <summary>
    /// A Version of 0 means the style was never bumped. It is bumped first so
    /// LastVersionWeUpdatedCachedValues records a non-zero version, and the early return then works
    /// on the next call.
    /// </summary>
    public void UpdateCachedValuesIfVersionIsDifferent(StyleSheet styleSheet) {
        var version = Version;
        if (version != 0 && version == LastVersionWeUpdatedCachedValues) return;
        if (version == 0) {
            IncrementVersion();
        }
        UpdateCachedValues(styleSheet);
    }

    /// <summary>
    /// Rebuilds every cached value derived from the style's contents. It also re-points variable
    /// reads in all programs of the base style, its shapes, effects and modifiers at this style.
    /// </summary>
    public unsafe void UpdateCachedValues(StyleSheet styleSheet) {
        if (!IsCompositeStyle) {
            ClearAndFreeCompositeStyleCaches();
        }
        // The version is recorded at the start. Nothing below bumps the version, so the stored
        // value matches the state the caches are built from.
        LastVersionWeUpdatedCachedValues = Version;
        
        if (ConditionalModifiers.Count == 0) {
            Cached_AllModifierFlags = StyleFlags.None;
            Cached_SpecialFlagsWhichAreInModifiersButNotBaseStyle = StyleFlags.None;
            Cached_TotalByteCountOfSpecialFlagsWhichAreInModifiersButNotBaseStyle = 0;
        }
        
        StyleFlags baseStyleFlags = Values.Flags;
        StyleFlags allModifierFlags = StyleFlags.None;
        {
            var iterator = ConditionalModifiers.GetEnumerator();
            while (iterator.MoveNext()) {
                var modifier = (ConditionalStyleModifierData*) iterator.Current;
                allModifierFlags |= modifier->Flags;
            }
        }
        // Keeps flags set by some modifier but absent from the base values, limited to the set
        // that needs an extra buffer in that case. If modifiers set Rotation and the base style
        // does not, and Rotation is in that set, only Rotation remains.
        StyleFlags modifierOnlyAndRequireOnBaseStyle = (allModifierFlags & ~baseStyleFlags) & StyleFlags.FlagsThatNeedExtraBufferIfTheyAreNotOnTheBaseStyle;
        Cached_AllModifierFlags = allModifierFlags;
        Cached_SpecialFlagsWhichAreInModifiersButNotBaseStyle = modifierOnlyAndRequireOnBaseStyle & StyleFlags.FlagsThatNeedExtraBufferIfTheyAreNotOnTheBaseStyle;
        var totalByteCountNeeded = 0;
        // Sums the byte size of every remaining flag by repeatedly taking the lowest set bit and
        // clearing it. The loop ends once all bits are removed.
        while (modifierOnlyAndRequireOnBaseStyle != 0) {
            var flag = (StyleFlags) (1L << (BitOperations.TrailingZeroCount((ulong) modifierOnlyAndRequireOnBaseStyle)));
            totalByteCountNeeded += StyleFlagInfo.GetByteSizeOfFlag(flag);
            modifierOnlyAndRequireOnBaseStyle &= ~flag;
        }
        Cached_TotalByteCountOfSpecialFlagsWhichAreInModifiersButNotBaseStyle = totalByteCountNeeded;
        // -1 marks that no base shape exists. It stays -1 unless a shape named "bg-shape" is found
        // below.
        Cached_IndexOfBaseShape = -1;
        
        Variables.PatchVariableReads(styleSheet, ThisPtr, default);
        PropertyPrograms.PatchVariableReads(styleSheet, ThisPtr, default);
        for (var i = 0; i < Shapes.Items.Count; i++) {
            var prog = Shapes.Items.GetPtr(i);
            prog->Program.PatchVariableReads(styleSheet, ThisPtr, default);
            // The shape named "bg-shape" becomes the base shape used for clipping and background
            // drawing, and it is always updated. Other shapes are skipped unless an effect group
            // below refers to them. If two shapes share that name, the later index wins.
            if (prog->Name == "bg-shape") {
                Cached_IndexOfBaseShape = i;
                prog->Cached_SkipWhenUpdating = false;
            }
            else {
                prog->Cached_SkipWhenUpdating = true;
            }
        }
        {
            var iterator = EffectGroups.Items.GetEnumerator();
            while (iterator.MoveNext()) {
                var group = (StyleEffectGroup*) iterator.Current;
                // Links each base effect group to its shape by name and marks that shape as
                // needing updates.
                var shapeIndex = Shapes.GetShapeIndex(group->ShapeName);
                group->CachedShapeIndex = shapeIndex;
                if (shapeIndex >= 0) {
                    Shapes.Items.GetPtr(shapeIndex)->Cached_SkipWhenUpdating = false;
                }
                else if (group->ShapeName == "bg-shape") {
                    // -2 means the group targets "bg-shape" but no such shape is defined.
                    // DrawEffectGroup draws a rectangle of the node's size in that case, while -1
                    // makes it draw nothing.
                    group->CachedShapeIndex = -2;
                }
                var enumerator = group->Effects.GetEnumerator();
                while (enumerator.MoveNext()) {
                    var effect = ((StyleEffect*) enumerator.Current);
                    effect->Program.PatchVariableReads(styleSheet, ThisPtr, default);
                }
            }
        }
        {
            var iterator = ConditionalModifiers.GetEnumerator();
            while (iterator.MoveNext()) {
                var modifier = (ConditionalStyleModifierData*) iterator.Current;
                modifier->Variables.PatchVariableReads(styleSheet, ThisPtr, default(ConditionalStyleModifier) with { DataPtr = modifier });
                modifier->PropertyPrograms.PatchVariableReads(styleSheet, ThisPtr, default(ConditionalStyleModifier) with { DataPtr = modifier });
                {
                    // Links each modifier variable to the first base variable with the same name,
                    // or leaves null when the base style has none.
                    var variableIter = modifier->Variables.Items.GetEnumerator();
                    while (variableIter.MoveNext()) {
                        var variable = (StyleVariableData*) variableIter.Current;
                        variable->Cached_BaseVariableReference = null;
                        var baseStyleVariableIter = Variables.Items.GetEnumerator();
                        while (baseStyleVariableIter.MoveNext()) {
                            var baseStyleVariable = (StyleVariableData*) baseStyleVariableIter.Current;
                            if (variable->Name == baseStyleVariable->Name) {
                                variable->Cached_BaseVariableReference = baseStyleVariable;
                                break;
                            }
                        }
                    }
                }
                {
                    // A modifier shape only takes part in updates when the base style has a shape
                    // of the same name. Otherwise it keeps index -1 and stays skipped.
                    var shapeIter = modifier->Shapes.Items.GetEnumerator();
                    while (shapeIter.MoveNext()) {
                        var shape = ((StyleShape*) shapeIter.Current);
                        shape->Cached_BaseShapeIndex = -1;
                        shape->Cached_SkipWhenUpdating = true;
                        shape->Program.PatchVariableReads(styleSheet, ThisPtr, default(ConditionalStyleModifier) with { DataPtr = modifier });
                        for (var i = 0; i < Shapes.Items.Count; i++) {
                            var baseShape = Shapes.Items.GetPtr(i);
                            if (shape->Name == baseShape->Name) {
                                shape->Cached_BaseShapeIndex = i;
                                shape->Cached_SkipWhenUpdating = false;
                                break;
                            }
                        }
                    }
                }
                var effectGroupIter = modifier->EffectGroups.Items.GetEnumerator();
                while (effectGroupIter.MoveNext()) {
                    var group = (StyleEffectGroup*) effectGroupIter.Current;
                    // Resets every cached link before the lookup, so entries from an earlier
                    // update cannot survive.
                    group->CachedEffectIsOnModifier = modifier;
                    group->CachedShapeIsOnModifier = null;
                    group->CachedShapeIndex = -1;
                    group->CachedBaseEffectIndex = -1;
                    group->CachedModifierInsertionIndex = -1;
                    // The loop has no break, so with duplicate base group names the last match
                    // wins for both the base effect index and the insertion index.
                    for (int i = 0; i < EffectGroups.Items.Count; i++) {
                        var baseGroup = EffectGroups.Items.GetPtr(i);
                        if (baseGroup->Name == group->Name) {
                            group->CachedBaseEffectIndex = i;
                        }
                        if (baseGroup->Name == group->GroupInsertionTarget) {
                            group->CachedModifierInsertionIndex = i;
                        }
                    }
                    var enumerator = group->Effects.GetEnumerator();
                    while (enumerator.MoveNext()) {
                        var effect = ((StyleEffect*) enumerator.Current);
                        effect->Program.PatchVariableReads(styleSheet, ThisPtr, default(ConditionalStyleModifier) with { DataPtr = modifier });
                    }
                    // The base shape is looked up first. A shape of the same name on the modifier
                    // then replaces it and records the modifier as the owner, so modifier shapes
                    // take precedence.
                    var shapeIndex = Shapes.GetShapeIndex(group->ShapeName);
                    if (shapeIndex >= 0) {
                        Shapes.Items.GetPtr(shapeIndex)->Cached_SkipWhenUpdating = false;
                        group->CachedShapeIndex = shapeIndex;
                    }
                    var modifierShapeIndex = modifier->Shapes.GetShapeIndex(group->ShapeName);
                    if (modifierShapeIndex >= 0) {
                        var shape = modifier->Shapes.Items.GetPtr(modifierShapeIndex);
                        group->CachedShapeIndex = modifierShapeIndex;
                        shape->Cached_SkipWhenUpdating = false;
                        group->CachedShapeIsOnModifier = modifier;
                    }
                    // Same "bg-shape" fallback as for base groups, applied only when neither the
                    // base style nor the modifier has the named shape.
                    if (group->CachedShapeIndex == -1 && group->ShapeName == "bg-shape") {
                        group->CachedShapeIndex = -2;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Applies the style, stores the GUI state that results in the node as StateToRestoreTo, and
    /// then restores the state from before. The caller sees the GUI state unchanged, and the node
    /// keeps the styled state for later use.
    /// </summary>
    public static unsafe void ApplyAndCaptureState(StyleSheet styleSheet, GuiStyleData* style, Gui gui, LayoutNode node, Interactable e, ReadOnlySpan<TagId> modifiers, out float contentPercentage) {
        var originalState = gui.State.GetState();
        Apply(styleSheet, style, gui, node, e, modifiers, out contentPercentage);
        node.DataPtr->StateToRestoreTo = gui.State.GetState();
        gui.State.SetState(originalState);
    }
    
    /// <summary>
    /// Draws one effect group on its shape. The before groups are drawn first, then this group,
    /// then the after groups, each recursively with the same context and allocator.
    /// </summary>
    static unsafe void DrawEffectGroup(Gui gui, GuiStyleData* style, LayoutNode node, ref ProgramExecutionContext programContext, StyleEffectGroup* effectGroup, LinearChunkAllocator* sdfAllocator) {
        var shapeIndex = effectGroup->CachedShapeIndex;
        // -1 marks a group with no resolved shape, as set in UpdateCachedValues, so nothing is
        // drawn.
        if (shapeIndex == -1) return;
        SdShapeData* inShape;
        if (shapeIndex == -2) {
            inShape = SdShape.Rectangle(node.Rect.Size);
        }
        else {
            StyleShape* styleShape;
            // The shape index refers to the modifier's shape list when the group's shape was found
            // on a modifier, and to the base style's list otherwise.
            if (effectGroup->CachedShapeIsOnModifier != null) {
                styleShape = effectGroup->CachedShapeIsOnModifier->Shapes.Items.GetPtr(shapeIndex);
            }
            else {
                styleShape = style->Shapes.Items.GetPtr(shapeIndex);
            }
            // A prepared TempShape is preferred. Otherwise the root shape is copied into
            // sdfAllocator for this draw.
            inShape = styleShape->TempShape != null ? styleShape->TempShape : styleShape->RootShape->CopyShapeData(sdfAllocator);
        }
        {
            var beforeGroup = effectGroup->TempBefore;
            while (beforeGroup != null) {
                DrawEffectGroup(gui, style, node, ref programContext, beforeGroup->Group, sdfAllocator);
                beforeGroup = beforeGroup->Next;
            }
        }
        var drawEffectBuilder = gui.DrawSdShape(node.Rect.Center, inShape);
        {
            // Draw and interpolated of between the default state
            var iterator = effectGroup->Effects.GetEnumerator();
            while (iterator.MoveNext()) {
                var styleEffect = (StyleEffect*) iterator.Current;
                // The effect is copied into a local. Its program writes into that copy through
                // DataPtr, so the stored effect stays unchanged across frames.
                var effect = styleEffect->Effect;
                if (styleEffect->Program.Ptr != null) {
                    programContext.DataPtr = (byte*)&effect;
                    Instructions.EvaluateProgram(ref programContext, ref styleEffect->Program);
                }
                drawEffectBuilder.AddEffect(effect);   
            }
            // Each active modifier builds its own effect set and blends it into the running result
            // by its TransitionT. Blends chain, so each one starts from the result of the one
            // before.
            var tempModifier = effectGroup->TempModifiers.First;
            while (tempModifier != null) {
                var builder = gui.BuildEffect();
                iterator = tempModifier->Group->Effects.GetEnumerator();
                while (iterator.MoveNext()) {
                    var styleEffect = (StyleEffect*) iterator.Current;
                    var effect = styleEffect->Effect;
                    if (styleEffect->Program.Ptr != null) {
                        // Points the program context at the modifier that owns the group, so
                        // variable reads patched against that modifier resolve to its data.
                        programContext.ConditionalModifier.DataPtr = tempModifier->Group->CachedEffectIsOnModifier;
                        programContext.DataPtr = (byte*)&effect;
                        Instructions.EvaluateProgram(ref programContext, ref styleEffect->Program);
                    }
                    builder.AddEffect(effect);   
                }
                drawEffectBuilder = drawEffectBuilder.LessBadLerpEffect(builder, tempModifier->TransitionT);
                tempModifier = tempModifier->Next;
            }
        }
        {
            var afterGroup = effectGroup->TempAfter;
            while (afterGroup != null) {
                DrawEffectGroup(gui, style, node, ref programContext, afterGroup->Group, sdfAllocator);
                afterGroup = afterGroup->Next;
            }
        }
    }

    /// <summary>
    /// Clips to the base shape when one exists and to the node's rect otherwise. The copied shape
    /// is stored into TempShape, so later calls reuse it.
    /// </summary>
    unsafe void ClipContent(Gui gui, LayoutNode node) {
        if (Cached_IndexOfBaseShape >= 0) {
            var shape = Shapes.Items.GetPtr(Cached_IndexOfBaseShape);
            if (shape->TempShape == null) {
                shape->TempShape = shape->RootShape->CopyShapeData(SdShapeAllocator.GetAllocator());
            }
            gui.SetClipShape(node.Rect.Center, shape->TempShape);
        }
        else {
            gui.SetClipRect(node.Rect);
        }
    }

    /// <summary>
    /// Fills the base shape, or the node's rect when there is no base shape, with the given color.
    /// A shape copy made here is not stored in TempShape.
    /// </summary>
    unsafe void DrawBackgroundColor(Gui gui, LayoutNode node, StyleFlags baseFlags, StyleFlags specialModifierOnlyFlags, PgColor color) {
        if (Cached_IndexOfBaseShape >= 0) {
            var shape = Shapes.Items.GetPtr(Cached_IndexOfBaseShape);
            var temp = shape->TempShape != null ? shape->TempShape : shape->RootShape->CopyShapeData(SdShapeAllocator.GetAllocator());
            gui.DrawSdShape(node.Rect.Center, temp).SolidColor(color);
        }
        else {
            gui.DrawRect(node.Rect, color);
        }
    }

    /// <summary>
    /// Finds or creates the modifier for a condition type and duration. Durations are compared
    /// exactly, so OnHover(0.2f) and OnHover(0.25f) produce two separate modifiers. The version is
    /// only bumped when a new modifier is added.
    /// </summary>
    public unsafe ConditionalStyleModifier OnCondition(ConditionType type, float duration) {
        if (ConditionalModifiers.IsAllocated) {
            var iterator = ConditionalModifiers.GetEnumerator();
            while (iterator.MoveNext()) {
                var conditionalModifier = (ConditionalStyleModifierData*) iterator.Current;
                if (conditionalModifier->Type == type && conditionalModifier->Duration == duration) return new ConditionalStyleModifier{ DataPtr = conditionalModifier };
            }
        }
        else {
            // The modifier list is created lazily on first use, with an initial argument of 1.
            ConditionalModifiers = ArenaList<ConditionalStyleModifierData>.Create(AllocationContext, 1);
        }
        // The entry starts zeroed, so fields not set here, such as ModifierId and Selector, begin
        // as default.
        var output = ConditionalModifiers.AddZeroed();
        output->AllocationContext = AllocationContext;
        output->OwningStyle = ThisPtr;
        output->Type = type;
        output->Duration = duration;

        IncrementVersion();
        return new ConditionalStyleModifier {
            DataPtr = output
        };
    }

    /// <summary>
    /// Returns the sub-style for a selector, matched by the selector's DataPtr and not by value,
    /// and creates it on first request. The new sub-style shares this style's tag, style sheet and
    /// contexts, and links back through BaseStyle.
    /// </summary>
    public unsafe GuiStyleData* GetSelectorSubStyle(Selector selector) {
        if (SelectorSubStyles.IsAllocated) {
            for (int i = 0; i < SelectorSubStyles.Count; i++) {
                var style = (GuiStyleData*) SelectorSubStyles[i];
                if (style->SubStyleSelector.DataPtr == selector.DataPtr) return style;
            }
        }
        else {
            SelectorSubStyles = ArenaList<GuiStyleDataPtr>.Create(AllocationContext, 1);
        }
        var output = Create(StyleSheet, Id, AllocationContext, IssueContext);
        output->IsSubStyle = true;
        output->BaseStyle = ThisPtr;
        output->SubStyleSelector = selector;
        output->AllocationContext = AllocationContext;
        
        SelectorSubStyles.Add(output);
        // Adding a sub-style counts as a change to this style, so its caches are rebuilt on the
        // next update.
        IncrementVersion();
        
        return output;
    }

    public ConditionalStyleModifier OnHover() => OnCondition(ConditionType.OnHover, 0.0f);
    public ConditionalStyleModifier OnHover(float duration) => OnCondition(ConditionType.OnHover, duration);
    
    public ConditionalStyleModifier OnHold() => OnCondition(ConditionType.OnHold, 0.0f);
    public ConditionalStyleModifier OnHold(float duration) => OnCondition(ConditionType.OnHold, duration);
    /// <summary>
    /// Navigation and Interact map to their own condition types. Any other reason maps to the
    /// general HasFocus type.
    /// </summary>
    public ConditionalStyleModifier HasFocus(FocusReason reason, float duration = 0.0f) => OnCondition(reason switch {
        FocusReason.Navigation => ConditionType.HasFocusNavigation,
        FocusReason.Interact => ConditionType.HasFocusInteract,
        _ => ConditionType.HasFocus
    }, duration);

    public ConditionalStyleModifier AnyChildFocus() => OnCondition(ConditionType.AnyChildFocus, 0.0f);
    public ConditionalStyleModifier AnyChildFocus(float duration) => OnCondition(ConditionType.AnyChildFocus, duration);
    
    public ConditionalStyleModifier OnGuiEnabled() => OnCondition(ConditionType.OnGuiEnabled, 0.0f);
    public ConditionalStyleModifier OnGuiEnabled(float duration) => OnCondition(ConditionType.OnGuiEnabled, duration);
    
    public ConditionalStyleModifier OnGuiDisabled() => OnCondition(ConditionType.OnGuiDisabled, 0.0f);
    public ConditionalStyleModifier OnGuiDisabled(float duration) => OnCondition(ConditionType.OnGuiDisabled, duration);
    
    public ConditionalStyleModifier OnGuiReadonly() => OnCondition(ConditionType.OnGuiReadonly, 0.0f);
    public ConditionalStyleModifier OnGuiReadonly(float duration) => OnCondition(ConditionType.OnGuiReadonly, duration);
    /// <summary>
    /// Like OnCondition, but a match also requires the same ModifierId. One modifier tag with two
    /// durations gives two entries.
    /// </summary>
    public unsafe ConditionalStyleModifier OnModifier(TagId modifier, float duration) {
        if (ConditionalModifiers.IsAllocated) {
            var iterator = ConditionalModifiers.GetEnumerator();
            while (iterator.MoveNext()) {
                var conditionalModifier = (ConditionalStyleModifierData*) iterator.Current;
                if (conditionalModifier->Type == ConditionType.OnModifier && conditionalModifier->ModifierId == modifier && conditionalModifier->Duration == duration) return new ConditionalStyleModifier{ DataPtr = conditionalModifier };
            }
        }
        else {
            ConditionalModifiers = ArenaList<ConditionalStyleModifierData>.Create(AllocationContext, 1);
        }
        var output = ConditionalModifiers.AddZeroed();
        output->AllocationContext = AllocationContext;
        output->OwningStyle = ThisPtr;
        output->Type = ConditionType.OnModifier;
        output->Duration = duration;
        output->ModifierId = modifier;

        IncrementVersion();
        return new ConditionalStyleModifier {
            DataPtr = output
        };
    }
    /// <summary>
    /// Matches on the selector's DataPtr only, not on duration. When overrideOldDuration is true,
    /// an existing modifier takes the new duration, so the last caller decides it.
    /// </summary>
    public unsafe ConditionalStyleModifier OnSelector(Selector selector, float duration, bool overrideOldDuration = true) {
        if (ConditionalModifiers.IsAllocated) {
            var iterator = ConditionalModifiers.GetEnumerator();
            while (iterator.MoveNext()) {
                var conditionalModifier = (ConditionalStyleModifierData*) iterator.Current;
                if (conditionalModifier->Type == ConditionType.OnSelector && conditionalModifier->Selector.DataPtr == selector.DataPtr) {
                    if (overrideOldDuration) {
                        conditionalModifier->Duration = duration;
                    }
                    return new ConditionalStyleModifier{ DataPtr = conditionalModifier };
                }                
            }
        }
        else {
            ConditionalModifiers = ArenaList<ConditionalStyleModifierData>.Create(AllocationContext, 1);
        }
        var output = ConditionalModifiers.AddZeroed();
        output->AllocationContext = AllocationContext;
        output->OwningStyle = ThisPtr;
        output->Type = ConditionType.OnSelector;
        output->Duration = duration;
        output->Selector = selector;

        IncrementVersion();
        return new ConditionalStyleModifier {
            DataPtr = output
        };
    }

    /// <summary>
    /// Each setter follows one pattern. GetOrCreate finds or adds the property's slot, using the
    /// flag, two mask constants and a slot count. The setter then writes the value as both
    /// BaseValue and RuntimeValue and bumps the version.
    /// </summary>
    public void ZIndex(int zindex) {
        ref var data = ref Values.GetOrCreate<int>(StyleFlags.ZIndex, 1ul, 0ul, 1, AllocationContext);
        data.BaseValue = zindex;
        data.RuntimeValue = zindex;
        IncrementVersion();
    }

    public void Font(PgFont textfont) {
        ref var data = ref Values.GetOrCreate<PgFont>(StyleFlags.Font, 2ul, 1ul, 1, AllocationContext);
        data.BaseValue = textfont;
        data.RuntimeValue = textfont;
        IncrementVersion();
    }

    public void FontSize(float textsize) {
        ref var data = ref Values.GetOrCreate<float>(StyleFlags.FontSize, 4ul, 3ul, 1, AllocationContext);
        data.BaseValue = textsize;
        data.RuntimeValue = textsize;
        IncrementVersion();
    }

    public void TextColor(PgColor textcolor) {
        // The count argument is 2 here, as for the other PgColor properties and TextContent. Every
        // other setter passes 1.
        ref var data = ref Values.GetOrCreate<PgColor>(StyleFlags.TextColor, 24ul, 7ul, 2, AllocationContext);
        data.BaseValue = textcolor;
        data.RuntimeValue = textcolor;
        IncrementVersion();
    }

    public void BlendColor(PgColor blendcolor) {
        ref var data = ref Values.GetOrCreate<PgColor>(StyleFlags.BlendColor, 96ul, 31ul, 2, AllocationContext);
        data.BaseValue = blendcolor;
        data.RuntimeValue = blendcolor;
        IncrementVersion();
    }

    public void TextAlign(Vector2 textalign) {
        ref var data = ref Values.GetOrCreate<Vector2>(StyleFlags.TextAlign, 128ul, 127ul, 1, AllocationContext);
        data.BaseValue = textalign;
        data.RuntimeValue = textalign;
        IncrementVersion();
    }

    public void TextOffset(Vector2 textoffset) {
        ref var data = ref Values.GetOrCreate<Vector2>(StyleFlags.TextOffset, 256ul, 255ul, 1, AllocationContext);
        data.BaseValue = textoffset;
        data.RuntimeValue = textoffset;
        IncrementVersion();
    }

    public void LineHeight(float lineheight) {
        ref var data = ref Values.GetOrCreate<float>(StyleFlags.LineHeight, 2048ul, 2047ul, 1, AllocationContext);
        data.BaseValue = lineheight;
        data.RuntimeValue = lineheight;
        IncrementVersion();
    }

    public void Translate(Vector2 translate) {
        // CreateTransformFromFlags reads this slot with the same mask it passes as its third
        // argument.
        ref var data = ref Values.GetOrCreate<Vector2>(StyleFlags.Translate, 4096ul, 4095ul, 1, AllocationContext);
        data.BaseValue = translate;
        data.RuntimeValue = translate;
        IncrementVersion();
    }

    public void Scale(Vector2 scale) {
        ref var data = ref Values.GetOrCreate<Vector2>(StyleFlags.Scale, 8192ul, 8191ul, 1, AllocationContext);
        data.BaseValue = scale;
        data.RuntimeValue = scale;
        IncrementVersion();
    }

    public void ScalePivot(Vector2 scalepivot) {
        ref var data = ref Values.GetOrCreate<Vector2>(StyleFlags.ScalePivot, 16384ul, 16383ul, 1, AllocationContext);
        data.BaseValue = scalepivot;
        data.RuntimeValue = scalepivot;
        IncrementVersion();
    }

    public void Rotation(float rotation) {
        ref var data = ref Values.GetOrCreate<float>(StyleFlags.Rotation, 32768ul, 32767ul, 1, AllocationContext);
        data.BaseValue = rotation;
        data.RuntimeValue = rotation;
        IncrementVersion();
    }

    public void RotationPivot(Vector2 rotationpivot) {
        ref var data = ref Values.GetOrCreate<Vector2>(StyleFlags.RotationPivot, 65536ul, 65535ul, 1, AllocationContext);
        data.BaseValue = rotationpivot;
        data.RuntimeValue = rotationpivot;
        IncrementVersion();
    }

    public void ClipContent(ClipContentMode clipcontent) {
        ref var data = ref Values.GetOrCreate<ClipContentMode>(StyleFlags.ClipContent, 131072ul, 131071ul, 1, AllocationContext);
        data.BaseValue = clipcontent;
        data.RuntimeValue = clipcontent;
        IncrementVersion();
    }

    public void Width(Size width) {
        ref var data = ref Values.GetOrCreate<Size>(StyleFlags.Width, 262144ul, 262143ul, 1, AllocationContext);
        data.BaseValue = width;
        data.RuntimeValue = width;
        IncrementVersion();
    }

    public void Height(Size height) {
        ref var data = ref Values.GetOrCreate<Size>(StyleFlags.Height, 524288ul, 524287ul, 1, AllocationContext);
        data.BaseValue = height;
        data.RuntimeValue = height;
        IncrementVersion();
    }

    public void MinWidth(Size minwidth) {
        ref var data = ref Values.GetOrCreate<Size>(StyleFlags.MinWidth, 1048576ul, 1048575ul, 1, AllocationContext);
        data.BaseValue = minwidth;
        data.RuntimeValue = minwidth;
        IncrementVersion();
    }

    public void MinHeight(Size minheight) {
        ref var data = ref Values.GetOrCreate<Size>(StyleFlags.MinHeight, 2097152ul, 2097151ul, 1, AllocationContext);
        data.BaseValue = minheight;
        data.RuntimeValue = minheight;
        IncrementVersion();
    }

    public void MaxWidth(Size maxwidth) {
        ref var data = ref Values.GetOrCreate<Size>(StyleFlags.MaxWidth, 4194304ul, 4194303ul, 1, AllocationContext);
        data.BaseValue = maxwidth;
        data.RuntimeValue = maxwidth;
        IncrementVersion();
    }

    public void MaxHeight(Size maxheight) {
        ref var data = ref Values.GetOrCreate<Size>(StyleFlags.MaxHeight, 8388608ul, 8388607ul, 1, AllocationContext);
        data.BaseValue = maxheight;
        data.RuntimeValue = maxheight;
        IncrementVersion();
    }

    public void GapX(Gap gap) {
        ref var data = ref Values.GetOrCreate<Gap>(StyleFlags.GapX, 16777216ul, 16777215ul, 1, AllocationContext);
        data.BaseValue = gap;
        data.RuntimeValue = gap;
        IncrementVersion();
    }

    public void GapY(Gap gap) {
        ref var data = ref Values.GetOrCreate<Gap>(StyleFlags.GapY, 33554432ul, 33554431ul, 1, AllocationContext);
        data.BaseValue = gap;
        data.RuntimeValue = gap;
        IncrementVersion();
    }

    public void MarginLeft(Margin marginleft) {
        ref var data = ref Values.GetOrCreate<Margin>(StyleFlags.MarginLeft, 67108864ul, 67108863ul, 1, AllocationContext);
        data.BaseValue = marginleft;
        data.RuntimeValue = marginleft;
        IncrementVersion();
    }

    public void MarginRight(Margin marginright) {
        ref var data = ref Values.GetOrCreate<Margin>(StyleFlags.MarginRight, 134217728ul, 134217727ul, 1, AllocationContext);
        data.BaseValue = marginright;
        data.RuntimeValue = marginright;
        IncrementVersion();
    }

    public void MarginTop(Margin margintop) {
        ref var data = ref Values.GetOrCreate<Margin>(StyleFlags.MarginTop, 268435456ul, 268435455ul, 1, AllocationContext);
        data.BaseValue = margintop;
        data.RuntimeValue = margintop;
        IncrementVersion();
    }

    public void MarginBottom(Margin marginbottom) {
        ref var data = ref Values.GetOrCreate<Margin>(StyleFlags.MarginBottom, 536870912ul, 536870911ul, 1, AllocationContext);
        data.BaseValue = marginbottom;
        data.RuntimeValue = marginbottom;
        IncrementVersion();
    }

    public void PaddingLeft(Padding paddingleft) {
        ref var data = ref Values.GetOrCreate<Padding>(StyleFlags.PaddingLeft, 1073741824ul, 1073741823ul, 1, AllocationContext);
        data.BaseValue = paddingleft;
        data.RuntimeValue = paddingleft;
        IncrementVersion();
    }

    public void PaddingRight(Padding paddingright) {
        ref var data = ref Values.GetOrCreate<Padding>(StyleFlags.PaddingRight, 2147483648ul, 2147483647ul, 1, AllocationContext);
        data.BaseValue = paddingright;
        data.RuntimeValue = paddingright;
        IncrementVersion();
    }

    public void PaddingTop(Padding paddingtop) {
        ref var data = ref Values.GetOrCreate<Padding>(StyleFlags.PaddingTop, 4294967296ul, 4294967295ul, 1, AllocationContext);
        data.BaseValue = paddingtop;
        data.RuntimeValue = paddingtop;
        IncrementVersion();
    }

    public void PaddingBottom(Padding paddingbottom) {
        ref var data = ref Values.GetOrCreate<Padding>(StyleFlags.PaddingBottom, 8589934592ul, 8589934591ul, 1, AllocationContext);
        data.BaseValue = paddingbottom;
        data.RuntimeValue = paddingbottom;
        IncrementVersion();
    }

    public void Wrap(uint wrap) {
        ref var data = ref Values.GetOrCreate<uint>(StyleFlags.Wrap, 17179869184ul, 17179869183ul, 1, AllocationContext);
        data.BaseValue = wrap;
        data.RuntimeValue = wrap;
        IncrementVersion();
    }

    public void FlowDir(Axis flowdir) {
        ref var data = ref Values.GetOrCreate<Axis>(StyleFlags.FlowDir, 34359738368ul, 34359738367ul, 1, AllocationContext);
        data.BaseValue = flowdir;
        data.RuntimeValue = flowdir;
        IncrementVersion();
    }

    public void PositionType(PositionType positiontype) {
        ref var data = ref Values.GetOrCreate<PositionType>(StyleFlags.PositionType, 68719476736ul, 68719476735ul, 1, AllocationContext);
        data.BaseValue = positiontype;
        data.RuntimeValue = positiontype;
        IncrementVersion();
    }

    public void PosX(RelativePos posx) {
        ref var data = ref Values.GetOrCreate<RelativePos>(StyleFlags.PosX, 137438953472ul, 137438953471ul, 1, AllocationContext);
        data.BaseValue = posx;
        data.RuntimeValue = posx;
        IncrementVersion();
    }

    public void PosY(RelativePos posy) {
        ref var data = ref Values.GetOrCreate<RelativePos>(StyleFlags.PosY, 274877906944ul, 274877906943ul, 1, AllocationContext);
        data.BaseValue = posy;
        data.RuntimeValue = posy;
        IncrementVersion();
    }

    public void Spacing(Spacing spacing) {
        ref var data = ref Values.GetOrCreate<Spacing>(StyleFlags.Spacing, 549755813888ul, 549755813887ul, 1, AllocationContext);
        data.BaseValue = spacing;
        data.RuntimeValue = spacing;
        IncrementVersion();
    }

    public void ContentOffsetX(Offset contentoffsetx) {
        ref var data = ref Values.GetOrCreate<Offset>(StyleFlags.ContentOffsetX, 1099511627776ul, 1099511627775ul, 1, AllocationContext);
        data.BaseValue = contentoffsetx;
        data.RuntimeValue = contentoffsetx;
        IncrementVersion();
    }

    public void ContentOffsetY(Offset contentoffsety) {
        ref var data = ref Values.GetOrCreate<Offset>(StyleFlags.ContentOffsetY, 2199023255552ul, 2199023255551ul, 1, AllocationContext);
        data.BaseValue = contentoffsety;
        data.RuntimeValue = contentoffsety;
        IncrementVersion();
    }

    public void ContentAlignX(float contentalignx) {
        ref var data = ref Values.GetOrCreate<float>(StyleFlags.ContentAlignX, 4398046511104ul, 4398046511103ul, 1, AllocationContext);
        data.BaseValue = contentalignx;
        data.RuntimeValue = contentalignx;
        IncrementVersion();
    }

    public void ContentAlignY(float contentaligny) {
        ref var data = ref Values.GetOrCreate<float>(StyleFlags.ContentAlignY, 8796093022208ul, 8796093022207ul, 1, AllocationContext);
        data.BaseValue = contentaligny;
        data.RuntimeValue = contentaligny;
        IncrementVersion();
    }

    public void BackgroundColor(PgColor backgroundcolor) {
        ref var data = ref Values.GetOrCreate<PgColor>(StyleFlags.BackgroundColor, 52776558133248ul, 17592186044415ul, 2, AllocationContext);
        data.BaseValue = backgroundcolor;
        data.RuntimeValue = backgroundcolor;
        IncrementVersion();
    }

    public void ContentPercentage(float contentPercentage) {
        ref var data = ref Values.GetOrCreate<float>(StyleFlags.ContentPercentage, 70368744177664ul, 70368744177663ul, 1, AllocationContext);
        data.BaseValue = contentPercentage;
        data.RuntimeValue = contentPercentage;
        IncrementVersion();
    }

    /// <summary>
    /// Copies the characters into a new view from this style's context, so the caller's span need
    /// not outlive the call. Base and runtime values share this one buffer, which
    /// ClearAndFreeMemory_NotThreadSafe frees.
    /// </summary>
    public void TextContent(ReadOnlySpan<char> textContent) {
        ref var data = ref Values.GetOrCreate<View<char>>(StyleFlags.TextContent, 422212465065984ul, 140737488355327ul, 2, AllocationContext);
        var view = this.AllocationContext.AllocView<char>(textContent.Length);
        textContent.CopyTo(view.AsSpan());
        data.BaseValue = view;
        data.RuntimeValue = view;
        IncrementVersion();
    }

    /// <summary>
    /// Returns the style's tag name as a span.
    /// </summary>
    public ReadOnlySpan<char> GetName() => TagId.GetString(Id);	
}
