/*
 * An axis-aligned rectangle: position (X, Y) of the top-left corner and its size, y growing
 * downwards. Four-sided arguments follow the library's order: left, right, top, bottom. Expand
 * grows each side outward, Padding moves it inward; the Align* helpers cut a strip of the given
 * thickness along one side.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

[StructLayout(LayoutKind.Sequential)]
public struct PgRect : IEquatable<PgRect>
{
    public float X;
    public float Y;
    public float Width;
    public float Height;

    public PgRect(float x, float y, float width, float height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public PgRect(Vector2 position, Vector2 size) : this(position.X, position.Y, size.X, size.Y)
    {
    }

    public PgRect(Vector2 position, float width, float height) : this(position.X, position.Y, width, height)
    {
    }

    public static PgRect FromCenterPoint(Vector2 center, Vector2 size) => new(center - size * 0.5f, size);
    public static PgRect FromCenterPoint(Vector2 center, float size) => FromCenterPoint(center, new Vector2(size));
    static PgRect FromEdges(float left, float top, float right, float bottom) => new(left, top, right - left, bottom - top);

    /// <summary>Setting an edge moves only that edge; the opposite one stays.</summary>
    public float Left
    {
        readonly get => X;
        set { Width += X - value; X = value; }
    }

    public float Top
    {
        readonly get => Y;
        set { Height += Y - value; Y = value; }
    }

    public float Right
    {
        readonly get => X + Width;
        set => Width = value - X;
    }

    public float Bottom
    {
        readonly get => Y + Height;
        set => Height = value - Y;
    }

    public readonly float MinDimension => MathF.Min(Width, Height);

    public Vector2 Position
    {
        readonly get => new(X, Y);
        set { X = value.X; Y = value.Y; }
    }

    public Vector2 Size
    {
        readonly get => new(Width, Height);
        set { Width = value.X; Height = value.Y; }
    }

    public readonly Vector2 Center => new(X + Width * 0.5f, Y + Height * 0.5f);
    public readonly Vector2 TopLeft => new(Left, Top);
    public readonly Vector2 TopRight => new(Right, Top);
    public readonly Vector2 BottomLeft => new(Left, Bottom);
    public readonly Vector2 BottomRight => new(Right, Bottom);
    public readonly Vector2 TopCenter => new(X + Width * 0.5f, Top);
    public readonly Vector2 BottomCenter => new(X + Width * 0.5f, Bottom);
    public readonly Vector2 LeftCenter => new(Left, Y + Height * 0.5f);
    public readonly Vector2 RightCenter => new(Right, Y + Height * 0.5f);

    /// <summary>Left and top edges are inside, right and bottom edges outside.</summary>
    public readonly bool Contains(Vector2 point) => point.X >= Left && point.X < Right && point.Y >= Top && point.Y < Bottom;

    /// <summary>True when the two share some area; rects that only touch do not overlap.</summary>
    public readonly bool Overlaps(in PgRect other) => Left < other.Right && other.Left < Right && Top < other.Bottom && other.Top < Bottom;

    /// <summary>The intersection; where there is none, an empty rect (zero width or height) on the nearest edge.</summary>
    public readonly PgRect ClipTo(in PgRect clip)
    {
        float left = MathF.Max(Left, clip.Left), top = MathF.Max(Top, clip.Top);
        float right = MathF.Max(left, MathF.Min(Right, clip.Right)), bottom = MathF.Max(top, MathF.Min(Bottom, clip.Bottom));
        return FromEdges(left, top, right, bottom);
    }

    public readonly PgRect Expand(float amount) => Expand(amount, amount, amount, amount);
    public readonly PgRect Expand(float x, float y) => Expand(x, x, y, y);
    public readonly PgRect Expand(float left, float right, float top, float bottom) => FromEdges(Left - left, Top - top, Right + right, Bottom + bottom);

    public readonly PgRect Padding(float amount) => Expand(-amount);
    public readonly PgRect Padding(float x, float y) => Expand(-x, -y);
    public readonly PgRect Padding(float left, float right, float top, float bottom) => Expand(-left, -right, -top, -bottom);
    public readonly PgRect HorizontalPadding(float amount) => Expand(-amount, -amount, 0, 0);
    public readonly PgRect HorizontalPadding(float left, float right) => Expand(-left, -right, 0, 0);

    public readonly PgRect AlignTop(float height) => new(X, Y, Width, height);
    public readonly PgRect AlignBottom(float height) => new(X, Bottom - height, Width, height);
    public readonly PgRect AlignLeft(float width) => new(X, Y, width, Height);
    public readonly PgRect AlignRight(float width) => new(Right - width, Y, width, Height);
    public readonly PgRect AlignCenterY(float height) => new(X, Y + (Height - height) * 0.5f, Width, height);

    /// <summary>Cuts a strip of the given thickness off one side: returns it and leaves the rest in this rect.</summary>
    public PgRect TakeFromTop(float height)
    {
        var strip = AlignTop(height);
        Y += height;
        Height -= height;
        return strip;
    }

    public PgRect TakeFromBottom(float height)
    {
        var strip = AlignBottom(height);
        Height -= height;
        return strip;
    }

    public PgRect TakeFromLeft(float width)
    {
        var strip = AlignLeft(width);
        X += width;
        Width -= width;
        return strip;
    }

    public PgRect TakeFromRight(float width)
    {
        var strip = AlignRight(width);
        Width -= width;
        return strip;
    }

    public readonly PgRect AddPosition(Vector2 offset) => new(X + offset.X, Y + offset.Y, Width, Height);
    public readonly PgRect AddPosition(float x, float y) => new(X + x, Y + y, Width, Height);
    public readonly PgRect AddX(float x) => new(X + x, Y, Width, Height);
    public readonly PgRect AddY(float y) => new(X, Y + y, Width, Height);
    public readonly PgRect AddWidth(float width) => new(X, Y, Width + width, Height);
    public readonly PgRect AddHeight(float height) => new(X, Y, Width, Height + height);

    /// <summary>Rounds each edge to the nearest whole pixel.</summary>
    public readonly PgRect AlignPixels() => FromEdges(MathF.Round(Left), MathF.Round(Top), MathF.Round(Right), MathF.Round(Bottom));

    /// <summary>The axis-aligned bounds of the rect's four corners mapped through a plane transform.</summary>
    public static PgRect Transform(in PgRect rect, in Matrix4x4 m)
    {
        if (m.IsIdentity) return rect;
        var a = PgMath.TransformPoint(rect.TopLeft, m);
        var b = PgMath.TransformPoint(rect.TopRight, m);
        var c = PgMath.TransformPoint(rect.BottomLeft, m);
        var d = PgMath.TransformPoint(rect.BottomRight, m);
        var min = Vector2.Min(Vector2.Min(a, b), Vector2.Min(c, d));
        var max = Vector2.Max(Vector2.Max(a, b), Vector2.Max(c, d));
        return new PgRect(min, max - min);
    }

    public static PgRect operator *(in PgRect rect, in Matrix4x4 m) => Transform(rect, m);

    /// <summary>
    /// Where, and with which part of the texture, a texture of the given size is drawn in this rect:
    /// Stretch fills it, Fit keeps the aspect inside it, Cover fills it and crops the texture,
    /// Center draws it at its own size, cropped to the rect.
    /// </summary>
    public readonly PgRect CalculateTextureScalingRect(float textureWidth, float textureHeight, TextureScalingMode mode, out PgUvRect uv)
    {
        uv = PgUvRect.Identity;
        if (textureWidth <= 0 || textureHeight <= 0 || Width <= 0 || Height <= 0) return this;
        switch (mode)
        {
            case TextureScalingMode.Fit:
            {
                float scale = MathF.Min(Width / textureWidth, Height / textureHeight);
                return FromCenterPoint(Center, new Vector2(textureWidth, textureHeight) * scale);
            }
            case TextureScalingMode.Cover:
            {
                float scale = MathF.Max(Width / textureWidth, Height / textureHeight);
                float u = Width / (textureWidth * scale), v = Height / (textureHeight * scale);
                uv = new PgUvRect((1 - u) * 0.5f, (1 - v) * 0.5f, (1 + u) * 0.5f, (1 + v) * 0.5f);
                return this;
            }
            case TextureScalingMode.Center:
            {
                var full = FromCenterPoint(Center, new Vector2(textureWidth, textureHeight));
                var shown = full.ClipTo(this);
                uv = new PgUvRect((shown.Left - full.Left) / textureWidth, (shown.Top - full.Top) / textureHeight,
                    (shown.Right - full.Left) / textureWidth, (shown.Bottom - full.Top) / textureHeight);
                return shown;
            }
            default:
                return this;
        }
    }

    public readonly bool Equals(PgRect other) => X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;
    public override readonly bool Equals(object? obj) => obj is PgRect other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
    public static bool operator ==(PgRect a, PgRect b) => a.Equals(b);
    public static bool operator !=(PgRect a, PgRect b) => !a.Equals(b);

    public override readonly string ToString() => $"({X}, {Y}, {Width}, {Height})";
}
