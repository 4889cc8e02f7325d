/*
 * Adds UI geometry to a UiMesh as indexed triangle lists. Each primitive picks a texture, usually
 * the white one so that only the vertex colour shows, then asks AddDrawGeometryCommand for a block
 * of vertices and indices and fills both. Indices count from the first vertex of that block, so
 * quad k uses vertices 4k to 4k+3. The line, rectangle, arc and triangle drawers build on the
 * AddTriangulated helpers, while polylines and rounded rectangles fill their blocks directly.
 */
using System;
using System.Numerics;
using RalnoNia.Internal;

namespace RalnoNia;

public static partial class Drawing
{
    public static void SetWhiteTexture(this UiMesh uiMesh)
        => uiMesh.SetTexture(PgTexture.WhiteTexture);
    
    /// <summary>
    /// Builds a grid two vertices wide and slices rows long. Row h lies at angle arcAngleStart +
    /// t·arcLength, where t = h/(slices−1), and both its vertices take the colour at the same t.
    /// With slices 3 and arcLength π, the rows lie at the start angle, at start + π/2 and at start
    /// + π. slices must be at least 2 for t to reach 1.
    /// </summary>
    public static void DrawArc(this UiMesh uiMesh, in Vector2 center, float radius, float lineSize, float arcAngleStart, float arcLength, PgColor colorStart, PgColor colorEnd, int slices)
    {
        uiMesh.SetWhiteTexture();
        
        var plane = uiMesh.AddTriangulatedPlane(2, slices);
        float wOuter = radius - lineSize / 2;
        float wInner = radius + lineSize / 2;

        for (int h = 0; h < plane.Height; h++)
        {
            var t    = h / (plane.Height - 1.0f);
            var rads = arcAngleStart + t * arcLength;
            for (int w = 0; w < plane.Width; w++)
            {
                // With two columns, w/(Width−1) is 0 or 1, so column 0 takes wOuter and column 1
                // takes wInner.
                var rad = w / (plane.Width - 1.0f) > 0.5f 
                    ? wInner
                    : wOuter;

                var p = center + new Vector2(PgMath.Cos(rads) * rad, PgMath.Sin(rads) * rad);
                plane[w, h].Set(p, PgColor.Lerp(colorStart, colorEnd, t));
            }
        }
    }

    
    /// <summary>
    /// Adds four quads of the given colour, one strip of thickness size per edge, cut from a copy
    /// of rect in the order right, left, bottom, top.
    /// </summary>
    public static void DrawBorders(this UiMesh uiMesh, in PgRect rect, in PgColor color, float size)
    {
        uiMesh.SetWhiteTexture();
        
        var quads = uiMesh.AddTriangulatedQuads(4);

        var r = rect;
        var right  = r.TakeFromRight(size);
        var left   = r.TakeFromLeft(size);
        var bottom = r.TakeFromBottom(size);
        var top    = r.TakeFromTop(size);
        
        r.Width = size;
        quads[0].Set(right, color);
        r.X += rect.Width - size;
        quads[1].Set(left, color);

        r.X = rect.X + size;
        r.Width = rect.Width - size;
        r.Height = size;
        quads[2].Set(bottom, color);
        r.Y += rect.Height - size;
        quads[3].Set(top, color);
    }
    
    public static View<PgVertexQuad> AddTriangulatedQuads(this UiMesh mesh, PgTexture tex, int count)
    {
        mesh.SetTexture(tex);
        return AddTriangulatedQuads(mesh, count);
    }
    
    public static unsafe View<PgVertexQuad> AddTriangulatedQuads(this UiMesh mesh, int count)
    {
        // A zero or negative count adds no command and returns an empty view.
        if (count <= 0)
            return default;
        
        mesh.AddDrawGeometryCommand(4 * count, 6 * count, out var vertices, out var indices);
        
        // ReSharper disable once ForCanBeConvertedToForeach
        var tris = indices.Ptr;
        // Quad i gets triangles (4i, 4i+1, 4i+2) and (4i, 4i+2, 4i+3); for i = 1 these are 4,5,6
        // and 4,6,7.
        for (int i = 0; i < count; i++)
        {
            uint indx = (uint)(i * 4);
            tris[0] = indx;
            tris[1] = indx + 1;
            tris[2] = indx + 2;
            tris[3] = indx;
            tris[4] = indx + 2;
            tris[5] = indx + 3;
            tris += 6;
        }

        return vertices.Reinterpret<PgVertexQuad>();
    }
    
    /// <summary>
    /// Indices run 0, 1, 2 and so on, so each three consecutive vertices form one triangle.
    /// </summary>
    public static View<PgVertex> AddTriangulatedTriangles(this UiMesh mesh, int count)
    {
        int numVerts = count * 3;
        
        mesh.AddDrawGeometryCommand(numVerts, numVerts, out var vertices, out var indices);
        
        // ReSharper disable once ForCanBeConvertedToForeach
        for (int i = 0; i < numVerts; i++)
            indices[i] = (uint)(i + 0);

        return vertices;
    }
    
    /// <summary>
    /// Lays out the vertices row by row, with vertex (x, y) at y·colCount + x, and adds two
    /// triangles per cell. A grid of 2 columns by 3 rows gives 6 vertices and 1·2·6 = 12 indices.
    /// For the first cell of such a grid, thisRow is 0 and nextRow is 2, which gives triangles
    /// 0,1,2 and 1,3,2.
    /// </summary>
    public static unsafe VertexPlane AddTriangulatedPlane(
        this UiMesh mesh,
        int colCount,
        int rowCount)
    {
        int numVerts = colCount * rowCount;
        int numIndices = (colCount - 1) * (rowCount - 1) * 2 * 3;

        mesh.AddDrawGeometryCommand(numVerts, numIndices,
            out var vertices, out var indices);

        for (int i = 0; i < numIndices; i++)
            indices[i] = 0;

        uint* ptr = indices.Ptr;
        for (int y = 0; y < rowCount - 1; y++)
        {
            uint thisRow = (uint)(y * colCount);
            uint nextRow = (uint)(thisRow + colCount);
            for (int x = 0; x < colCount - 1; x++)
            {
                *(ptr + 0) = thisRow + (uint)x;
                *(ptr + 1) = thisRow + (uint)x + 1;
                *(ptr + 2) = nextRow + (uint)x;
                *(ptr + 3) = thisRow + (uint)x + 1;
                *(ptr + 4) = nextRow + (uint)x + 1;
                *(ptr + 5) = nextRow + (uint)x;
                ptr += 6;
            }
        }
        return new VertexPlane(vertices.Ptr, colCount, rowCount);
    }
    
    public static void DrawLine(this UiMesh mesh, in Vector2 from, in Vector2 to, PgColor color, float width)
    {
        mesh.SetWhiteTexture();
        ref var quad = ref mesh.AddTriangulatedQuad();
        quad.MakeLine(from, to, color, width);
    }

    /// <summary>
    /// The offset is the unit perpendicular (−dy, dx) times the full width on each side. For
    /// example, from (0,0) to (10,0) with width 2 gives TR (0,2), BR (0,−2), TL (10,2) and BL
    /// (10,−2). The corners at from take colorFrom and the corners at to take colorTo.
    /// </summary>
    public static void DrawLine(this UiMesh mesh, in Vector2 from, in Vector2 to, in PgColor colorFrom, in PgColor colorTo, float width)
    {
        mesh.SetWhiteTexture();
        var dir = to - from;

        // A zero-length line has no direction to normalize, so no quad is added.
        if (dir.X == 0.0f && dir.Y == 0.0f)
            return;
        
        dir = Vector2.Normalize(new Vector2(-dir.Y, dir.X)) * width;
        ref var quad = ref mesh.AddTriangulatedQuad();
        ref var topRight    = ref quad.TR;
        ref var bottomRight = ref quad.BR;
        topRight.Col    = colorFrom;
        bottomRight.Col = colorFrom;
        topRight.Pos    = from + dir;
        bottomRight.Pos = from - dir;

        ref var bottomLeft = ref quad.BL;
        ref var topLeft    = ref quad.TL;
        bottomLeft.Col = colorTo;
        topLeft.Col    = colorTo;

        topLeft.Pos    = to + dir;
        bottomLeft.Pos = to - dir;
    }
    
    /// <summary>
    /// Sets no texture of its own, so uvRegion addresses whatever texture the mesh has when this is
    /// called. The positions are built as in the gradient overload.
    /// </summary>
    public static void DrawLine(this UiMesh uiMesh, in Vector2 from, in Vector2 to, in PgColor color, in PgUvRect uvRegion, float width)
    {
        var dir = to - from;

        if (dir.X == 0.0f && dir.Y == 0.0f)
            return;

        dir = Vector2.Normalize(new Vector2(-dir.Y, dir.X)) * width;
        ref var quad = ref uiMesh.AddTriangulatedQuad();
        quad.SetUv(uvRegion);
        quad.SetColor(color);
        quad.TL.Pos = to + dir;
        quad.BL.Pos = to - dir;
        quad.TR.Pos = from + dir;
        quad.BR.Pos = from - dir;
    }
    
    /// <summary>
    /// Adds one vertex pair per point, half the width to each side, and two triangles per segment;
    /// 3 points give 6 vertices and 12 indices. Here the even vertex of each pair is on the plus
    /// side.
    /// </summary>
    public static unsafe void DrawLine(this UiMesh uiMesh, Span<Vector2> points, in PgColor col, float width)
    {
        if (points.Length <= 1)
            return;
        
        uiMesh.SetWhiteTexture();
        
        var halfWidth = width / 2.0f;
        var n = points.Length * 2;

        uiMesh.AddDrawGeometryCommand(n, ((points.Length - 1) * 6), 
            out var vertices, out var indices);

        // ReSharper disable once ForCanBeConvertedToForeach
        uint indx = 0;
        Vector2 normal = default;
        for (int i = 0; i < points.Length; i++)
        {
            var dir = PgMath.GetNormalFromPointArray(points, i, ref normal);
            var v = points[i];
            vertices[i * 2 + 1].Set(v - dir * halfWidth, col);
            vertices[i * 2 + 0].Set(v + dir * halfWidth, col);
        }
        
        uint* ptr = indices.Ptr;
        // Segment i joins pair i to pair i+1 with triangles (2i, 2i+2, 2i+1) and (2i+2, 2i+3,
        // 2i+1).
        for (int i = 0; i < points.Length - 1; i++)
        {
            ptr[0] = indx + 0;
            ptr[1] = indx + 2;
            ptr[2] = indx + 1;
            ptr[3] = indx + 2;
            ptr[4] = indx + 3;
            ptr[5] = indx + 1;
            indx += 2;
            ptr += 6;
        }
    }
    
    /// <summary>
    /// Adds points.Length + 1 vertex pairs with one quad between each neighbouring pair, which
    /// gives 2·Length + 2 vertices and 6·Length indices. The colour follows t = i/(Length − 1).
    /// </summary>
    public static unsafe void DrawLine(this UiMesh uiMesh, Span<Vector2> points, in PgColor colFrom, in PgColor colTo, float width)
    {
        if (points.Length <= 1)
            return;

        uiMesh.SetWhiteTexture();
        var point  = points[0];
        var halfWidth = width / 2.0f;
        var n = ((points.Length) * 2 + 2);

        var normal = PgMath.GetNormalFromDeltaVector(point, points[1]);
        var lastNormal = normal;
        
        uiMesh.AddDrawGeometryCommand(n, points.Length * 6, 
            out var vertices, out var indices);

        // ReSharper disable once ForCanBeConvertedToForeach
        uint indx = 0;
        int vertexCounter = 0;

        // Trace for points p0, p1, p2: i = 0 and i = 1 both place a pair at p0, i = 2 at p1 and i
        // = 3 at p2, because point moves to points[i] only after the pair for i is written. The
        // final segment's normal is set at i = Length − 1 and reused for the pair at i = Length.
        for (int i = 0; i <= points.Length; i++)
        {
            if (i != points.Length)
            {
                if (i == points.Length - 1)
                {
                    normal = PgMath.GetNormalFromDeltaVector(points[^2], points[^1]);
                    lastNormal = normal;
                }
                else if (i > 0)
                {
                    normal = PgMath.GetNormalFromDeltaVector(point, points[i]);
                }
            }

            // The plain average of the previous and current segment normals, so the pair at a bend
            // sits between the offsets of its two segments.
            var joinedNormal = lastNormal * 0.5f + normal * 0.5f;

            var t   = i / (points.Length - 1.0f);
            var col = PgColor.Lerp(colFrom, colTo, t);

            vertices[vertexCounter++].Set(point - joinedNormal * halfWidth, col);
            vertices[vertexCounter++].Set(point + joinedNormal * halfWidth, col);

            lastNormal = normal;

            if (i != points.Length)
                point = points[i];
        }

        // Quad i joins pair i to pair i+1 with triangles (2i, 2i+1, 2i+2) and (2i+1, 2i+3, 2i+2).
        uint* ptr = indices.Ptr;
        for (int i = 0; i < points.Length; i++)
        {
            ptr[0] = indx + 0;
            ptr[1] = indx + 1;
            ptr[2] = indx + 2;
            ptr[3] = indx + 1;
            ptr[4] = indx + 3;
            ptr[5] = indx + 2;
            indx += 2;
            ptr += 6;
        }
    }
    
    public static unsafe void DrawLine(this UiMesh uiMesh, Span<Vector2> points, in PgColor colFrom, in PgColor colTo, float widthFrom, float widthTo)
    {
        if (points.Length <= 1)
            return;

        uiMesh.SetWhiteTexture();
        
        var point  = points[0];
        // The widths are halved once here, so each lerped value is the offset to each side of the
        // line. Otherwise the layout and trace match the overload above.
        widthFrom *= 0.5f;
        widthTo   *= 0.5f;
        
        var n = ((points.Length) * 2 + 2);
        var normal = PgMath.GetNormalFromDeltaVector(point, points[1]);
        var lastNormal = normal;

        uiMesh.AddDrawGeometryCommand(n, points.Length * 6, 
            out var vertices, out var indices);

        // ReSharper disable once ForCanBeConvertedToForeach
        uint indx = 0;
        int vertexCounter = 0;
        for (int i = 0; i <= points.Length; i++)
        {
            if (i != points.Length)
            {
                if (i == points.Length - 1)
                {
                    normal = PgMath.GetNormalFromDeltaVector(points[^2], points[^1]);
                    lastNormal = normal;
                }
                else if (i > 0)
                {
                    normal = PgMath.GetNormalFromDeltaVector(point, points[i]);
                }
            }

            var joinedNormal = lastNormal * 0.5f + normal * 0.5f;

            var t   = i / (points.Length - 1.0f);
            var col = PgColor.Lerp(colFrom, colTo, t);

            var width = PgMath.Lerp(widthFrom, widthTo, t);
            
            vertices[vertexCounter].Set(point - joinedNormal * width, col);
            vertexCounter++;
            vertices[vertexCounter].Set(point + joinedNormal * width, col);
            vertexCounter++;

            lastNormal = normal;

            if (i != points.Length)
                point = points[i];
        }

        uint* ptr = indices.Ptr;
        for (int i = 0; i < points.Length; i++)
        {
            ptr[0] = indx + 0;
            ptr[1] = indx + 1;
            ptr[2] = indx + 2;
            ptr[3] = indx + 1;
            ptr[4] = indx + 3;
            ptr[5] = indx + 2;
            indx += 2;
            ptr += 6;
        }
    }
    
    public static void DrawRect(this UiMesh uiMesh, in PgRect rect, in PgTexture tex)
    {
        uiMesh.SetTexture(tex);
        uiMesh.AddTriangulatedQuad().Set(rect, PgColor.White, PgUvRect.Identity);
    }

    public static void DrawRect(this UiMesh uiMesh, in PgRect rect, in PgColor color)
    {
        uiMesh.SetWhiteTexture();
        ref var quad = ref uiMesh.AddTriangulatedQuad();
        quad.Set(rect, color);
    }
    
    public static void DrawTriangle(this UiMesh uiMesh, in Vector2 p1, in Vector2 p2, in Vector2 p3, in PgColor color)
    {
        uiMesh.SetWhiteTexture();
        var verts = uiMesh.AddTriangulatedTriangles(1);
        ref var vert1 = ref verts[0];
        ref var vert2 = ref verts[1];
        ref var vert3 = ref verts[2];
        vert1.Pos = p1;
        vert1.Col = color;
        
        vert2.Pos = p2;
        vert2.Col = color;
        
        vert3.Pos = p3;
        vert3.Col = color;
    }

    public static void DrawTriangle(this UiMesh uiMesh, in Vector2 p1, in Vector2 p2, in Vector2 p3, in PgColor c1, in PgColor c2, in PgColor c3)
    {
        uiMesh.SetWhiteTexture();
        var verts = uiMesh.AddTriangulatedTriangles(1);
        ref var vert1 = ref verts[0];
        ref var vert2 = ref verts[1];
        ref var vert3 = ref verts[2];
        vert1.Pos = p1;
        vert1.Col = c1;
        
        vert2.Pos = p2;
        vert2.Col = c2;
        
        vert3.Pos = p3;
        vert3.Col = c3;
    }

    /// <summary>
    /// The radius is clamped to the range from 0 to half the smaller side, so a 100×40 rect asked
    /// for 30 gets 20. There are 4 inner corner vertices plus two arc points per slice per corner,
    /// 4 + 8·cornerSlices in all. The indices are 12 per slice plus 18 for three bands, so 20
    /// slices give 164 vertices and 258 indices. cornerSlices must be at least 1.
    /// </summary>
    public static unsafe void DrawRect(this UiMesh uiMesh, in PgRect rect, float radius, in PgColor color, int cornerSlices = 20)
    {
        uiMesh.SetWhiteTexture();
        const float radiusMin = 0.0f;
        
        radius = PgMath.Max(radiusMin, PgMath.Min(rect.MinDimension * 0.5f, radius));
        
        if (radius == 0.0f)
        {
            ref var quad = ref uiMesh.AddTriangulatedQuad();
            quad.SetRect(rect);
            quad.SetColor(color);
            return;
        }

        int cornerVerts = cornerSlices * 2;
        int emptyCornerVerts = 4;
        int numVerts = (emptyCornerVerts + cornerVerts * 4);

        int cornerIndices = cornerSlices * 4 * 3;
        int sideIndices   = 18;
        int numIndices    = sideIndices + cornerIndices;

        uiMesh.AddDrawGeometryCommand(numVerts, numIndices, 
            out var vertices, out var indices);

        // The loops below set only positions, so every vertex gets its colour here.
        for (int i = 0; i < numVerts; i++)
            vertices[i].Col = color;

        var vertLoc = 0;
        var indLoc = 0;

        var tlInd = vertLoc++;
        var trInd = vertLoc++;
        var blInd = vertLoc++;
        var brInd = vertLoc++;

        // Shrinking by the radius gives the four centres the corner arcs are drawn around.
        var innerRect = rect.Expand(-radius);
        var p1 = vertices[tlInd].Pos = innerRect.TopLeft;
        var p2 = vertices[trInd].Pos = innerRect.TopRight;
        var p3 = vertices[blInd].Pos = innerRect.BottomLeft;
        var p4 = vertices[brInd].Pos = innerRect.BottomRight;

        // Each slice turns a quarter turn divided by cornerSlices, which is 4.5° for 20 slices.
        // posInit and posCur are the arc offsets at the start and end of the slice.
        var radIncr = 1.0f / cornerSlices * (Single.Pi / 2);

        var radInit = 0.0f;
        var posInit = new Vector2(PgMath.Cos(radInit), PgMath.Sin(radInit)) * radius;

        var vertices1 = vertices.Ptr;
        // ReSharper disable once ForCanBeConvertedToForeach
        for (int i = 0; i < cornerSlices; i++)
        {
            radInit += radIncr;
            var posCur = new Vector2(PgMath.Cos(radInit), PgMath.Sin(radInit)) * radius;

            // Each corner fans out from its centre. TL subtracts the offset, TR and BL mirror it
            // in x or y, and BR adds it. A mirror flips the winding, so TR and BL list their two
            // arc points in reverse to keep the same winding as TL and BR.
            vertices1[vertLoc++].Pos   = p1 - posInit;
            vertices1[vertLoc++].Pos = p1 - posCur;
            indices[indLoc++] = (uint)tlInd;
            indices[indLoc++] = (uint)(vertLoc - 2);
            indices[indLoc++] = (uint)(vertLoc - 1);
            
            vertices1[vertLoc++].Pos   = p2 - (new Vector2(-posInit.X, posInit.Y));
            vertices1[vertLoc++].Pos = p2 - (new Vector2(-posCur.X, posCur.Y));
            indices[indLoc++] = (uint)trInd;
            indices[indLoc++] = (uint)(vertLoc - 1);
            indices[indLoc++] = (uint)(vertLoc - 2);
        
            vertices1[vertLoc++].Pos   = p3 - (new Vector2(posInit.X, -posInit.Y));
            vertices1[vertLoc++].Pos = p3 - (new Vector2(posCur.X, -posCur.Y));
            indices[indLoc++] = (uint)blInd;
            indices[indLoc++] = (uint)(vertLoc - 1);
            indices[indLoc++] = (uint)(vertLoc - 2);
            
            vertices1[vertLoc++].Pos = p4 + posInit;
            vertices1[vertLoc++].Pos = p4 + posCur;
            indices[indLoc++] = (uint)brInd;
            indices[indLoc++] = (uint)(vertLoc - 2);
            indices[indLoc++] = (uint)(vertLoc - 1);
            posInit = posCur;
        }
        
        // Lines between corners
        uint firstInd = 4;
        // Slice 0 writes vertices 4 to 11 as start/end pairs for TL, TR, BL and BR, and the last
        // slice starts at 4 + 8·(cornerSlices − 1). secondInd is that slice's TL end point, at
        // angle π/2.
        uint secondInd = 4 + (uint)(cornerSlices * 8 - 8) + 1;
        
        // Middle band: vertices 4, 6, 8 and 10 are the angle-0 points to the left of TL, right of
        // TR, left of BL and right of BR. Together they span the full width between the inner top
        // and bottom corners.
        indices[indLoc++] = firstInd + 0;
        indices[indLoc++] = firstInd + 2;
        indices[indLoc++] = firstInd + 4;
        
        indices[indLoc++] = firstInd + 2;
        indices[indLoc++] = firstInd + 6;
        indices[indLoc++] = firstInd + 4;
        
        // Top band, from the two inner top corners out to the last-slice end points toward the top
        // edge, at secondInd and secondInd + 2.
        indices[indLoc++] = (uint)tlInd;
        indices[indLoc++] = secondInd + 0;
        indices[indLoc++] = secondInd + 2;
        
        indices[indLoc++] = (uint)tlInd;
        indices[indLoc++] = secondInd + 2;
        indices[indLoc++] = (uint)trInd;
        
        // Bottom band, from the inner bottom corners out to the end points toward the bottom edge,
        // at secondInd + 6 and secondInd + 4.
        indices[indLoc++] = (uint)blInd;
        indices[indLoc++] = (uint)brInd;
        indices[indLoc++] = secondInd + 6;
        
        indices[indLoc++] = (uint)blInd;
        indices[indLoc++] = secondInd + 6;
        indices[indLoc++] = secondInd + 4;
    }
}
