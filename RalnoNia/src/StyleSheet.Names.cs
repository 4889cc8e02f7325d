/*
 * The names of the style properties as a stylesheet writes them (lower case, words joined by
 * hyphens), and the tables the parser's static constructor fills: every property name, the named
 * colours, the variable names that stand for context values, and the constructor signatures of
 * every shape and effect.
 */
using System.Collections.Generic;

namespace RalnoNia;

/// <summary>Words a value may be that are not numbers, colours or variables.</summary>
public enum ReservedKeywords
{
    /// <summary>
    /// None is the zero member, so a default or zero-initialised ReservedKeywords value reads as
    /// None.
    /// </summary>
    None,
    Forced,
}

public partial struct StyleSheet
{
    public static partial class Parser
    {
        /// <summary>
        /// Each of these constants is a case label in ReadAndApplyProperty's switch. That switch
        /// compares the property name span with ordinal equality, so a name in a stylesheet matches
        /// only when it is written exactly in this lower-case, hyphenated form.
        /// </summary>
        public const string BG_COLOR = "bg-color";
        public const string BLEND_COLOR = "blend-color";
        public const string CLIP_CONTENT = "clip-content";
        public const string CONTENT_ALIGN = "content-align";
        public const string CONTENT_ALIGN_X = "content-align-x";
        public const string CONTENT_ALIGN_Y = "content-align-y";
        public const string CONTENT_OFFSET_X = "content-offset-x";
        public const string CONTENT_OFFSET_Y = "content-offset-y";
        public const string CONTENT_PERCENTAGE = "content-percentage";
        public const string FLOW_DIR = "flow-dir";
        /// <summary>
        /// "gap" sets both GapX and GapY from one parsed value, while "gap-x" and "gap-y" set one
        /// axis each.
        /// </summary>
        public const string GAP = "gap";
        public const string GAP_X = "gap-x";
        public const string GAP_Y = "gap-y";
        public const string HEIGHT = "height";
        public const string LINE_HEIGHT = "line-height";
        /// <summary>
        /// "margin" writes one value into all four sides, "margin-x" into left and right, and
        /// "margin-y" into top and bottom. The side names set a single side.
        /// </summary>
        public const string MARGIN = "margin";
        public const string MARGIN_BOTTOM = "margin-bottom";
        public const string MARGIN_LEFT = "margin-left";
        public const string MARGIN_RIGHT = "margin-right";
        public const string MARGIN_TOP = "margin-top";
        public const string MARGIN_X = "margin-x";
        public const string MARGIN_Y = "margin-y";
        public const string MAX_HEIGHT = "max-height";
        public const string MAX_WIDTH = "max-width";
        public const string MIN_HEIGHT = "min-height";
        public const string MIN_WIDTH = "min-width";
        /// <summary>
        /// The padding names map to their sides in the same way as the margin names above.
        /// </summary>
        public const string PADDING = "padding";
        public const string PADDING_BOTTOM = "padding-bottom";
        public const string PADDING_LEFT = "padding-left";
        public const string PADDING_RIGHT = "padding-right";
        public const string PADDING_TOP = "padding-top";
        public const string PADDING_X = "padding-x";
        public const string PADDING_Y = "padding-y";
        public const string POSITION_TYPE = "position-type";
        public const string POS_X = "pos-x";
        public const string POS_Y = "pos-y";
        public const string ROTATION = "rotation";
        public const string ROTATION_PIVOT = "rotation-pivot";
        public const string SCALE = "scale";
        public const string SCALE_PIVOT = "scale-pivot";
        public const string SPACING = "spacing";
        public const string TEXT_ALIGN = "text-align";
        public const string TEXT_COLOR = "text-color";
        public const string TEXT_CONTENT = "text-content";
        public const string TEXT_FONT = "text-font";
        public const string TEXT_OFFSET = "text-offset";
        public const string TEXT_SIZE = "text-size";
        public const string TRANSLATE = "translate";
        /// <summary>
        /// "width" and "height" use the same size parser as the min and max limits below them.
        /// </summary>
        public const string WIDTH = "width";
        public const string WRAP = "wrap";
        public const string Z_INDEX = "z-index";

        /// <summary>
        /// ReadAndApplyProperty joins these entries with ", " into the error for an unknown
        /// property name, so their order is the order the names appear in that message.
        /// </summary>
        public static readonly string[] AllStyleProperties;
        /// <summary>
        /// Each entry pairs a colour name with its PgColor value.
        /// </summary>
        public static readonly (string Name, PgColor Color)[] NamedColors;
        /// <summary>
        /// The set is keyed by TagId rather than by string, so a variable name has to be turned
        /// into a TagId before it can be checked against this set.
        /// </summary>
        public static readonly HashSet<TagId> ReservedVariableNames;
        /// <summary>
        /// Unlike the other tables, this field is neither readonly nor non-null, so code that reads
        /// it has to allow for null.
        /// </summary>
        public static Dictionary<string, Easing>? EasingMap;

        /// <summary>
        /// There is one SignatureSet per shape constructor (the Shape_ fields) and one per effect
        /// (the Fx_ fields). Each set is named after the constructor it describes.
        /// </summary>
        public static readonly SignatureSet Shape_CircleSignatures;
        public static readonly SignatureSet Shape_RectangleSignatures;
        public static readonly SignatureSet Shape_RectangleRoundedSignatures;
        public static readonly SignatureSet Shape_ArcSignatures;
        public static readonly SignatureSet Shape_PieSignatures;
        public static readonly SignatureSet Shape_TriangleSignatures;
        public static readonly SignatureSet Shape_IntersectSignatures;
        public static readonly SignatureSet Shape_SubtractSignatures;
        public static readonly SignatureSet Shape_InverseSignatures;
        public static readonly SignatureSet Shape_ExpandSignatures;
        public static readonly SignatureSet Shape_MoveSignatures;
        public static readonly SignatureSet Shape_MoveXSignatures;
        public static readonly SignatureSet Shape_MoveYSignatures;
        public static readonly SignatureSet Shape_RotateSignatures;
        public static readonly SignatureSet Shape_MixSignatures;
        public static readonly SignatureSet Shape_UnionSignatures;
        public static readonly SignatureSet Shape_UnionSmoothSignatures;
        public static readonly SignatureSet Shape_OnionSignatures;
        public static readonly SignatureSet Fx_SolidColorSignatures;
        public static readonly SignatureSet Fx_StrokeSignatures;
        public static readonly SignatureSet Fx_OuterShadowSignatures;
        public static readonly SignatureSet Fx_InnerShadowSignatures;
        public static readonly SignatureSet Fx_LinearGradientSignatures;
        public static readonly SignatureSet Fx_RadialGradientSignatures;
        public static readonly SignatureSet Fx_GrainSignatures;
    }
}
