/*
 * Tests of RalnoNia's drawing below the Gui. A hand-filled frame goes through the vertex/fragment
 * renderer into GPU command callbacks that only record their calls. Further tests cover the meshes
 * one Gui frame emits, docking by drag, a scaled signed-distance circle and reading an SVG path.
 * The renderer test prepares the same swap buffer twice to show that the second time needs no
 * render.
 */
using System.Numerics;
using RalnoNia;
using RalnoNia.Internal;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using RalnoNia.PlatformLayer.Optional;
using Xunit;

namespace IXDATOR.Tests;

/// <summary>
/// The frame pipeline from a frame buffer filled as the Gui fills it, through the renderer front
/// that RalnoNia.RustRenderer builds on, to a recording GPU-command table; and docking a panel by dragging it.
/// </summary>
public unsafe class DrawingTests
{
    /// <summary>
    /// Filled by the static callbacks below, which the renderer calls through unmanaged function
    /// pointers. Only the renderer test installs them, so its assertions see only its own calls.
    /// </summary>
    static readonly List<(uint First, uint Count)> Draws = new();
    static readonly List<(int X, int Y, int W, int H)> Scissors = new();
    static int uploads;

    static void Record(void* user, uint first, uint count) => Draws.Add((first, count));
    static void Scissor(void* user, int x, int y, int w, int h) => Scissors.Add((x, y, w, h));
    static void Upload(void* user, View<PgStorageBufferUpload> list) => uploads += (int)list.Count;
    /// <summary>
    /// The callbacks whose calls no assertion reads do nothing.
    /// </summary>
    static void Nop(void* user, PgVertexFragmentShaderRenderer.FragmentUniformData* u) { }
    static void Bind(void* user, int first, View<PgTexture> textures) { }
    static void BindBuffers(void* user, View<Ptr<PgStorageBuffer>> buffers) { }

    /// <summary>
    /// Builds one frame by hand: a white rect 50 by 20 at 10,10 and a circle shape at 100,50, both
    /// in one UI mesh added to the frame's outputs.
    /// </summary>
    static FrameDataSwapBuffer FrameWithRectAndShape(PgRect screen)
    {
        TestPlatform.Core(); // the platform's own textures: the white texture made here is shared process-wide
        var swap = FrameDataSwapBuffer.Create(AllocationContext.GlobalContext);
        ref var frame = ref swap.LatestTarget;
        frame.Resources.InitializePass(screen);
        frame.DataPtr->MeshPoolPosition = 0; // as a pass start (OnBeginPass) sets it: Create leaves it unset
        // The push and pop bracket the circle's creation, so its shape data comes from this
        // frame's SDF allocator; the previous allocator is back in place afterwards.
        SdShapeAllocator.PushThreadStaticAllocator(&frame.DataPtr->SdfAllocator);
        var mesh = frame.GetEmptyUiMesh(default);
        mesh.DrawRect(new PgRect(10, 10, 50, 20), PgColor.White);
        mesh.AddDrawShapeInstruction(out var shape);
        *shape = new RalnoNia.Internal.SdShapeInstruction
        {
            Position = new Vector2(100, 50), SdShape = SdShape.Circle(8), EffectRange = default,
        };
        SdShapeAllocator.PopThreadStaticAllocator();
        frame.OutputMeshes.Add(mesh);
        return swap;
    }

    [Fact]
    public void RendererFrontTurnsAFrameIntoDrawCallsAndSkipsItOnceRendered()
    {
        var swap = FrameWithRectAndShape(new PgRect(0, 0, 200, 100));
        var renderer = PgVertexFragmentShaderRenderer.Create(new PgVertexFragmentShaderRenderer.CreateArgs
        {
            Allocator = AllocationContext.GlobalContext,
            MaxTextureSamplerSlots = 14,
            GpuCommands = new()
            {
                SetFragmentUniforms = &Nop, SetScissorRect = &Scissor, BindTextureSamplerSlots = &Bind,
                BindVertexStorageBuffers = &BindBuffers, BindFragmentStorageBuffers = &BindBuffers,
                DrawPrimitives = &Record, UploadStorageBuffers = &Upload,
            },
        });
        var target = renderer.CreateTarget(new PgBackendRenderTargetArgs { ImageCount = 1 });
        // The target is sized 200 by 100, like the pass, so the one scissor covers all of it.
        target.Update(200, 100, 1f);

        using (var scratch = ScratchArena.Get())
        {
            var frame = renderer.CreateFrame(new PgFrameArgs { Scratch = scratch, FrameVersion = 1 });
            frame.PrepareAndUpload([swap], [target], null, 0);
            // The target has not yet drawn this swap buffer's data.
            Assert.True(frame.NeedsRender(target));
            frame.Draw(target, 0, null);
            frame.MarkCompleted();
        }

        // The rect is two triangles and the circle's quad two more, under one scissor: one draw of 12 vertices.
        Assert.Equal([(0u, 12u)], Draws);
        // The scissor is the whole target: 0,0, 200 wide, 100 high.
        Assert.Equal([(0, 0, 200, 100)], Scissors);
        Assert.True(uploads > 0);

        using (var scratch = ScratchArena.Get())
        {
            var frame = renderer.CreateFrame(new PgFrameArgs { Scratch = scratch, FrameVersion = 2 });
            frame.PrepareAndUpload([swap], [target], null, 0);
            // The second frame brings the same swap buffer with nothing new, so the target,
            // already drawn from it, needs no render.
            Assert.False(frame.NeedsRender(target));
        }
    }

    [Fact]
    public void AFrameWithARectangleAndATextLineYieldsOutputMeshesWithVerticesDrawCommandsAndSdShapes()
    {
        // TestGui runs a Gui frame and exposes that frame's data.
        using var test = new TestGui();
        test.Frame(g =>
        {
            using (g.Node(Size.Pixels(120), Size.Pixels(30)).Enter())
            {
                g.DrawRect(new PgRect(10, 10, 50, 20), PgColor.White);
                g.DrawBackgroundRect(PgColor.Blue, 4); // rounded: a signed-distance shape
                g.DrawText("Hello");
            }
        });

        var mesh = Assert.Single(test.FrameData.OutputMeshes.AsSpan().ToArray());
        // The rect's corners: x runs from 10 to 10 + 50 = 60 and y from 10 to 10 + 20 = 30, in
        // this winding order.
        Assert.Equal([new Vector2(10, 10), new Vector2(60, 10), new Vector2(60, 30), new Vector2(10, 30)],
            mesh.VertBuffer.AsSpan().ToArray().Select(v => v.Pos));
        // Six indices: two triangles over the four corners.
        Assert.Equal(6, mesh.IndexBuffer.Count);
        Assert.Equal(SdfShapeType.RectangleRounded, Assert.Single(mesh.SdShapeBuffer.AsSpan().ToArray()).SdShape.DataPtr->ShapeType);
        // One glyph rect for each of the five letters of "Hello".
        Assert.Equal(5, mesh.GlyphRectBuffer.Count);
        // One draw command per buffer, in the order drawn: rect, rounded background, text.
        Assert.Equal([BufferType.Geometry, BufferType.Shape, BufferType.GlyphRect],
            mesh.DrawCommandBuffer.AsSpan().ToArray().Select(c => c.BufferType));
    }

    [Fact]
    public void DraggingADockedPanelToTheRightOfAnotherSplitsTheNode()
    {
        var workspace = DockWorkspace.Create();
        var main = workspace.EnsureMainHost();
        var a = workspace.EnsurePanel("a");
        var b = workspace.EnsurePanel("b");
        workspace.PlacePanel(a, main);
        workspace.PlacePanel(b, main);
        // Both panels land in the one root node of the main host.
        Assert.Equal(2, workspace.GetPanelCount(workspace.GetRootNode(main)));

        Assert.True(workspace.BeginDrag(b));
        // Aims b's drop to the right of a's node; each drag step returns true when it succeeds.
        Assert.True(workspace.UpdateDragTarget(workspace.GetPanelNode(a), DockPlacementKind.Right, new PgRect(50, 0, 50, 100)));
        Assert.True(workspace.CommitDrag());

        var root = workspace.GetRootNode(main);
        // The root is now a split along X, with a first and b second.
        Assert.Equal(DockNodeKind.Split, workspace.GetNodeKind(root));
        Assert.Equal(DockSplitAxis.X, workspace.GetSplitAxis(root));
        Assert.Equal(a.Id, workspace.GetActivePanel(workspace.GetFirstChild(root)).Id);
        Assert.Equal(b.Id, workspace.GetActivePanel(workspace.GetSecondChild(root)).Id);

        // A snapshot whose node list grows while the split is captured keeps the split's children.
        var snapshot = DockLayoutSnapshot.Create(new DockLayoutSnapshotCreateArgs { AllocationContext = AllocationContext.GlobalContext, MinNodeCapacity = 1 });
        workspace.CaptureLayout(ref snapshot);
        var split = snapshot.Nodes.AsSpan().ToArray().Single(n => n.Kind == DockNodeKind.Split);
        Assert.Equal(a.Id, snapshot.Nodes[split.FirstChildIndex].ActivePanelId);
        Assert.Equal(b.Id, snapshot.Nodes[split.SecondChildIndex].ActivePanelId);
        snapshot.Dispose();
        workspace.Dispose();
    }

    [Fact]
    public void APointInsideAScaledCircleIsInside()
    {
        var circle = new SdShapeData { ShapeType = SdfShapeType.Circle, CircleData = { Radius = 10 } };
        // Scaling by 2 makes a circle of radius 20. The point at distance 15 lies 5 inside it, so
        // the signed distance is -5, checked to three decimals.
        var scaled = new SdShapeData { ShapeType = SdfShapeType.Scale, ScaleData = { Scale = 2, Shape = &circle } };
        Assert.Equal(-5f, scaled.ComputeSd(new Vector2(15, 0)), 3);
    }

    [Fact]
    public void AnSvgPathWithANumberAfterItsCloseIsDrawnUpToIt()
    {
        TestPlatform.Core();
        // The path goes 0,0 to 10,0 to 10,10, closes, then has a bare 5. It is read on a task so
        // that a read that never ends fails after five seconds instead of hanging the run.
        var read = Task.Run(() => PgSvgMesh.FromString(AllocationContext.GlobalContext, "<svg width=\"10\" height=\"10\"><path d=\"M0 0 L10 0 L10 10 Z 5\"/></svg>", default));
        Assert.True(read.Wait(TimeSpan.FromSeconds(5)), "the path's reading did not end");
        var mesh = read.Result;
        // Drawn up to the close: at least one index.
        Assert.True(mesh.Indices.Count > 0);
        mesh.Dispose();
    }
}
