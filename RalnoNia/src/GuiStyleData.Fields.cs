/*
 * The data halves of a style and of the handles that point into it: what one style holds (values,
 * variables, programs, shapes, effect groups, conditional modifiers, selector sub-styles and the
 * composite caches), its version counters, and Dispose, which frees all of it.
 */
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia
{
    public unsafe partial struct GuiStyleData
    {
        public TagId Id;
        /// <summary>
        /// DrawEffectGroups passes this self pointer when drawing each group.
        /// </summary>
        public GuiStyleData* ThisPtr;
        public StyleSheet StyleSheet;
        public AllocationContext AllocationContext;
        public IssueContext IssueContext;

        /// <summary>
        /// Flags lists the properties the style sets; each has a slot in Data holding the base
        /// value followed by a runtime value of the same size, which Apply blends into and then
        /// restores.
        /// </summary>
        public StyleValueDataStorage Values;
        public VariableStorage Variables;
        public StylePropertyProgramStorage PropertyPrograms;
        public ShapeStorage Shapes;
        public EffectGroupStorage EffectGroups;
        /// <summary>
        /// Apply tests these in index order, and that order also orders blending, so a later
        /// modifier blends over an earlier one.
        /// </summary>
        public ArenaList<ConditionalStyleModifierData> ConditionalModifiers;

        public bool IsSubStyle;
        public GuiStyleData* BaseStyle;
        public Selector SubStyleSelector;
        public ArenaList<GuiStyleDataPtr> SelectorSubStyles;

        public bool IsCompositeStyle;
        public ArenaDictionary<SelectorSignature, GuiStyleDataPtr> DirectStackToCompositeLookup;
        public ArenaDictionary<CompositeStyleKey, GuiStyleDataPtr> AllCompositeStyles;

        /// <summary>
        /// Apply reads the Cached_ fields below only after UpdateCachedValuesIfVersionIsDifferent
        /// has run.
        /// </summary>
        public int Version;
        public int LastVersionWeUpdatedCachedValues;
        /// <summary>
        /// The union of the flags the modifiers set; Apply removes the base flags from it to find
        /// the values that need scratch buffers.
        /// </summary>
        public StyleFlags Cached_AllModifierFlags;
        /// <summary>
        /// Apply packs these modifier-only flags in their own buffer, whose transform members go to
        /// CreateTransformFromFlags; the other modifier-only flags go to a second buffer.
        /// </summary>
        public StyleFlags Cached_SpecialFlagsWhichAreInModifiersButNotBaseStyle;
        public int Cached_TotalByteCountOfSpecialFlagsWhichAreInModifiersButNotBaseStyle;
        public int Cached_IndexOfBaseShape;

        public void Dispose() => ClearAndFreeMemory_NotThreadSafe();
    }

    public unsafe partial struct GuiStyle
    {
        public GuiStyleData* StylePtr;
    }

    public unsafe partial struct GuiStyleDataPtr
    {
        public GuiStyleData* Pointer;
    }

    public unsafe partial struct ConditionalStyleModifier
    {
        public ConditionalStyleModifierData* DataPtr;

        public ref VariableStorage Variables => ref DataPtr->Variables;
        public ref ShapeStorage Shapes => ref DataPtr->Shapes;
        public ref EffectGroupStorage EffectGroups => ref DataPtr->EffectGroups;
    }

    public partial struct CompositeStyleKey
    {
        public View<GuiStyleDataPtr> Signature;
        public int HashCode;
    }

    public partial struct EnteredLayoutNodeScopeStyle
    {
        public EnteredLayoutNodeScope LayoutNodeScope;
        public float ContentPercentage;
        public Interactable Interactable;
        public unsafe GuiStyleData* Style;
    }
}

namespace RalnoNia.Internal
{
    public unsafe partial struct ConditionalStyleModifierData
    {
        public AllocationContext AllocationContext;
        public GuiStyleData* OwningStyle;
        /// <summary>
        /// Selects the test in IsConditionMet; ModifierId serves OnModifier and Selector serves
        /// OnSelector, and other types ignore both.
        /// </summary>
        public ConditionType Type;
        /// <summary>
        /// Transition time in the units of gui.Time.DeltaTime; zero or less switches instantly.
        /// </summary>
        public float Duration;
        public Easing Easing;
        public TagId ModifierId;
        public Selector Selector;
        /// <summary>
        /// The properties this modifier sets; Apply blends each of them except TextContent, reading
        /// one stored value per flag with no runtime half.
        /// </summary>
        public StyleFlags Flags;
        public BitFlagStorage PropertyData;
        public VariableStorage Variables;
        public StylePropertyProgramStorage PropertyPrograms;
        public ShapeStorage Shapes;
        public EffectGroupStorage EffectGroups;
    }

    public unsafe partial struct StyleValueDataStorage
    {
        public StyleFlags Flags;
        public BitFlagStorage Data;
    }

    public partial struct VariableStorage
    {
        public ArenaList<StyleVariableData> Items;
    }

    public partial struct ShapeStorage
    {
        public ArenaList<StyleShape> Items;
    }

    public partial struct EffectGroupStorage
    {
        public ArenaList<StyleEffectGroup> Items;
    }

    public partial struct StylePropertyProgramStorage
    {
        public ArenaList<StylePropertyProgram> Items;
    }

    public unsafe partial struct StyleVariableData
    {
        public TagId Name;
        public int Id;
        public StyleVariableDataType Type;
        public StyleVariableSource Owner;
        public StyleSheet.Parser.ExpressionNode.Data_Constant Value;
        public StyleSheet.Parser.ExpressionNode.Data_Constant RuntimeValue;
        public StyleProgram Program;
        /// <summary>
        /// Set on a modifier variable that overrides a base variable: Apply lerps that base
        /// variable's runtime value towards this one by the modifier's transition. Null means
        /// nothing is blended.
        /// </summary>
        public StyleVariableData* Cached_BaseVariableReference;
    }

    public unsafe partial struct StyleEffectGroup
    {
        public PgString Name;
        public PgString ShapeName;
        public PgString GroupInsertionTarget;
        public InsertionMode GroupInsertionMode;
        public ArenaList<StyleEffect> Effects;

        public int CachedShapeIndex;
        /// <summary>
        /// Index of the base group that a Set-mode modifier group blends over, negative when there
        /// is none; CachedModifierInsertionIndex is the target group for Before and After groups.
        /// </summary>
        public int CachedBaseEffectIndex;
        public int CachedModifierInsertionIndex;
        public ConditionalStyleModifierData* CachedEffectIsOnModifier;
        public ConditionalStyleModifierData* CachedShapeIsOnModifier;

        /// <summary>Groups drawn before and after this one, and the modifier groups blended over it, for one apply.</summary>
        public StyleEffectGroupLink* TempBefore;
        public StyleEffectGroupLink* TempAfter;
        public TempModifierList TempModifiers;
    }

    public unsafe struct StyleEffectGroupLink
    {
        /// <summary>
        /// Singly linked and pushed at the head, so a walk visits the newest link first.
        /// </summary>
        public StyleEffectGroup* Group;
        public StyleEffectGroupLink* Next;
    }

    public unsafe struct TempModifierEffectGroup
    {
        public StyleEffectGroup* Group;
        /// <summary>
        /// The modifier's eased transition at the time the link was made, always above 0.
        /// </summary>
        public float TransitionT;
        public TempModifierEffectGroup* Next;
    }

    public unsafe struct TempModifierList
    {
        public TempModifierEffectGroup* First;
    }
}
