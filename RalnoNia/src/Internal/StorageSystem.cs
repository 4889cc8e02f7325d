/*
 * Manages per-scope raw storage on top of a RegionAllocator that hooks into the GUI's pass and
 * dispose events. Every allocation carries an 8-byte footer that records its requested size.
 * Scheduled region adjustments are kept in each scope's list, sorted by sub-region index and then
 * by position.
 */
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public partial struct StorageSystem
{
	public unsafe void Init(Gui gui)
	{
		// New regions are aligned to 1024 bytes and blocks to 128 bytes. New memory is
		// zero-filled, and moved data is copied with the copy callback.
		RegionAllocator = new RegionAllocator(gui, &SetDefaultData, &CopyAndClearPointers, regionAlignment:1024, 
			blockAlignment:128);
		RegionAllocator.PreserveUnusedRegionWatermarks = true;
		gui.InternalData.Events.BeginPass.Add(&BeginPass);
		gui.InternalData.Events.EndPass.Add(&EndPass);
		gui.InternalData.Events.DisposeGui.Add(&Dispose);
	}

	public static void Dispose(Gui gui)
	{
		gui.InternalData.StorageSystem.RegionAllocator.Dispose();
	}

	public static void BeginPass(Gui gui)
	{
		gui.InternalData.StorageSystem.RegionAllocator.BeginPass();
	}

	/// <summary>
	/// Walks back from the tail so the list stays sorted by (SubRegionIndex, RegionPosition). The
	/// new entry goes after the last node that is not greater than it, so equal keys keep their
	/// insertion order. For example, with entries (0,10) and (1,5), adding (1,2) is placed between
	/// them.
	/// </summary>
	public static unsafe ScratchLinkedValueList<RegionAdjustment>.Node* ScheduleStorageAdjustment(DataScope* scope, 
		in RegionAdjustment adjustment)
	{
		var currentNode = scope->ScheduledStorageAdjustments.Last;
		
		// Empty list, add the node
		if (currentNode is null)
		{
			return scope->ScheduledStorageAdjustments.Add(adjustment);
		}
				
		var regionIndex = adjustment.Region->SubRegionIndex;
		
		// Move one item towards the head until we reach the same region OR its at head
		while (currentNode is not null && currentNode->Value.Region->SubRegionIndex > regionIndex)
		{
			currentNode = currentNode->Previous;
		}

		// Move one item towards the head if the offset is larger
		if (currentNode is not null && currentNode->Value.Region->SubRegionIndex == regionIndex)
		{
			while (currentNode is not null && currentNode->Value.Region->SubRegionIndex == regionIndex &&
				currentNode->Value.RegionPosition > adjustment.RegionPosition)
			{
				currentNode = currentNode->Previous;
			}
		}

		// If current node is null, we need to insert at the head of the list
		return currentNode is null ?
			scope->ScheduledStorageAdjustments.InsertBefore(adjustment, scope->ScheduledStorageAdjustments.First) :
			scope->ScheduledStorageAdjustments.InsertAfter(adjustment, currentNode);
	}

	public unsafe byte* GetNextBytes(RegionAllocator.Region* region, long bytesWithoutFooter)
	{
		// Reserves 8 extra bytes. Asking for 24 bytes takes 32, and the value 24 is written at
		// offset 24.
		var bytes = RegionAllocator.GetNextBytes(region, bytesWithoutFooter + 8);
		var footer = (long*)(bytes + bytesWithoutFooter);
		*footer = bytesWithoutFooter;
		return bytes;
	}

	public unsafe RegionAllocator.Region* GetNewRegion()
	{
		return RegionAllocator.GetNewRegion();
	}
	
	public unsafe void FreeRegion(RegionAllocator.Region* region)
	{
		RegionAllocator.FreeRegion(region);
	}
	
	private static unsafe void SetDefaultData(Gui gui, byte* ptr, long bytes)
	{
		// The checked cast throws OverflowException when a block exceeds the int range.
		UnsafeUtils.Zero(ptr, checked((int)bytes));
	}
	
	
	private static unsafe void CopyAndClearPointers(byte* src, byte* dst, long bytes)
	{
		UnsafeUtils.CopyData(src, dst, checked((int)bytes));
	}
}
