/*
 * Defines the working data of an SVG renderer: int constants for fill rule, line cap, line join,
 * paint kind and gradient spread; edges and contours of geometry; a chain of clip layers; linked
 * lists of CSS declarations and of id entries that point at XML nodes; an evaluated paint; and a
 * style record. The constant classes hold plain ints, so SvgStyle fields such as FillKind,
 * FillRule, LineCap, LineJoin and ClipRule take these values as ints. Linked structures use raw
 * pointers, which the garbage collector does not track.
 */
using System.Numerics;

namespace RalnoNia.Internal;

public static class SvgFillRule
{
    /// <summary>
    /// These match the SVG fill rules: nonzero tests the winding count around a point, evenodd the
    /// parity of edge crossings.
    /// </summary>
    public const int NonZero = 0;
    public const int EvenOdd = 1;
}

public static class SvgLineCap
{
    public const int Butt   = 0;
    public const int Round  = 1;
    public const int Square = 2;
}

public static class SvgLineJoin
{
    public const int Miter = 0;
    public const int Round = 1;
    public const int Bevel = 2;
}

public static class SvgPaintKind
{
    public const int None         = 0;
    public const int Color        = 1;
    public const int Reference    = 2;
    public const int CurrentColor = 3;
    public const int Shadow       = 4;
}

public static class SvgSpread
{
    public const int Pad     = 0;
    public const int Reflect = 1;
    public const int Repeat  = 2;
}

public struct SvgEdge
{
    public float X0;
    public float Y0;
    public float X1;
    public float Y1;
    public int   Dir;
}

public struct SvgBlurState
{
    public bool          Enabled;
    public float         Sigma;
    public View<Vector2> SegPoints;
}

public unsafe struct SvgClipLayer
{
    /// <summary>
    /// Parent points to the enclosing layer, so layers form a chain followed through Parent.
    /// </summary>
    public SvgClipLayer* Parent;
    public View<SvgEdge> Edges;
    public int           Rule;
    public bool          Exclude;
    public float         AlphaMul;
}

public unsafe struct SvgContour
{
    public View<Vector2> Points;
    public bool          Closed;
    /// <summary>
    /// Next links contours into a singly linked list.
    /// </summary>
    public SvgContour*   Next;
}

public unsafe struct SvgCssDecl
{
    public View<char>  ClassName;
    public int         TagId;
    public View<char>  Property;
    public View<char>  Value;
    /// <summary>
    /// Next links declarations into a singly linked list; ClassName, Property and Value are char
    /// views.
    /// </summary>
    public SvgCssDecl* Next;
}

public unsafe struct SvgIdEntry
{
    public View<char>  Id;
    public SvgXmlNode* Node;
    /// <summary>
    /// Next links id entries into a singly linked list, each pointing to its XML node.
    /// </summary>
    public SvgIdEntry* Next;
}

/// <summary>
/// Kind takes KindFlat, KindLinear and KindRadial declared below, not SvgPaintKind: 1 means linear
/// here but Color in SvgPaintKind.
/// </summary>
public struct SvgPaintEval
{
    public int           Kind;
    public PgColor       Flat;
    public float         ExtraAlpha;
    public Matrix4x4     MeshToGradient;
    public int           Spread;
    /// <summary>
    /// Stop colors and stop offsets are held as two separate views.
    /// </summary>
    public View<PgColor> StopColors;
    public View<float>   StopOffsets;
    public Vector2       P1;
    public Vector2       Dir;
    public Vector2       Center;
    public Vector2       Focal;
    public float         Radius;

    public const int KindFlat   = 0;
    public const int KindLinear = 1;
    public const int KindRadial = 2;
}

public unsafe struct SvgStyle
{
    public Matrix4x4     Ctm;
    public float         GroupAlpha;
    public int           FillKind;
    public PgColor       FillColor;
    public View<char>    FillRefId;
    public float         FillOpacity;
    public int           FillRule;
    public int           StrokeKind;
    public PgColor       StrokeColor;
    public View<char>    StrokeRefId;
    public float         StrokeOpacity;
    public float         StrokeWidth;
    public int           LineCap;
    public int           LineJoin;
    public float         MiterLimit;
    public View<char>    DashArray;
    public float         DashOffset;
    public int           ClipRule;
    public PgColor       CurrentColor;
    public SvgClipLayer* Clip;
    public bool          HasBlur;
    public float         BlurSigma;
    public bool          HasDropShadow;
    public Vector2       ShadowOffset;
    public float         ShadowSigma;
    public PgColor       ShadowColor;
}
