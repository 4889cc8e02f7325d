/*
 * Builds four-corner vertex quads for drawing, plus a row-major grid view over a vertex buffer. A
 * quad stores its corners in the order TL, TR, BR, BL. Constructors clear the quad and then apply
 * the same SetRect, SetUv and SetColor helpers that the Set overloads call. The Set overloads
 * leave untouched any part they do not mention. Lines become quads by offsetting both endpoints
 * along the line's normal.
 */
using RalnoNia.Internal;
using System.Numerics;
namespace RalnoNia
{
    public struct PgVertexQuad
    {
        public const int Size = 128;
        public PgVertex TL;
        public PgVertex TR;
        public PgVertex BR;
        public PgVertex BL;

        /// <summary>
        /// Clamps each corner on its own, so parts outside the rectangle collapse onto its edge.
        /// UVs and colors are not adjusted. The Y range runs from rect.Top to rect.Bottom, the same
        /// order SetRect uses.
        /// </summary>
        public void ClipTo(PgRect rect)
        {
            float left = rect.Left, right = rect.Right;
            float bottom = rect.Top, top = rect.Bottom;
            TR.Pos.X = PgMath.Clamp(TR.Pos.X, left, right);
            TL.Pos.X = PgMath.Clamp(TL.Pos.X, left, right);
            BR.Pos.X = PgMath.Clamp(BR.Pos.X, left, right);
            BL.Pos.X = PgMath.Clamp(BL.Pos.X, left, right);
            TR.Pos.Y = PgMath.Clamp(TR.Pos.Y, bottom, top);
            TL.Pos.Y = PgMath.Clamp(TL.Pos.Y, bottom, top);
            BR.Pos.Y = PgMath.Clamp(BR.Pos.Y, bottom, top);
            BL.Pos.Y = PgMath.Clamp(BL.Pos.Y, bottom, top);
        }

        public PgVertexQuad(in PgColor color, in PgUvRect uv)
        {
            // Clearing first gives every field a value, so the parts this overload does not set,
            // here the positions, start at zero.
            this = default;
            SetUv(uv);
            SetColor(color);
        }
        public PgVertexQuad(in PgColor color, in Vector2 uv)
        {
            this = default;
            SetUv(uv);
            SetColor(color);
        }
        public PgVertexQuad(in PgRect rect, in PgColor color, in PgUvRect uv)
        {
            this = default;
            SetRect(rect);
            SetUv(uv);
            SetColor(color);
        }
        public PgVertexQuad(in PgRect rect, in PgColor color, in Vector2 uv)
        {
            this = default;
            SetRect(rect);
            SetUv(uv);
            SetColor(color);
        }
        public PgVertexQuad(in PgRect rect, in PgColor color)
        {
            this = default;
            SetRect(rect);
            SetColor(color);
        }
        /// <summary>
        /// Unlike the constructors, the Set overloads do not clear the quad first. Positions, UVs
        /// or colors they skip keep their earlier values.
        /// </summary>
        public void Set(in PgColor color, in PgUvRect uv)
        {
            SetUv(uv);
            SetColor(color);
        }
        public void Set(in PgColor color, in Vector2 uv)
        {
            SetUv(uv);
            SetColor(color);
        }
        public void Set(in PgRect rect, in PgColor color, in PgUvRect uv)
        {
            SetRect(rect);
            SetUv(uv);
            SetColor(color);
        }
        public void Set(in PgRect rect, in PgColor color, in Vector2 uv)
        {
            SetRect(rect);
            SetUv(uv);
            SetColor(color);
        }
        public void Set(in PgRect rect, in PgColor color)
        {
            SetRect(rect);
            SetColor(color);
        }
        public void Set(in PgRect rect, in PgColor4B color)
        {
            SetRect(rect);
            SetColor(color);
        }
        /// <summary>
        /// Corners go around clockwise from (Left, Top), matching the corner order that SetUv uses
        /// for the rectangle's UVs.
        /// </summary>
        public void SetRect(in PgRect rect)
        {
            float left = rect.Left, right = rect.Right; ;
            float top = rect.Top, bottom = rect.Bottom;
            TL.Pos = new(left, top);
            TR.Pos = new(right, top);
            BR.Pos = new(right, bottom);
            BL.Pos = new(left, bottom);
        }
        public void SetCorners(in Vector2 tl, in Vector2 tr, in Vector2 br, in Vector2 bl)
        {
            TL.Pos = tl;
            TR.Pos = tr;
            BR.Pos = br;
            BL.Pos = bl;
        }
        public void SetColor(in PgColor color)
        {
            // Converts once and writes the same packed color to all four corners.
            PgColor4B col = color;
            TL.Col = col;
            TR.Col = col;
            BR.Col = col;
            BL.Col = col;
        }
        public void SetColor(in PgColor4B color)
        {
            TL.Col = color;
            TR.Col = color;
            BR.Col = color;
            BL.Col = color;
        }
        public void SetUv(in Vector2 uv)
        {
            TL.Uv = uv;
            TR.Uv = uv;
            BR.Uv = uv;
            BL.Uv = uv;
        }
        /// <summary>
        /// Gives each corner the UV of the matching rectangle corner, so left and top go to TL, and
        /// right and bottom go to BR.
        /// </summary>
        public void SetUv(in PgUvRect uv)
        {
            TL.Uv.X = uv.Left;
            TR.Uv.X = uv.Right;
            BR.Uv.X = uv.Right;
            BL.Uv.X = uv.Left;

            TL.Uv.Y = uv.Top;
            TR.Uv.Y = uv.Top;
            BR.Uv.Y = uv.Bottom;
            BL.Uv.Y = uv.Bottom;
        }
        /// <summary>
        /// Same corner mapping as the PgUvRect overload, taking the four edges as separate values.
        /// </summary>
        public void SetUv(in float left, in float right, in float top, in float bottom)
        {
            TL.Uv.X = left;
            TR.Uv.X = right;
            BR.Uv.X = right;
            BL.Uv.X = left;
            TL.Uv.Y = top;
            TR.Uv.Y = top;
            BR.Uv.Y = bottom;
            BL.Uv.Y = bottom;
        }
        public void MakeLine(in Vector2 from, in Vector2 to, in PgColor color, in float lineWidth)
        {
            // Turns the direction (dx, dy) into its perpendicular (-dy, dx), normalizes it and
            // scales it by half the width. For example, from (0,0) to (10,0) with width 4 gives
            // (0,2), so TL is (10,2) and BR is (0,-2). When from equals to, normalizing the zero
            // vector yields NaN positions.
            var normal = Vector2.Normalize(new Vector2(-(to - from).Y, (to - from).X)) * lineWidth * 0.5f;
            SetColor(color);
            TL.Pos = to + normal;
            BL.Pos = to - normal;
            TR.Pos = from + normal;
            BR.Pos = from - normal;
        }
        public void MakeLine(in Vector2 from, in Vector2 to, in PgColor color, in PgUvRect uv, in float lineWidth)
        {
            // Uses the same geometry as the overload without UVs, with the UV rectangle applied to
            // the corners.
            var normal = Vector2.Normalize(new Vector2(-(to - from).Y, (to - from).X)) * lineWidth * 0.5f;
            SetUv(uv);
            SetColor(color);
            TL.Pos = to + normal;
            BL.Pos = to - normal;
            TR.Pos = from + normal;
            BR.Pos = from - normal;
        }
    }

    public unsafe struct VertexPlane
    {
        /// <summary>
        /// The plane stores the pointer without copying or owning the buffer. Width is the row
        /// stride, and the indexer does not check bounds. For example, with Width 4, cell (1,2)
        /// reads element 9.
        /// </summary>
        public readonly PgVertex* Data;
        public readonly int Width;
        public readonly int Height;
        public VertexPlane(PgVertex* data, int width, int height)
        {
            Data = data;
            Width = width;
            Height = height;
        }

        /// <summary>The vertex in column x of row y; rows follow each other.</summary>
        public ref PgVertex this[int x, int y] => ref Data[y * Width + x];
    }
}
