/*
 * Gives each style component one ulong bit, from ZIndex at bit 0 to TextContent at bit 47, and
 * defines named unions of those bits. Bits 4, 6 and 45 have no member. Members from PaddingTop at
 * bit 32 upward do not fit in 32 bits, so masks built from them must stay ulong. LayoutProperties
 * covers the 26 consecutive bits 18 to 43: sizes, gaps, margins, paddings, wrap, flow direction,
 * position, spacing and content offset and alignment.
 */
namespace RalnoNia;

/// <summary>
/// Use this to make shallow copies of an element's style without complex
/// reinterpretations of various metadata by only copying specific
/// components.
/// </summary>
[Flags]
public enum StyleFlags : ulong
{
    None                 = 0,
    ZIndex               = 1uL << 0,
    Font                 = 1uL << 1,
    FontSize             = 1uL << 2,
    TextColor            = 1uL << 3,
    BlendColor           = 1uL << 5,
    TextAlign            = 1uL << 7,
    TextOffset           = 1uL << 8,
    LineBreakMode        = 1uL << 9,
    LineFeedMode         = 1uL << 10,
    LineHeight           = 1uL << 11,
    Translate            = 1uL << 12,
    Scale                = 1uL << 13,
    ScalePivot           = 1uL << 14,
    Rotation             = 1uL << 15,
    RotationPivot        = 1uL << 16,
    ClipContent          = 1uL << 17,
    Width                = 1uL << 18,
    Height               = 1uL << 19,
    MinWidth             = 1uL << 20,
    MinHeight            = 1uL << 21,
    MaxWidth             = 1uL << 22,
    MaxHeight            = 1uL << 23,
    GapX                 = 1uL << 24,
    GapY                 = 1uL << 25,
    MarginLeft           = 1uL << 26,
    MarginRight          = 1uL << 27,
    MarginTop            = 1uL << 28,
    MarginBottom         = 1uL << 29,
    PaddingLeft          = 1uL << 30,
    PaddingRight         = 1uL << 31,
    PaddingTop           = 1uL << 32,
    PaddingBottom        = 1uL << 33,
    Wrap                 = 1uL << 34,
    FlowDir              = 1uL << 35,
    PositionType         = 1uL << 36,
    PosX                 = 1uL << 37,
    PosY                 = 1uL << 38,
    Spacing              = 1uL << 39,
    ContentOffsetX       = 1uL << 40,
    ContentOffsetY       = 1uL << 41,
    ContentAlignX        = 1uL << 42,
    ContentAlignY        = 1uL << 43,
    BackgroundColor      = 1uL << 44,
    ContentPercentage    = 1uL << 46,
    
    TextContent = 1uL << 47,

    // Sets
    // All rules that affect layout for a box
    LayoutProperties = Width | Height | MinWidth | MinHeight | MaxWidth 
        | MaxHeight | GapX | GapY | MarginLeft | MarginRight | MarginTop 
        | MarginBottom | PaddingLeft | PaddingRight | PaddingTop | PaddingBottom 
        | Wrap | FlowDir | PositionType | PosX | PosY | Spacing | ContentOffsetX
        | ContentOffsetY | ContentAlignX | ContentAlignY,
        
    /// <summary>
    /// Covers bits 18 to 33 only, the sizes, gaps, margins and paddings, so it is a subset of
    /// LayoutProperties without wrap, flow, position, spacing or content members.
    /// </summary>
    BlendableLayoutProperties = Width | Height | MinWidth | MinHeight 
        | MaxWidth | MaxHeight | GapX | GapY | MarginLeft | MarginRight 
        | MarginTop | MarginBottom | PaddingLeft | PaddingRight 
        | PaddingTop | PaddingBottom,
        
    /// <summary>
    /// Collects the transform, clip, background and text content flags; none of these lies within
    /// LayoutProperties.
    /// </summary>
    FlagsThatNeedExtraBufferIfTheyAreNotOnTheBaseStyle =
        Translate | 
        Scale | 
        ScalePivot | 
        Rotation | 
        RotationPivot | 
        ClipContent | 
        BackgroundColor | 
        TextContent,
    
    /// <summary>
    /// Both members also belong to the extra-buffer set above, so this set is a subset of it.
    /// </summary>
    FlagsThatNeedExtraMainApplyBehaviourIfTheyAreNotOnTheBaseStyle =
        ClipContent | 
        BackgroundColor,
}
