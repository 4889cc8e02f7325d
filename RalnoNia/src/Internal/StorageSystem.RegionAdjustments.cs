/*
 * The data half of StorageSystem. A storage list that grows or shrinks in a pass schedules an
 * adjustment of its entry in the scope's storage region (its new bytes wait in the scratch arena);
 * at the end of the pass the scope's region is written again with every adjusted entry at its new
 * size, so the entries after it move along and are read back in order in the next pass.
 */
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public partial struct StorageSystem
{
	public RegionAllocator RegionAllocator;

	public unsafe struct RegionAdjustment
	{
		/// <summary>The entry's size with its footer before the adjustment.</summary>
		public uint OldSize;
		public uint NewSize;
		public RegionAllocator.Region* Region;
		/// <summary>The entry's offset in its region.</summary>
		public long RegionPosition;
		/// <summary>The entry's new bytes, or null when it shrinks in place.</summary>
		public byte* NewDataPtr;
	}

	static unsafe void EndPass(Gui gui)
	{
		var enumerator = gui.InternalData.DataScopeSystem.ScopeNodeAllocator.GetEnumerator();
		while (enumerator.MoveNext())
		{
			var scope = &enumerator.Current->Value;
			if (scope->ScheduledStorageAdjustments.First != null)
			{
				gui.InternalData.StorageSystem.ApplyAdjustments(gui, scope);
			}
		}
	}

	/// <summary>The bytes of a region of the chain that hold data; a chain drops what its first region held past its position.</summary>
	static unsafe long UsedBytes(RegionAllocator.Region* region, RegionAllocator.Region* first) =>
		region == first && first->NextRegion == null ? Math.Max(region->Position, region->PositionLastPass) : region->Position;

	unsafe void ApplyAdjustments(Gui gui, DataScope* scope)
	{
		ref var adjustments = ref scope->ScheduledStorageAdjustments;
		var first = scope->StorageAllocatorRegion;
		if (first != null)
		{
			long total = 0;
			for (var r = first; r != null; r = r->NextRegion)
			{
				total += UsedBytes(r, first);
			}

			var it = adjustments.GetEnumerator();
			while (it.MoveNext())
			{
				total += (long)it.Current->NewSize - it.Current->OldSize;
			}

			var scratch = gui.InternalData.ScratchArena;
			var pos = scratch.GetPos();
			var output = scratch.Push(total);
			long written = 0;
			var node = adjustments.First;
			for (var r = first; r != null; r = r->NextRegion)
			{
				var used = UsedBytes(r, first);
				long cursor = 0;
				for (; node != null && node->Value.Region == r; node = node->Next)
				{
					ref var adjustment = ref node->Value;
					if (adjustment.RegionPosition < cursor || adjustment.RegionPosition + adjustment.OldSize > used)
					{
						continue;
					}

					UnsafeUtils.CopyBlockUnaligned(output + written, r->MemoryPtr + cursor, adjustment.RegionPosition - cursor);
					written += adjustment.RegionPosition - cursor;
					var entry = output + written;
					if (adjustment.NewDataPtr != null)
					{
						UnsafeUtils.CopyBlockUnaligned(entry, adjustment.NewDataPtr, adjustment.NewSize);
					}
					else
					{
						var sizeWithoutFooter = adjustment.NewSize - 8u;
						UnsafeUtils.CopyBlockUnaligned(entry, r->MemoryPtr + adjustment.RegionPosition, sizeWithoutFooter);
						((ValueEntryHeader*)entry)->SetSize(sizeWithoutFooter);
						*(ulong*)(entry + sizeWithoutFooter) = sizeWithoutFooter;
					}

					((Storage.StorageListData*)entry)->ScheduledAdjustment = null;
					written += adjustment.NewSize;
					cursor = adjustment.RegionPosition + adjustment.OldSize;
				}

				UnsafeUtils.CopyBlockUnaligned(output + written, r->MemoryPtr + cursor, used - cursor);
				written += used - cursor;
			}

			RegionAllocator.SetRegionData(first, output, written);
			scratch.SetPos(pos);
		}

		adjustments.First = null;
		adjustments.Last = null;
		adjustments.Count = 0;
	}
}
