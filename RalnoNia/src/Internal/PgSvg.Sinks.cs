using RalnoNia.Memory;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using View = RalnoNia.Memory.View;

namespace RalnoNia.Internal;

public partial struct SvgBuild
{
	public void PushVertex(in PgVertex vertex) => VertSink.Push(in vertex);

	public void PushIndex(uint index) => IdxSink.Push(in index);
}

public static partial class PgSvg
{
	public partial struct SvgPointSink
	{
		public unsafe void Begin(ScratchArena scratch)
		{
			Scratch = scratch;

			// SvgPointSink timestamps the exact tail position where its first
			// measured point will be written. If that tail is currently the
			// scratch arena's empty sentinel pos=0, prime a real position here
			// so the eventual view starts at the first real byte and covers
			// exactly the pushed points.
			if (scratch.GetPosPtr() == null)
				scratch.Push(0);

			Scratch.Align8();
			StartPos = scratch.GetPos();
			StartPtr = scratch.GetPosPtr();
			Count    = 0;
		}

		public unsafe void Push(Vector2 point)
		{
			// Duplicate points are legal and useful for vertex fans such as
			// fills: point arrays can close a polygon by repeating the first
			// point. Raw-circle detection needs the unrepeated center, so
			// collapse the immediately repeated endpoint here rather than
			// making every shape costructor clean up after us.
			if (Count > 0 && point == LastPoint)
				return;

			Scratch.PushStruct(in point);
			LastPoint = point;
			++Count;
		}

		public unsafe View<Vector2> End()
		{
			var rangeLen = Count * sizeof(Vector2);

			if (Count == 0)
				return default;

			if (Scratch.IsContiguousMemoryRange(StartPos, rangeLen))
				return new View<Vector2>((Vector2*) StartPtr, Count);

			// Scratch wrapped into a fresh block mid-stream. Allocate a
			// contiguous range and copy the points back out from StartPos;
			// the partial pre-wrap bytes stay behind as scratch dead space,
			// which is what the arena is for.
			var v = Scratch.PushArray<Vector2>(Count);
			Scratch.CopyTo(StartPos, v.Reinterpret<byte>());
			return v;
		}
	}

	public partial struct SvgSink<T> where T : unmanaged
	{
		public unsafe void Begin(ScratchArena scratch)
		{
			Scratch = scratch;

			// When pos is the sentinel zero, prime the first real byte so the
			// no-wrap path can return a View<T> over real payload, then align
			// the destination before capturing every pointer this sink will
			// later trust.
			if (scratch.GetPosPtr() == null)
				scratch.Push(0);

			Scratch.Align8();
			StartPos = scratch.GetPos();
			StartPtr = scratch.GetPosPtr();
			Count    = 0;
		}

		public unsafe void Push(in T value)
		{
			Scratch.PushStruct(in value);
			++Count;
		}

		public unsafe View<T> End()
		{
			if (Count == 0)
				return default;

			var rangeLen = Count * sizeof(T);

			if (Scratch.IsContiguousMemoryRange(StartPos, rangeLen))
				return new View<T>((T*) StartPtr, Count);

			// We hit a wrap, so StartPtr no longer covers a contiguous range.
			// Allocate a fresh contiguous range and pull our bytes back out
			// by reading from StartPos.
			var v = Scratch.PushArray<T>(Count);
			Scratch.CopyTo(StartPos, v.Reinterpret<byte>());
			return v;
		}
	}

	/// <summary>
	/// Chunked append buffer with no amortized-doubling stair-step. Buffers
	/// `ItemsPerChunk`-item chunks linked together via headers stored in the
	/// scratch arena itself. Use for streams with unbounded, per-call-size-
	/// varying item counts (e.g. tessellated vertex/index streams) where a
	/// contiguous-write sink would re-allocate exponentially. Call
	/// `Materialize` to copy into a contiguous final buffer when needed.
	/// </summary>
	/// <remarks>
	/// Trade-off: `ItemsPerChunk * sizeof(T) + sizeof(chunk-header)` is paid
	/// per chunk regardless of utilisation, so a low-count stream (e.g.
	/// per-shape layer builds with only a few indices) overhead-dominates.
	/// Pick `ItemsPerChunk` per call site - tune up for streams that are
	/// known to grow into the hundreds (per-batch builds, per-subsegment
	/// fringe sinks) and tune down for streams that are known to stay
	/// small (rarely-emitted paths). For a stream of uniform small per-call
	/// counts, prefer `SvgSink<T>`.
	/// </remarks>
	public partial struct SvgChunkedSink<T> where T : unmanaged
	{
		public unsafe void Begin(ScratchArena scratch)
		{
			Scratch = scratch;
			First   = null;
			Current = null;
			Count   = 0;
		}

		public unsafe void Push(in T value)
		{
			if (Current == null || Current->Count == ItemsPerChunk)
			{
				Scratch.Align8();
				var newChunk = (Chunk*) Scratch.Push(sizeof(Chunk) + ItemsPerChunk * sizeof(T));
				newChunk->Next  = null;
				newChunk->Count = 0;

				if (First == null)
					First = newChunk;
				else
					Current->Next = newChunk;

				Current = newChunk;
			}

			var data = (T*) (Current + 1);
			data[Current->Count] = value;
			Current->Count++;

			++Count;
		}

		public unsafe View<T> Materialize()
		{
			if (Count == 0)
				return default;

			var result = Scratch.PushArray<T>(Count);

			MaterializeTo(result.Ptr);
			return result;
		}

		public unsafe void MaterializeTo(T* destination)
		{
			for (var curr = First; curr != null; curr = curr->Next)
			{
				UnsafeUtils.CopyData<T>((T*) (curr + 1), destination, curr->Count);
				destination += curr->Count;
			}
		}
	}
}
