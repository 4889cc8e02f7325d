/*
 * The fields of EffectBuilder: the effect range of the shape being drawn (or of a detached set of
 * effects), the effect buffer of the mesh it draws into and the frame resource table that texture
 * effects register their textures in; and the entry points that start a builder.
 */
using System.Numerics;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

public unsafe ref partial struct EffectBuilder
{
	public EffectRange* EffectRange;
	public ArenaList<Effect>* EffectBuffer;
	public FrameResourceTable* FrameResourceTable;
	private bool _ended;
	private EffectBufferState? state;

	internal EffectBuilder(EffectRange* effectRange, ArenaList<Effect>* effectBuffer, FrameResourceTable* frameResourceTable)
	{
		EffectRange = effectRange;
		EffectBuffer = effectBuffer;
		FrameResourceTable = frameResourceTable;
		state = EffectBufferState.For(effectBuffer);
	}

	private static void ThrowEmptyBufferError(EffectBufferState? state)
	{
		throw new InvalidOperationException(state == null
			? "This effect builder has no effect buffer: it draws no shape."
			: "The effect buffer cannot grow.");
	}

	/// <summary>The room left in the effect buffer an effect builder appends to; going deeper grows it.</summary>
	private sealed class EffectBufferState
	{
		[ThreadStatic] private static EffectBufferState? current;

		private ArenaList<Effect>* buffer;

		public static EffectBufferState For(ArenaList<Effect>* buffer)
		{
			current ??= new EffectBufferState();
			current.buffer = buffer;
			return current;
		}

		/// <summary>Bytes free in the buffer before it must grow.</summary>
		public long GUIEffectBufferLeft => (buffer->DataPtr->Capacity - buffer->Count) * sizeof(Effect);

		public void Deeper() => buffer->EnsureCapacity(buffer->DataPtr->Capacity * 2);
	}
}

public static partial class Drawing
{
	/// <summary>
	/// Draws <paramref name="shape"/> centred on <paramref name="position"/> as an SD shape instruction
	/// of the current mesh; the effects added to the returned builder fill it.
	/// </summary>
	public static unsafe EffectBuilder DrawSdShape(this Gui gui, Vector2 position, SdShape shape)
	{
		var mesh = gui.CurrentUiMesh;
		mesh.AddDrawShapeInstruction(out var instruction);
		*instruction = new SdShapeInstruction
		{
			Position = position,
			SdShape = shape,
			EffectRange = new EffectRange { Start = (int)mesh.EffectBuffer.Count, Count = 0 },
		};
		return new EffectBuilder(&instruction->EffectRange, &mesh.UiMeshDataPtr->EffectBuffer, mesh.UiMeshDataPtr->FrameResourceTablePtr);
	}

	/// <summary>A builder of effects that fill no shape yet; add them to a shape's builder with AddEffect.</summary>
	public static unsafe EffectBuilder BuildEffect(this Gui gui)
	{
		var mesh = gui.CurrentUiMesh;
		var range = gui.InternalData.ScratchArena.PushStructZeroed<EffectRange>();
		range->Start = (int)mesh.EffectBuffer.Count;
		return new EffectBuilder(range, &mesh.UiMeshDataPtr->EffectBuffer, mesh.UiMeshDataPtr->FrameResourceTablePtr);
	}
}
