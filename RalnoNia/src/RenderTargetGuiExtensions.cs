/*
 * Declares temporary offscreen render targets in the frame resource table of the current UI mesh,
 * makes one current, reads the current one back, and draws a target as a quad. A target keeps its
 * logical rect and the effect padding apart: the declared area is the rect grown by the padding,
 * and draws grow the destination by that padding again. The snapshot index is captured at
 * declaration so that DrawRenderTarget can draw under the transform of that moment. Id 0 means no
 * declared target is current, and other ids index RenderTargets starting at 1.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using RalnoNia.Debugging;
using RalnoNia.Internal;

namespace RalnoNia;

/// <summary>
/// Render target extension methods.
/// </summary>
public static partial class RenderTargetGuiExtensions
{
    /// <summary>
    /// Gets a temporary render target sized to the current GUI rect.
    /// </summary>
    public static PgRenderTarget GetTempRenderTarget(this Gui gui)
    {
        // With no rect given in the args, the args overload falls back to gui.Rect.
        var args = new PgRenderTargetArgs();
        return gui.GetTempRenderTarget(in args);
    }

    /// <summary>
    /// Gets a temporary render target.
    /// </summary>
    public static PgRenderTarget GetTempRenderTarget(
        this Gui gui,
        PgRect rect,
        PgColor clearColor = default,
        int msaaSamples = 0,
        float effectPadding = 0)
    {
        // HasRect must be set, or the args overload ignores Rect and uses gui.Rect.
        var args = new PgRenderTargetArgs
        {
            Rect = rect,
            HasRect = true,
            ClearColor = (PgColor4B)clearColor,
            MsaaSamples = msaaSamples,
            EffectPadding = effectPadding
        };

        return gui.GetTempRenderTarget(in args);
    }

    public static unsafe PgRenderTarget GetTempRenderTarget(this Gui gui, in PgRenderTargetArgs args)
    { 
        // A negative padding is clamped to zero, so a target is never declared smaller than its
        // logical rect.
        var padding = PgMath.Max(0.0f, args.EffectPadding);
        var logicalRect = args.HasRect ? args.Rect : gui.Rect;

        var resourceTable = gui.CurrentUiMesh.UiMeshDataPtr->FrameResourceTablePtr;
        // The checked cast throws an OverflowException if the snapshot index does not fit in an
        // int.
        var snapshotIndex = checked((int)resourceTable->GetSnapshotIndex());
        var declaration = new PgRenderTargetDecl
        {
            Rect = logicalRect.Expand(padding),
            SnapshotIndex = snapshotIndex,
            ClearColor = args.ClearColor,
            MsaaSamples = args.MsaaSamples
        };

        // The returned Rect is the logical rect, not the padded one. EffectPadding is kept so that
        // the draw calls can add the padding back.
        return new PgRenderTarget
        {
            Gui = gui,
            Rect = logicalRect,
            SnapshotIndex = snapshotIndex,
            EffectPadding = padding,
            Id = resourceTable->DeclareRenderTarget(in declaration)
        };
    }
    
    /// <summary>
    /// Only sets the current id in the resource table. The id is not checked against the declared
    /// targets.
    /// </summary>
    public static unsafe void SetCurrentRenderTarget(this Gui gui, in PgRenderTarget target)
    {
        gui.CurrentUiMesh.UiMeshDataPtr->FrameResourceTablePtr->SetRenderTargetId(target.Id);
    }

    public static unsafe PgRenderTarget GetCurrentRenderTarget(this Gui gui)
    {
        var resourceTable = gui.CurrentUiMesh.UiMeshDataPtr->FrameResourceTablePtr;
        var id = resourceTable->Internal.CurrentRenderTargetId;

        var result = new PgRenderTarget
        {
            Gui = gui,
            Id = id,
            EffectPadding = 0f
        };

        // An id of 0 means no declared target is current. In that case the gui rect and snapshot 0
        // are reported.
        if (id == 0)
        {
            result.Rect = gui.Rect;
            result.SnapshotIndex = 0;
        }
        else
        {
            // Ids start at 1, so id 3 reads RenderTargets[2].
            ref var declaration = ref resourceTable->RenderTargets[id - 1];
            // The declared rect already includes any padding, which is why EffectPadding stays 0
            // here and a later draw does not grow it twice.
            result.Rect = declaration.Rect;
            result.SnapshotIndex = declaration.SnapshotIndex;
        }

        return result;
    }
    
    /// <summary>
    /// Draws a render target over its logical rectangle.
    /// </summary>
    public static unsafe RenderEffectBuilder DrawRenderTarget(this Gui gui, PgRenderTarget target)
    {
        var resourceTable = gui.CurrentUiMesh.UiMeshDataPtr->FrameResourceTablePtr;
        var currentTransform = resourceTable->GetCurrentTransform();
        var targetTransform = resourceTable->GetTransform(target.SnapshotIndex);

        // Switches to the transform captured when the target was declared, so the quad lines up
        // with where its content was rendered. The transform that was current before is restored
        // right after.
        gui.CurrentUiMesh.SetTransform(targetTransform);
        var effect = StampQuad(gui, target, target.Rect.Expand(target.EffectPadding), PgColor.White);
        gui.CurrentUiMesh.SetTransform(currentTransform);
        return effect;
    }

    public static RenderEffectBuilder DrawRenderTarget(
        this Gui gui,
        PgRenderTarget target,
        PgRect rect)
    {
        // This overload keeps the current transform and scales the padding to the destination
        // rect.
        return StampQuad(gui, target, ExpandByEffectPadding(in target, rect), PgColor.White);
    }

    public static RenderEffectBuilder DrawRenderTarget(
        this Gui gui,
        PgRenderTarget target,
        PgRect rect,
        PgColor color)
    {
        return StampQuad(gui, target, ExpandByEffectPadding(in target, rect), color);
    }

    /// <summary>
    /// Scales the padding by the ratio of the destination size to the logical size. For example,
    /// with padding 10, a logical width of 100 and a destination width of 200, the horizontal
    /// growth is 20. Zero padding or a zero-size logical rect returns the rect unchanged, which
    /// avoids a division by zero.
    /// </summary>
    private static PgRect ExpandByEffectPadding(in PgRenderTarget target, PgRect rect)
    {
        if (target.EffectPadding <= 0f || target.Rect.Width <= 0f || target.Rect.Height <= 0f)
            return rect;

        return rect.Expand(
            target.EffectPadding * rect.Width / target.Rect.Width,
            target.EffectPadding * rect.Height / target.Rect.Height);
    }
}
