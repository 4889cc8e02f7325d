/*
 * Renders a glyph shape into a byte distance-field texture. WriteSDFBytesWithGrid first builds a
 * ShapeGrid, which copies every quadratic curve into each grid cell that lies within the padding
 * distance of its bounds. It then walks the target row by row. WriteScanlineHits and SortHitsByX
 * give the sorted crossings of each row's ray, and a running winding count decides whether each
 * pixel is inside or outside. The grid cell under the pixel supplies the curves for its distance.
 * All working arrays are pushed on the caller's scratch arena rather than allocated per pixel, and
 * SignedDistance and AABB2D supply the per-curve distance math and bounds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Numerics;
using RalnoNia;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Text;

/// <summary>
/// Optimized SDF (Signed Distance Field) Generator.
/// Uses a spatial grid to minimize memory allocations.
/// </summary>
public static partial class SDFGenerator
{
    /// <summary>
    /// edgeValue is the byte written exactly on the outline, and paddingPixels is how many pixels
    /// the field ramps over; GetPixelDimensions adds paddingPixels to each side of the texture.
    /// </summary>
    public struct Settings
    {
        public required byte edgeValue;
        public required int paddingPixels;
    }

    /// <summary>
    /// Distance is signed by the side of the curve the point lies on. Dot breaks ties between equal
    /// distances: it is 0 when the nearest point is inside a curve, and otherwise the absolute
    /// cosine between an endpoint tangent and the direction to that endpoint.
    /// </summary>
    public struct SignedDistance
    {
        public float Distance;
        public float Dot;

        /// <summary>
        /// Dot is 1, the largest value GetSignedDistance produces, so a real result never ranks
        /// behind an infinity on the tie-break.
        /// </summary>
        public static SignedDistance NegativeInfinity => new(float.NegativeInfinity, 1);
        public static SignedDistance PositiveInfinity => new(float.PositiveInfinity, 1);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public SignedDistance(float dist, float d = 0f) { Distance = dist; Dot = d; }

        // Comparison operators
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator <(SignedDistance a, SignedDistance b) =>
            PgMath.Abs(a.Distance) < PgMath.Abs(b.Distance) ||
            (PgMath.Abs(PgMath.Abs(a.Distance) - PgMath.Abs(b.Distance)) < 1e-6f && a.Dot < b.Dot);

        /// <summary>
        /// Ordering uses magnitudes only: a is greater when |a.Distance| is larger, or when the
        /// magnitudes differ by under 1e-6 and a.Dot is larger. E.g. 2.0000003 with Dot 0.9 against
        /// -2 with Dot 0 ranks the first as greater, so an endpoint match loses to an interior one.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator >(SignedDistance a, SignedDistance b) =>
            PgMath.Abs(a.Distance) > PgMath.Abs(b.Distance) ||
            (PgMath.Abs(PgMath.Abs(a.Distance) - PgMath.Abs(b.Distance)) < 1e-6f && a.Dot > b.Dot);

        /// <summary>
        /// The &lt;= and &gt;= forms still need a strictly smaller or larger magnitude; only the
        /// Dot tie-break admits equality.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator <=(SignedDistance a, SignedDistance b) =>
            PgMath.Abs(a.Distance) < PgMath.Abs(b.Distance) ||
            (PgMath.Abs(PgMath.Abs(a.Distance) - PgMath.Abs(b.Distance)) < 1e-6f && a.Dot <= b.Dot);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator >=(SignedDistance a, SignedDistance b) =>
            PgMath.Abs(a.Distance) > PgMath.Abs(b.Distance) ||
            (PgMath.Abs(PgMath.Abs(a.Distance) - PgMath.Abs(b.Distance)) < 1e-6f && a.Dot >= b.Dot);
		
        /// <summary>
        /// Returns PositiveInfinity with tvalue 0 when the shape has no contours.
        /// </summary>
        public static SignedDistance GetSignedDistance(Shape shape, Vector2 point, out float tvalue)
        {
            var minDistance = PositiveInfinity;
            float t = 0;

            foreach (var contour in shape.Contours)
            {
                var dist = GetSignedDistance(contour, point, out float ct);
                if (dist < minDistance)
                {
                    minDistance = dist;
                    t = ct;
                }
            }

            tvalue = t;
            return minDistance;
        }

        /// <summary>
        /// Returns PositiveInfinity with tvalue 0 for a contour with no curves.
        /// </summary>
        public static SignedDistance GetSignedDistance(Contour contour, Vector2 point, out float tvalue)
        {
            var minDistance = PositiveInfinity;
            float t = 0;

            for (int i = 0; i < contour.Curvecount; i++)
            {
                var curve = contour.GetCurve(i);
                var dist = GetSignedDistance(in curve, point, out float ct);
                if (dist < minDistance)
                {
                    minDistance = dist;
                    t = ct;
                }
            }

            tvalue= t;

            return minDistance;
        }

        /// <summary>
        /// With qa = Start - point, ab = Control - Start and br = End - 2·Control + Start, the
        /// curve minus the point is qa + 2t·ab + t²·br. Setting its dot with the tangent ab + t·br
        /// to zero gives the cubic solved below. Both endpoints are measured first, so an endpoint
        /// still wins when no root is closer.
        /// </summary>
        public static SignedDistance GetSignedDistance(in Curve_Quadratic curve, Vector2 point, out float tvalue)
        {
            var qa = curve.Start - point;
            var ab = curve.Control - curve.Start;
            var br = curve.End - curve.Control - ab;

            var epDir = curve.Direction(0);
            // The sign is the side of the start tangent the point is on; param is the point's
            // projection onto that tangent, negative when the point lies behind the start.
            float minDistance = PgMath.NonZeroSign(PgMath.Cross(epDir, qa)) * qa.Length(); // distance from q_a (current point) to p0
            float param = -Vector2.Dot(qa, epDir) / Vector2.Dot(epDir, epDir);

            var qb = curve.End - point;
            float distB = qb.Length();
            // The end replaces the start only when strictly closer; its param is the projection of
            // point - Control onto the end tangent.
            if (PgMath.Abs(distB) < PgMath.Abs(minDistance))
            {
                var epDir2 = curve.Direction(1);
                minDistance = PgMath.NonZeroSign(PgMath.Cross(epDir2, qb)) * distB;
                param = Vector2.Dot(point - curve.Control, epDir2) / Vector2.Dot(epDir2, epDir2);
            }

            Span<float> t = stackalloc float[3];
            int solutions = Solver.SolveCubic(
                Vector2.Dot(br, br),
                3 * Vector2.Dot(ab, br),
                2 * Vector2.Dot(ab, ab) + Vector2.Dot(qa, br),
                Vector2.Dot(qa, ab), out t[0], out t[1],out t[2]);

            // Only roots strictly inside (0, 1) are taken, since the endpoints are already
            // measured; the <= lets an interior point replace an endpoint at equal distance.
            for (int i = 0; i < solutions; i++)
            {
                if (t[i] > 0 && t[i] < 1)
                {
                    // qe is the vector from the point to the curve at t[i]; its cross with the
                    // tangent there gives the side.
                    var qe = qa + 2 * t[i] * ab + t[i] * t[i] * br;
                    float d = qe.Length();
                    if (d <= PgMath.Abs(minDistance))
                    {
                        minDistance = PgMath.NonZeroSign(PgMath.Cross(ab + t[i] * br, qe)) * d;
                        param = t[i];
                    }
                }
            }

            tvalue = param;

            // A param within [0, 1] gets Dot 0, the best tie-break.
            if (param >= 0 && param <= 1)
                return new SignedDistance(minDistance, 0);
            
            // Otherwise param below 0.5 selects the start and anything else the end, and Dot is
            // |cos| between that end's tangent and the vector to it, e.g. 1 when the point lies
            // straight along the tangent's extension.
            if (param < 0.5)
                return new SignedDistance(minDistance,
                    PgMath.Abs(Vector2.Dot(Vector2.Normalize(curve.Direction(0)), Vector2.Normalize(qa))));

            return new SignedDistance(minDistance, PgMath.Abs(Vector2.Dot(Vector2.Normalize(curve.Direction(1)), Vector2.Normalize(qb))));
        }

        /// <summary>
        /// Adjusts the distance if the closest point is an endpoint. 
        /// Prevents zig-zag artifacts at sharp corners (e.g. the apex of letter 'A').
        /// </summary>
        public void ConvertToPseudoDistance(in Curve_Quadratic curve, Vector2 point, float t)
        {
            // For t < 0 the point must also lie behind the start along its tangent. In that case
            // the perpendicular distance to the tangent line, the cross with the unit direction,
            // replaces Distance when it is not larger. E.g. tangent (1,0) at start (0,0) and point
            // (-3,2): the dot is -3, and the cross of magnitude 2 replaces a distance of about
            // 3.6.
            if (t < 0)
            {
                var pDir = Vector2.Normalize(curve.Direction(0));
                var toP = point - curve.Evaluate(0);
                if (Vector2.Dot(toP, pDir) < 0)
                {
                    float cross = PgMath.Cross(toP, pDir);
                    if (PgMath.Abs(cross) <= PgMath.Abs(Distance))
                    {
                        Distance = cross;
                        Dot = 0;
                    }
                }
            }
            else if (t > 1)
            {
                // The same applies to points past the end, which must lie ahead of End along the
                // end tangent.
                var pDir = Vector2.Normalize(curve.Direction(1));
                var toP = point - curve.Evaluate(1);
                if (Vector2.Dot(toP, pDir) > 0)
                {
                    float cross = PgMath.Cross(toP, pDir);
                    if (PgMath.Abs(cross) <= PgMath.Abs(Distance))
                    {
                        Distance = cross;
                        Dot = 0;
                    }
                }
            }
        }
    }

    public struct AABB2D
    {
        public Vector2 Min;
        public Vector2 Max;

        public AABB2D(Vector2 min, Vector2 max) { Min = min; Max = max; }

        /// <summary>
        /// Uses Start, Control and End. A quadratic Bézier lies inside the triangle of its points,
        /// so the box always contains the curve, though it can be looser than the curve.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static AABB2D FromCurve(in Curve_Quadratic curve)
        {
            var min = Vector2.Min(Vector2.Min(curve.Start, curve.Control), curve.End);
            var max = Vector2.Max(Vector2.Max(curve.Start, curve.Control), curve.End);
            return new AABB2D(min, max);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static AABB2D Merge(in AABB2D a, in AABB2D b)
        {
            return new AABB2D(Vector2.Min(a.Min, b.Min), Vector2.Max(a.Max, b.Max));
        }

        /// <summary>
        /// Returns zero inside or on the box. On each axis only the gap past the nearer face
        /// counts, e.g. box (0,0)-(2,2) and point (5,-1) give 3² + 1² = 10.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float DistanceSquaredToPoint(Vector2 point)
        {
            float dx = PgMath.Max(PgMath.Max(Min.X - point.X, 0), point.X - Max.X);
            float dy = PgMath.Max(PgMath.Max(Min.Y - point.Y, 0), point.Y - Max.Y);
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Returns 2·(width + height), the box perimeter.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float SurfaceArea()
        {
            var size = Max - Min;
            return 2.0f * (size.X + size.Y);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly Vector2 Center() => (Min + Max) * 0.5f;
    }

    /// <summary>
    /// Inclusive cell indices, already clamped to the grid.
    /// </summary>
    public readonly struct CellRange
    {
        public readonly int MinX, MinY, MaxX, MaxY;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public CellRange(int minX, int minY, int maxX, int maxY)
        {
            MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY;
        }
    }

    /// <summary>
    /// Spatial acceleration structure backed by flat arrays.
    /// Eliminates per-pixel allocations.
    /// </summary>
	public struct ShapeGrid
	{
	    // CSR (Compressed Sparse Row) format
	    public View<int> CellStarts;          // Index into RefsBuffer
	    /// <summary>
	    /// After Build, CellStarts[i] is where cell i's run begins and CellCounts[i] is its length,
	    /// so cell i's curves are CurveRefs[CellStarts[i] .. CellStarts[i] + CellCounts[i]).
	    /// </summary>
	    public View<int> CellCounts;          // Count of refs for this cell
	    public View<CurveReference> CurveRefs;       // Flat array of all curve references

	    /// <summary>
	    /// Bounds is the union of the curve boxes grown by 0.001; points map to cells relative to
	    /// Bounds.Min.
	    /// </summary>
	    public AABB2D Bounds;
	    public int CellsX, CellsY;
	    public Vector2 CellSize;
	    public Vector2 InvCellSize;

	    /// <summary>
	    /// Each axis is clamped to 4..256 cells, so a large shape at a fine cell size gets cells
	    /// bigger than requested.
	    /// </summary>
	    private const int MinCellsPerDimension = 4;
	    private const int MaxCellsPerDimension = 256;

	    /// <summary>
	    /// Builds the grid using a counting-sort approach adapted for CSR format.
	    /// 
	    /// Pass 1: O(N) — compute curve bounds, count grid cell occupancy per curve.
	    /// Pass 2: O(Cells) — prefix sum to determine write offsets per cell.
	    /// Pass 3: O(N) — write curve references into the flattened buffer.
	    /// 
	    /// This avoids both per-cell List allocations AND the radix-sort overhead.
	    /// </summary>
	    public static ShapeGrid Build(ScratchArenaThreadSafe scratch, Shape shape, float range, float desiredCellSize = 0f)
	    {
	        // 1. Count total curves
	        int totalCurves = 0;
	        for (int s = 0; s < shape.Contours.Count; s++)
	            totalCurves += shape.Contours[s].Curvecount;

	        // With no curves the default grid is returned, which has zero cells and unset views.
	        if (totalCurves == 0)
	            return default;

	        // 2. Allocate flat array for AABBs
	        var allCurves = scratch.PushArray<CurveReference>(totalCurves);

	        // 3. Compute AABBs and merge into shape bounds
	        int currentCurveIdx = 0;
	        // Starting from an inverted box makes the first Merge take that curve's box.
	        var bounds = new AABB2D(new Vector2(float.MaxValue), new Vector2(float.MinValue));

	        for (int s = 0; s < shape.Contours.Count; s++)
	        {
	            var spline = shape.Contours[s];
	            for (int i = 0; i < spline.Curvecount; i++)
	            {
	                var curve = spline.GetCurve(i);
	                var curveBounds = AABB2D.FromCurve(curve);
	                bounds = AABB2D.Merge(bounds, curveBounds);

	                allCurves[currentCurveIdx] = new CurveReference
	                {
	                    Curve = curve, Bounds = curveBounds, SplineIndex = s, CurveIndex = i
	                };

	                ++currentCurveIdx;
	            }
	        }

	        // 4. Grid sizing
	        const float epsilon = 0.001f;
	        // The margin keeps the size positive on a flat shape. A single horizontal line gets
	        // height 0.002 instead of 0, which would make the cell size 0 and InvCellSize
	        // infinite.
	        var eps = new Vector2(epsilon);
	        bounds.Min -= eps;
	        bounds.Max += eps;

	        var size = bounds.Max - bounds.Min;
	        // Example: a 100×50 box with no desiredCellSize and range 4 targets 2-unit cells,
	        // giving 50×25 cells; a 3×3 box still gets 4×4.
	        float targetCellSize = (desiredCellSize > 0) ? desiredCellSize : (range / 2.0f);

	        int cellsX = PgMath.Clamp((int)PgMath.Ceiling(size.X / targetCellSize), MinCellsPerDimension, MaxCellsPerDimension);
	        int cellsY = PgMath.Clamp((int)PgMath.Ceiling(size.Y / targetCellSize), MinCellsPerDimension, MaxCellsPerDimension);

	        var cellSize = new Vector2(size.X / cellsX, size.Y / cellsY);
	        var invCellSize = new Vector2(1.0f / cellSize.X, 1.0f / cellSize.Y);

	        int totalCells = cellsX * cellsY;

	        // 5. Pre-compute cell ranges for each curve and compute occupancy counts
	        var curveCellRanges = scratch.PushArray<CellRange>(totalCurves);
	        var cellCounts = scratch.PushArray<int>(totalCells);

	        // Zero out counts
	        for (int i = 0; i < totalCells; ++i)
	            cellCounts[i] = 0;

	        // Each curve's box is grown by range, so a cell lists every curve whose grown box
	        // overlaps it. A point in a cell that lists no curves is therefore more than range
	        // from every curve.
	        var rangeVec = new Vector2(range);
	        int totalRefs = 0;

	        for (int i = 0; i < totalCurves; ++i)
	        {
	            ref var cRef = ref allCurves[i];

	            GetCellRange(cRef.Bounds.Min - rangeVec, cRef.Bounds.Max + rangeVec,
	                         bounds.Min, invCellSize, cellsX, cellsY,
	                         out int minX, out int minY, out int maxX, out int maxY);

	            curveCellRanges[i] = new CellRange(minX, minY, maxX, maxY);

	            for (int y = minY; y <= maxY; ++y)
	            {
	                for (int x = minX; x <= maxX; ++x)
	                {
	                    int cellIdx = y * cellsX + x;
	                    cellCounts[cellIdx]++;
	                    totalRefs++;
	                }
	            }
	        }

	        // 6. Prefix sum to compute cell start offsets
	        var cellStarts = scratch.PushArray<int>(totalCells);
	        // Each entry first holds the exclusive end of its cell's run, e.g. counts [2, 0, 3]
	        // give [2, 2, 5].
	        int runningTotal = 0;
	        for (int i = 0; i < totalCells; ++i)
	        {
	            runningTotal += cellCounts[i];
	            cellStarts[i] = runningTotal; // end index (exclusive)
	        }

	        // 7. Write curve references into CSR buffer (counting sort)
	        var csrData = scratch.PushArray<CurveReference>(totalRefs);

	        for (int i = 0; i < totalCurves; ++i)
	        {
	            ref var cRef = ref allCurves[i];
	            var cr = curveCellRanges[i];

	            for (int y = cr.MinY; y <= cr.MaxY; ++y)
	            {
	                for (int x = cr.MinX; x <= cr.MaxX; ++x)
	                {
	                    int cellIdx = y * cellsX + x;
	                    ref int offset = ref cellStarts[cellIdx];
	                    // Filling backwards leaves each entry at the start of its run, [0, 2, 2]
	                    // in that example, and lists each cell's curves in descending curve order.
	                    int insertIdx = --offset; // counting sort: decrement to fill from end
	                    csrData[insertIdx] = cRef;
	                }
	            }
	        }

	        return new ShapeGrid
	        {
	            CellStarts = cellStarts,
	            CellCounts = cellCounts,
	            CurveRefs = csrData,
	            Bounds = bounds,
	            CellsX = cellsX,
	            CellsY = cellsY,
	            CellSize = cellSize,
	            InvCellSize = invCellSize
	        };
	    }

	    [MethodImpl(MethodImplOptions.AggressiveInlining)]
	    private static void GetCellRange(
	        Vector2 boundsMin,
	        Vector2 boundsMax,
	        Vector2 gridMin,
	        Vector2 invCellSize,
	        int cellsX,
	        int cellsY,
	        out int minCellX,
	        out int minCellY,
	        out int maxCellX,
	        out int maxCellY)
	    {
	        // The int cast truncates toward zero and negative offsets clamp to 0, so boxes
	        // reaching past the grid map to its edge cells.
	        var localMin = boundsMin - gridMin;
	        var localMax = boundsMax - gridMin;

	        minCellX = PgMath.Clamp((int)(localMin.X * invCellSize.X), 0, cellsX - 1);
	        minCellY = PgMath.Clamp((int)(localMin.Y * invCellSize.Y), 0, cellsY - 1);
	        maxCellX = PgMath.Clamp((int)(localMax.X * invCellSize.X), 0, cellsX - 1);
	        maxCellY = PgMath.Clamp((int)(localMax.Y * invCellSize.Y), 0, cellsY - 1);
	    }

	    [MethodImpl(MethodImplOptions.AggressiveInlining)]
	    public readonly void GetCellCoords(Vector2 point, out int cellX, out int cellY)
	    {
	        // Points outside Bounds are clamped to the nearest edge cell.
	        var local = point - Bounds.Min;
	        cellX = PgMath.Clamp((int)(local.X * InvCellSize.X), 0, CellsX - 1);
	        cellY = PgMath.Clamp((int)(local.Y * InvCellSize.Y), 0, CellsY - 1);
	    }
	}

    /// <summary>
    /// SplineIndex and CurveIndex record the contour, and the curve within it, that the copied
    /// Curve came from.
    /// </summary>
    public struct CurveReference
    {
        public Curve_Quadratic Curve;
        public AABB2D Bounds;
        public int SplineIndex;
        public int CurveIndex;
    }

    /// <summary>
    /// Winding is +1 where the curve rises through the row and -1 otherwise.
    /// </summary>
    public struct ScanlineHit
    {
        public float X;
        public Winding Winding;
    }

    /// <summary>
    /// Returns false with 0×0 when there is no geometry or no bounds. Example: a 10.3×5 box at
    /// scale 3 with padding 4 gives ceil(30.9) + 8 = 39 by 15 + 8 = 23.
    /// </summary>
    public static bool GetPixelDimensions(
        Shape shape,
        float scale,
        int paddingPixels,
        out int width,
        out int height)
    {
        width = 0;
        height = 0;

        if (!shape.HasGeometry())
            return false;

        if (!shape.GetBounds(out var bmin, out var bmax))
            return false;

        var size = bmax - bmin;

        width = (int)PgMath.Ceiling(size.X * scale) + 2 * paddingPixels;
        height = (int)PgMath.Ceiling(size.Y * scale) + 2 * paddingPixels;
        return true;
    }

    /// <summary>
    /// Renders a shape to a grayscale SDF texture.
    /// Uses a spatial grid to avoid heap allocations per pixel.
    /// </summary>
    public static void WriteSDFBytesWithGrid(ScratchArenaThreadSafe scratch, TextureTarget target, Shape shape, float scale, Settings settings)
    {
        if (!shape.HasGeometry())
            return;

        if (!shape.GetBounds(out var bmin, out var bmax))
            return;

        // The target rectangle's center maps to the shape's bounds center, so the glyph is
        // centered and the pixels beyond the bounds form the padding.
        var translate = (bmin + bmax) * 0.5f;

        int padding = settings.paddingPixels;

        var offset = new Vector2(
            target.xOffset + target.width * 0.5f,
            target.yOffset + target.height * 0.5f);

        // Outside, the value falls from edgeValue to 0 over padding pixels. E.g. edgeValue 128 and
        // padding 4 give a step of about 0.1255, so 2 pixels inside yields about 0.753 (byte 192)
        // and 4 pixels outside yields 0. A padding of 0 makes edgeStep infinite, or NaN when
        // edgeValue is 0.
        float edgeValue = settings.edgeValue / 255.0f;
        float edgeStep = edgeValue / padding;
        // sdfOffset is the padding width in shape units and is what the grid grows curve boxes by;
        // range, two pixels in shape units, is only the target cell size.
        float sdfOffset = padding / scale;
        float range = 2f / scale;

        var grid = ShapeGrid.Build(scratch, shape, sdfOffset, desiredCellSize: range);

        int totalCurves = 0;
        for (int s = 0; s < shape.Contours.Count; s++)
            totalCurves += shape.Contours[s].Curvecount;

        // A quadratic crosses a horizontal line at most twice, so this bounds the hits per row.
        int maxIntersections = totalCurves * 2;
        var hits = scratch.PushArray<ScanlineHit>(maxIntersections);
        float invScale = 1.0f / scale;

        for (int y = target.yOffset; y < target.height + target.yOffset; ++y)
        {
            int rowStart = (y - target.yOffset) * target.width;

            // Pixel centers sit at +0.5; flipping negates the offset from the target center.
            float scanY = (y + 0.5f - offset.Y);
            if (target.flipVertically)
                scanY = -scanY;

            float shapeY = scanY * invScale + translate.Y;
            float rayY = shapeY;

            // A ray whose y is within 0.01 of a whole number is moved 0.01 away from it; only the
            // crossing test uses rayY, while distances still use shapeY.
            float frac = rayY - PgMath.Floor(rayY);
            if (frac < 0.01f) rayY += 0.01f;
            else if (frac > 0.99f) rayY -= 0.01f;

            int hitCount = WriteScanlineHits(shape, rayY, hits);
            SortHitsByX(hits, hitCount);

            int hitIdx = 0;
            int winding = 0;

            for (int x = target.xOffset; x < target.width + target.xOffset; ++x)
            {
                float sx = (x + 0.5f - offset.X) * invScale + translate.X;
                // The hits are sorted, so one forward pointer adds each crossing left of the pixel
                // center exactly once; a nonzero total means inside.
                while (hitIdx < hitCount && hits[hitIdx].X < sx)
                {
                    winding += (sbyte)hits[hitIdx].Winding;
                    ++hitIdx;
                }

                var point = new Vector2(sx, shapeY);
                grid.GetCellCoords(point, out int cellX, out int cellY);
                int cellIdx = cellY * grid.CellsX + cellX;
                int curveCount = grid.CellCounts[cellIdx];

                int outputIdx = (x - target.xOffset) + rowStart;

                // An empty cell means every curve is more than the padding width away, so the
                // pixel is fully inside or fully outside.
                if (curveCount == 0)
                {
                    target.texture[outputIdx] = (winding != 0) ? (byte)255 : (byte)0;
                    continue;
                }

                float minDist = ComputeDistanceFromCell(grid, point, cellIdx, curveCount);
                // Inside pixels get a positive distance and so values above edgeValue.
                float signedDist = (winding != 0) ? minDist : -minDist;
                float alpha = PgMath.Clamp(edgeStep * (signedDist * scale) + edgeValue, 0f, 1f);
                target.texture[outputIdx] = (byte)(alpha * 255f);
            }
        }
    }

    /// <summary>
    /// The unsigned distance from point to the nearest of the cell's curves. The nearest curve is
    /// chosen with the SignedDistance ordering, and an endpoint match becomes its pseudo-distance.
    /// </summary>
    private static float ComputeDistanceFromCell(in ShapeGrid grid, Vector2 point, int cellIdx, int curveCount)
    {
        int start = grid.CellStarts[cellIdx];
        var best = SignedDistance.PositiveInfinity;
        int bestRef = start;
        float bestT = 0;
        for (int i = start; i < start + curveCount; i++)
        {
            var dist = SignedDistance.GetSignedDistance(in grid.CurveRefs[i].Curve, point, out float t);
            if (dist < best)
            {
                best = dist;
                bestRef = i;
                bestT = t;
            }
        }
        best.ConvertToPseudoDistance(in grid.CurveRefs[bestRef].Curve, point, bestT);
        return PgMath.Abs(best.Distance);
    }

    /// <summary>
    /// Collects all x-coordinates where quadratic curves cross scanline y.
    /// Uses direct array access for minimal overhead.
    /// </summary>
    public static unsafe int WriteScanlineHits(Shape shape, float y, View<ScanlineHit> buffer)
    {
        // Every hit is counted, but only the first buffer.Count hits are stored.
        int hitCount = 0;

        for (int s = 0; s < shape.Contours.Count; s++)
        {
            var spline = shape.Contours[s];
            for (int i = 0; i < spline.Curvecount; i++)
            {
                var curve = spline.GetCurve(i);

                float p0 = curve.Start.Y;
                float p1 = curve.Control.Y;
                float p2 = curve.End.Y;

                float cmin = PgMath.Min(p0, PgMath.Min(p1, p2));
                float cmax = PgMath.Max(p0, PgMath.Max(p1, p2));

                // Curves whose control-point y range misses the row are skipped, since the curve
                // stays within that range.
                if (y < cmin - 1e-6f || y > cmax + 1e-6f)
                    continue;

                // Expand quadratic equation: y = (y0-2y1+y2)t^2 + 2(y1-y0)t + y0
                float coeffA = p0 - 2f * p1 + p2;
                float coeffB = 2f * (p1 - p0);
                float coeffC = p0 - y;

                int numRoots = Solver.SolveQuadratic(coeffA, coeffB, coeffC, out float root0, out float root1);
                ReadOnlySpan<float> ts= stackalloc float[]{root0, root1};

                for (int r = 0; r < numRoots; ++r)
                {
                    float t = ts[r];
                    // Keeping t in [0, 1) counts a crossing at a point shared by two consecutive
                    // curves once, at the start of the second.
                    if (t < 0f || t >= 1f)
                        continue;

                    float xAtT = curve.Evaluate(t).X;
                    // The sign of dy/dt = 2·coeffA·t + coeffB gives the direction; a zero slope
                    // counts as -1.
                    int windingDir = (2f * coeffA * t + coeffB) > 0 ? 1 : -1;

                    if (hitCount < buffer.Count)
                    {
                        buffer[hitCount] = new ScanlineHit
                        {
                            X = xAtT,
                            Winding = (Winding)(sbyte)windingDir
                        };
                    }
                    ++hitCount;
                }
            }
        }

        return hitCount;
    }

    /// <summary>
    /// Insertion sort - excellent for nearly-sorted arrays (typical scanline behavior).
    /// </summary>
    public static void SortHitsByX(View<ScanlineHit> hits, int count)
    {
        // The sort is stable, so hits with equal X keep their order.
        for (int i = 1; i < count; ++i)
        {
            var key = hits[i];
            int j = i - 1;
            while (j >= 0 && hits[j].X > key.X)
            {
                hits[j + 1] = hits[j];
                --j;
            }
            hits[j + 1] = key;
        }
    }
}
