/*
 * Numbers the SVG element kinds as plain int constants, so a parsed SvgXmlNode can keep its
 * element kind in its int Tag field next to the raw TagName text. Each name gets a distinct value
 * from 0 to 35.
 */
namespace RalnoNia.Internal;

public static class SvgTag
{
    /// <summary>
    /// Zero, so a zero-initialized SvgXmlNode has a Tag equal to Unknown until a value is assigned.
    /// </summary>
    public const int Unknown = 0;
    public const int Svg = 1;
    public const int G = 2;
    public const int Defs = 3;
    public const int Path = 4;
    public const int Rect = 5;
    public const int Circle = 6;
    public const int Ellipse = 7;
    public const int Line = 8;
    public const int Polyline = 9;
    public const int Polygon = 10;
    public const int Use = 11;
    public const int Style = 12;
    public const int LinearGradient = 13;
    public const int RadialGradient = 14;
    public const int Stop = 15;
    public const int ClipPath = 16;
    public const int Mask = 17;
    public const int Filter = 18;
    public const int FeDropShadow = 19;
    public const int FeGaussianBlur = 20;
    public const int FeOffset = 21;
    public const int FeFlood = 22;
    public const int FeMerge = 23;
    public const int FeMergeNode = 24;
    public const int FeComposite = 25;
    public const int FeBlend = 26;
    public const int Symbol = 27;
    public const int Title = 28;
    public const int Desc = 29;
    public const int Metadata = 30;
    public const int Text = 31;
    public const int Switch = 32;
    public const int A = 33;
    public const int Image = 34;
    public const int Pattern = 35;
}
