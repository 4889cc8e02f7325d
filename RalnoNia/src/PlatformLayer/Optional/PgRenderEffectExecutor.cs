/*
 * Runs render effects for a frame item's output. ItemHasRenderEffects reports whether any effect
 * work exists. CreateState sizes per-target slots in scratch memory. The resolve helpers map
 * texture references and views to textures, and create render-target textures through
 * EnsureTargetTexture. ExecuteRun derives a pixel clip and scale for one run of effects and hands
 * them to ExecuteEffect. Render-target ids are one-based, and id 0 means the main target.
 */
namespace RalnoNia.PlatformLayer.Optional;

using System.Runtime.InteropServices;
using RalnoNia.Internal;
using RalnoNia.Memory;
using System.Numerics;

public static partial class PgRenderEffectExecutor
{
	public static bool ItemHasRenderEffects(ref PgFrameItem item)
	{
		// Only the swap buffer's latest target is inspected. Declaring any render target counts as
		// having effects, even if no command uses it.
		ref FrameDataBuffer resultFrame = ref item.SwapBuffer.LatestTarget;
		if (resultFrame.Resources.RenderTargets.Count > 0)
			return true;

		ref var meshes = ref resultFrame.OutputMeshes;
		for (int i = 0; i < meshes.Count; i++)
		{
			ref var cmds = ref  meshes[i].DrawCommandBuffer;
			for (int j = 0; j < cmds.Count; j++)
				if (cmds[j].RenderEffectCount > 0)
					return true;
		}

		return false;
	}

	public static unsafe EffectDrawState CreateState(ScratchArena scratch, FrameResourceTable* resources)
	{
		var state = new EffectDrawState
		{
			MainPassOpen = true,
			DestPassOpen = true,
			CurrentDestId = 0,
		};

		// checked makes a target count beyond int range throw OverflowException instead of
		// wrapping. Each array gets one zeroed slot per declared target, so every texture starts
		// as default and every cleared flag as false.
		int targetCount = checked((int)resources->RenderTargets.Count);
		state.TargetTextures = scratch.PushArrayZeroed<PgTexture>(targetCount);
		state.TargetCleared = scratch.PushArrayZeroed<bool>(targetCount);
		return state;
	}

	public static unsafe void GetTempTargetParams(FrameResourceTable* resources, long renderTargetId, float uiScaleFactor, out Vector2 origin, out int widthPx, out int heightPx, out Matrix4x4 modelToView)
	{
		// Ids are one-based, so id 1 reads RenderTargets[0]. The rect is mapped through its
		// snapshot's transform to get view-space bounds.
		ref var decl = ref resources->RenderTargets[(int)renderTargetId - 1];
		var transform = resources->GetTransform(decl.SnapshotIndex);
		var bounds = decl.Rect * transform;

		origin = bounds.TopLeft;
		// Pixel size rounds up and never drops below 1. A width of 10.2 at scale 1.5 gives
		// ceil(15.3) = 16, and an empty rect still yields a 1-pixel target.
		widthPx = (int)PgMath.Max(1.0f, PgMath.Ceiling(bounds.Width * uiScaleFactor));
		heightPx = (int)PgMath.Max(1.0f, PgMath.Ceiling(bounds.Height * uiScaleFactor));
		// Bounds are floored at 0.0001 here so the matrix is never built from a zero-sized rect.
		modelToView = PgVertexFragmentShaderRenderer.InternalHelpers.CalculateModelToViewMatrix(PgMath.Max(bounds.Width, 0.0001f), PgMath.Max(bounds.Height, 0.0001f), origin);
	}

	public static unsafe View<PgTexture> ResolveBatchTextures(
		PgFrameData* frame,
		FrameResourceTable* resources,
		View<PgTextureRef> textureRefs,
		PgBackendRenderTargetData* targetData,
		ref EffectDrawState state,
		void* gpuCommandsUserData)
	{
		// Each reference gets one texture, in the same order. Ids outside 1..TargetTextures.Count,
		// including 0, fall back to the white texture, as do unknown kinds.
		var result = frame->Scratch.PushArray<PgTexture>(textureRefs.Count);
		for (int i = 0; i < textureRefs.Count; i++)
		{
			ref var textureRef = ref textureRefs[i];
			if (textureRef.Kind == PgTextureRefKind.Texture)
				result[i] = textureRef.Texture;
			else if (textureRef.Kind == PgTextureRefKind.RenderTarget && textureRef.RenderTargetId > 0 && textureRef.RenderTargetId <= state.TargetTextures.Count)
				result[i] = EnsureTargetTexture(frame, resources, textureRef.RenderTargetId, targetData, ref state, gpuCommandsUserData);
			else
				result[i] = PgTexture.WhiteTexture;
		}
		return result;
	}

	private static unsafe PgRect GetTargetPixelRect(void* context, int targetId)
	{
		var scriptContext = (ScriptContext*)context;
		// Id 0 is the main target, sized by the backend target data. Other ids use the same
		// rounded pixel size that GetTempTargetParams computes.
		if (targetId == 0)
			return new PgRect(0, 0, scriptContext->Target->Width, scriptContext->Target->Height);

		GetTempTargetParams(scriptContext->Resources, targetId, scriptContext->Target->UiScaleFactor, out _, out int width, out int height, out _);
		return new PgRect(0, 0, width, height);
	}

	private static unsafe PgTexture ResolveViewTexture(in PgTextureView view, View<PgTexture> tempTextures, ref ActiveEffectRun run)
	{
		if (view.Kind == PgTextureViewKind.Texture)
			return view.Texture;
		if (view.Kind == PgTextureViewKind.Temp)
			return tempTextures[view.Id];
		if (view.Kind == PgTextureViewKind.RenderTarget)
			return EnsureTargetTexture(run.frame, run.resources, view.Id, run.targetData, ref run.state, run.gpuCommandsUserData);
		return PgTexture.WhiteTexture;
	}

	private static unsafe Vector2 ResolveViewSize(in PgTextureView view, View<PgTempTextureDecl> temps, ref ActiveEffectRun run)
	{
		if (view.Kind == PgTextureViewKind.Temp)
			return new Vector2(temps[view.Id].WidthPx, temps[view.Id].HeightPx);
		// A render-target id above 0 reports its computed pixel size. A render-target view with id
		// 0, like any unknown kind, falls through to the main target's size.
		if (view.Kind == PgTextureViewKind.RenderTarget && view.Id > 0)
		{
			GetTempTargetParams(run.resources, view.Id, run.targetData->UiScaleFactor, out _, out int width, out int height, out _);
			return new Vector2(width, height);
		}
		if (view.Kind == PgTextureViewKind.Texture)
		{
			var texture = view.Texture;
			return new Vector2(texture.Width, texture.Height);
		}
		return new Vector2(run.targetData->Width, run.targetData->Height);
	}

	private static unsafe bool ExecuteRun(long destId, ref ActiveEffectRun run)
	{
		ref var firstCommand = ref run.commands[run.runFirstCommandIndex].OriginalCommand;
		ref var transform = ref run.resources->GetTransform(firstCommand.FrameResourceSnapshotIndex);
		// This is the length of the transform's first row, which is the horizontal scale factor: a
		// uniform scale of 2 gives 2, rotated or not. Only the run's first command sets it.
		float scale = MathF.Sqrt(transform.M11 * transform.M11 + transform.M12 * transform.M12);
		float uiScale = run.targetData->UiScaleFactor;
		float pixelScale = PgMath.Max(0.001f, scale * uiScale);
		Vector2 targetOrigin = run.targetData->RenderTargetOrigin;
		float targetWidth = run.targetData->Width;
		float targetHeight = run.targetData->Height;
		if (destId != 0)
		{
			GetTempTargetParams(run.resources, destId, uiScale, out targetOrigin, out int width, out int height, out _);
			targetWidth = width;
			targetHeight = height;
		}

		PgRect baseClip;
		// Content bounds are made relative to the target origin and converted to pixels. The
		// corner is floored and the size rounded up to at least 1, so a left edge at 10.4 with
		// uiScale 2 starts at pixel 20. Empty bounds clip to the whole target.
		if (firstCommand.ContentBounds.Width > 0 && firstCommand.ContentBounds.Height > 0)
		{
			PgRect contentBounds = firstCommand.ContentBounds * transform;
			baseClip = new PgRect(
				PgMath.Floor((contentBounds.X - targetOrigin.X) * uiScale),
				PgMath.Floor((contentBounds.Y - targetOrigin.Y) * uiScale),
				PgMath.Max(1.0f, PgMath.Ceiling(contentBounds.Width * uiScale)),
				PgMath.Max(1.0f, PgMath.Ceiling(contentBounds.Height * uiScale)));
		}
		else
			baseClip = new PgRect(0, 0, targetWidth, targetHeight);

		// The context lives in frame scratch memory and is handed to effects as an untyped
		// pointer, which GetTargetPixelRect casts back.
		var scriptContext = run.frame->Scratch.PushStructZeroed<ScriptContext>();
		scriptContext->Resources = run.resources;
		scriptContext->Target = run.targetData;
		bool anyVisible = false;
		for (int i = 0; i < run.currentEffectCount; i++)
		{
			ref var effect = ref run.uiMesh.RenderEffects[run.currentEffectStart + i];
			// |= is used rather than || so every effect in the run executes, even after one has
			// reported visible output.
			anyVisible |= ExecuteEffect(destId, ref effect, baseClip, pixelScale, scriptContext, ref run);
		}
		return anyVisible;
	}

	/// <summary>
	/// Per-frame effect state built by CreateState, whose TargetTextures and TargetCleared views
	/// are sized to the frame's render-target count.
	/// </summary>
	public struct EffectDrawState
	{
		public View<PgTexture> TargetTextures;
		public View<bool> TargetCleared;
		public bool MainPassOpen;
		public bool DestPassOpen;
		public bool StockStateDirty;
		public long CurrentDestId;
	}

	[StructLayout(LayoutKind.Auto)]
	private partial struct ActiveEffectRun
	{
		public unsafe void* gpuCommandsUserData;
		public View<PgTexture> batchTextures;
		public EffectDrawState state;
		public View<SamplerLimitedDrawPlan.RemappedDrawCommand> commands;
		public int runFirstCommandIndex;
		public long runStartVertex;
		public long runVertexCount;
		public int currentEffectStart;
		public int currentEffectCount;
	}
}
