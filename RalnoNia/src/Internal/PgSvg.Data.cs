/*
 * The SVG tessellator's state and its outputs: the build that PgSvg.BuildMesh threads through
 * parsing and tessellation, the sinks it streams points, vertices and indices into, the mesh it
 * produces (vertices and indices in the SVG's logical units, with their bounds and a content
 * hash) and the options that set its resolution; and drawing such a mesh into a rect.
 */
using System.Numerics;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia.Internal
{
    public unsafe partial struct SvgBuild
    {
        public ScratchArena Scratch;
        public AllocationContext Allocator;
        public View<char> Text;
        public SvgXmlNode* Root;
        public SvgIdEntry* FirstId;
        public SvgCssDecl* FirstCss;
        public SvgCssDecl* LastCss;
        public Vector2 LogicalSize;
        public Matrix4x4 RootTransform;
        /// <summary>Pixels per logical unit at the target size.</summary>
        public float PixelScale;
        /// <summary>Curve flattening tolerance, in logical units.</summary>
        public float TolLog;
        /// <summary>Anti-aliasing feather width, in logical units (0: none).</summary>
        public float FeatherLog;
        public float MinSplitLen2;
        public int TraverseDepth;
        public int UseDepth;
        public SvgPaintEval Paint;
        public SvgBlurState Blur;
        public PgSvg.SvgChunkedSink<PgVertex> VertSink;
        public PgSvg.SvgChunkedSink<uint> IdxSink;
        /// <summary>Vertex welding: an open-addressed table of quantized positions to vertex indices.</summary>
        public float WeldQuant;
        public ulong* WeldKeys;
        public int* WeldValues;
        public int WeldCapacity;
        public int WeldCount;
    }

    public static partial class PgSvg
    {
        /// <summary>The bounds of every point of every contour (zero when there is none).</summary>
        private static unsafe void GetContourBounds(ref SvgContourList contours, out Vector2 min, out Vector2 max)
        {
            min = new Vector2(float.MaxValue);
            max = new Vector2(float.MinValue);
            for (var contour = contours.First; contour != null; contour = contour->Next)
            {
                for (long i = 0; i < contour->Points.Count; i++)
                {
                    min = Vector2.Min(min, contour->Points[i]);
                    max = Vector2.Max(max, contour->Points[i]);
                }
            }
            if (min.X > max.X)
                min = max = Vector2.Zero;
        }

        public unsafe partial struct SvgPointSink
        {
            public ScratchArena Scratch;
            public ScratchArenaPos StartPos;
            public byte* StartPtr;
            public int Count;
            public Vector2 LastPoint;
        }

        public unsafe partial struct SvgSink<T>
        {
            public ScratchArena Scratch;
            public ScratchArenaPos StartPos;
            public byte* StartPtr;
            public int Count;
        }

        public unsafe partial struct SvgChunkedSink<T>
        {
            public const int ItemsPerChunk = 256;

            public ScratchArena Scratch;
            public Chunk* First;
            public Chunk* Current;
            public int Count;

            /// <summary>Header of a chunk; its items follow it in the scratch arena.</summary>
            public struct Chunk
            {
                public Chunk* Next;
                public int Count;
            }
        }
    }
}

namespace RalnoNia
{
    public unsafe struct PgSvgMeshData
    {
        public AllocationContext AllocationContext;
        public int Version;
        public ulong ContentHash;
        public View<PgVertex> Vertices;
        public View<uint> Indices;
        public Vector2 LogicalSize;
        public Vector2 BoundsMin;
        public Vector2 BoundsMax;
    }

    /// <summary>A tessellated SVG: one allocation holding its header, vertices and indices.</summary>
    public unsafe struct PgSvgMesh : IDisposable
    {
        public PgSvgMeshData* DataPtr;

        public View<PgVertex> Vertices => DataPtr->Vertices;
        public View<uint> Indices => DataPtr->Indices;
        public Vector2 LogicalSize => DataPtr->LogicalSize;

        public static PgSvgMesh FromString(AllocationContext allocator, string svg, PgSvgOptions options)
            => PgSvg.BuildMesh(allocator, svg, options);

        /// <summary>FNV-1a over the logical size, the vertices and the indices.</summary>
        public static ulong ComputeContentHash(PgSvgMeshData* data)
        {
            ulong hash = 14695981039346656037UL;
            Hash(ref hash, (byte*)&data->LogicalSize, sizeof(Vector2));
            Hash(ref hash, (byte*)data->Vertices.Ptr, data->Vertices.Count * sizeof(PgVertex));
            Hash(ref hash, (byte*)data->Indices.Ptr, data->Indices.Count * sizeof(uint));
            return hash;

            static void Hash(ref ulong hash, byte* bytes, long count)
            {
                for (long i = 0; i < count; i++)
                    hash = (hash ^ bytes[i]) * 1099511628211UL;
            }
        }

        public void Dispose()
        {
            if (DataPtr == null)
                return;
            DataPtr->AllocationContext.Free(DataPtr);
            DataPtr = null;
        }
    }

    public struct PgSvgOptions
    {
        /// <summary>The size in pixels the SVG's larger side is tessellated for (0: its logical size).</summary>
        public float TargetPixelSize;
        /// <summary>Curve flattening tolerance in pixels (0: the default).</summary>
        public float CurveTolerance;
        /// <summary>Anti-aliasing feather width in pixels (0: none).</summary>
        public float FeatherWidth;
    }

    public static partial class Drawing
    {
        /// <summary>Draws <paramref name="mesh"/> fitted into <paramref name="rect"/>, keeping its aspect and centring it.</summary>
        public static unsafe void DrawSvgMesh(this Gui gui, PgRect rect, PgSvgMesh mesh)
        {
            if (mesh.DataPtr == null || mesh.Vertices.Count == 0)
                return;

            var size = mesh.LogicalSize;
            float scale = PgMath.Min(rect.Width / PgMath.Max(size.X, 0.0001f), rect.Height / PgMath.Max(size.Y, 0.0001f));
            var offset = rect.Center - size * scale * 0.5f;

            gui.CurrentUiMesh.SetWhiteTexture();
            gui.CurrentUiMesh.AddDrawGeometryCommand((int)mesh.Vertices.Count, (int)mesh.Indices.Count, out var vertices, out var indices);
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                var vertex = mesh.Vertices[i];
                vertex.Pos = offset + vertex.Pos * scale;
                vertices[i] = vertex;
            }
            mesh.Indices.CopyTo(indices);
        }
    }
}
