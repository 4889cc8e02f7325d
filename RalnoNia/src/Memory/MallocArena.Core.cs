/*
 * The allocating half of MallocArena. Allocations under StandaloneVirtualAlloc_Threshold are cut from
 * 2MB chunks (medium and large ones in separate chunk lists): first from the smallest free section
 * in the chunk's free tree that fits, else from the chunk's head. Larger ones get their own block
 * with a StandaloneVirtualAllocHeader in front. The arena's InternalData lives in its own first
 * chunk, so Dispose, which frees every chunk, is handed a copy of it.
 */
using System.Runtime.InteropServices;
using RalnoNia.Debugging;
using RalnoNia.Internal;

namespace RalnoNia.Memory;

public unsafe partial struct MallocArena
{
    /// <summary>
    /// The arena must allocate its own InternalData before that data exists. A temporary copy on
    /// the stack serves the first Malloc, and its contents are then copied into the memory that
    /// call returned.
    /// </summary>
    public static MallocArena Create(string name, AllocationContextCreationFlags flags)
    {
        var data = new InternalData { CreationFlags = flags };
        var temp = new MallocArena { DataPtr = &data };
        var ptr = (InternalData*)temp.Malloc_NotThreadSafe(sizeof(InternalData), out _);
        *ptr = data;
        // The first chunk was created against the stack copy's MediumAllocChunks, so its ChunkList
        // still points at the stack. This line points it at the list inside the copied data
        // instead.
        ptr->MediumAllocChunks.First->ChunkList = &ptr->MediumAllocChunks;
        var arena = new MallocArena { DataPtr = ptr };
        // The name's chars are copied into arena memory, so ArenaName stays readable for as long
        // as the arena lives, whatever happens to the string passed in.
        var nameChars = (char*)arena.Malloc_NotThreadSafe(name.Length * sizeof(char), out _);
        name.AsSpan().CopyTo(new Span<char>(nameChars, name.Length));
        ptr->ArenaName = new View<char>(nameChars, name.Length);
        return arena;
    }

    /// <summary>
    /// The medium chunks are freed last because InternalData itself lives in one of them (see
    /// Create); every earlier step still reads DataPtr.
    /// </summary>
    public void Dispose()
    {
        InternalData.FreeChunks(ref DataPtr->LargeAllocChunks);
        for (var alloc = DataPtr->VirtualAllocs.First; alloc != null;)
        {
            var next = alloc->NextAlloc;
            NativeMemory.Free(alloc->VirtualAllocPtr);
            alloc = next;
        }

        InternalData.AllocationDebugStore.Clear(&DataPtr->DebugInfo);
        InternalData.FreeChunks(ref DataPtr->MediumAllocChunks);
    }

    public byte* Malloc_NotThreadSafe(long amount, out long amountAllocated)
    {
        byte* result;
        var type = InternalData.AllocationType.ChunkAllocation;
        // A standalone block carries its own header and is linked into VirtualAllocs, so Dispose
        // can free it even if Free is never called.
        if (amount > StandaloneVirtualAlloc_Threshold)
        {
            type = InternalData.AllocationType.StandaloneVirtual;
            // The total is rounded up to a multiple of 8, so its low bits are zero and the
            // allocation type can be ORed into them in AllocHeaderData.
            var total = InternalData.AlignUp(sizeof(InternalData.StandaloneVirtualAllocHeader) + amount, 8);
            var block = (byte*)NativeMemory.Alloc((nuint)total);
            var header = (InternalData.StandaloneVirtualAllocHeader*)block;
            *header = new InternalData.StandaloneVirtualAllocHeader
            {
                VirtualAllocPtr = block,
                ThisPtr = header,
                AllocHeaderData = total | (long)type,
            };
            DataPtr->VirtualAllocs.Add(header);
            result = block + sizeof(InternalData.StandaloneVirtualAllocHeader);
            amountAllocated = total - sizeof(InternalData.StandaloneVirtualAllocHeader);
        }
        else
        {
            // Requests below MediumAlloc_Threshold use the medium chunks, and larger ones the
            // large chunks. The section size adds the header, is raised to that list's smallest
            // free section, then is aligned to 8.
            var list = amount < MediumAlloc_Threshold ? &DataPtr->MediumAllocChunks : &DataPtr->LargeAllocChunks;
            var smallest = amount < MediumAlloc_Threshold ? MediumAlloc_SmallestFreeSection : LargeAlloc_SmallestFreeSection;
            var sectionSize = (int)InternalData.AlignUp(Math.Max(amount + sizeof(InternalData.ChunkAllocHeader), smallest), 8);
            result = null;
            // Chunks are tried in list order, and the loop stops at the first one that can serve
            // the section.
            for (var chunk = list->First; chunk != null && result == null; chunk = chunk->NextChunk)
            {
                result = InternalData.TryAllocInChunk(chunk, sectionSize, smallest);
            }

            if (result == null)
            {
                // No existing chunk had room, so a fresh chunk is added to the same list and the
                // section is cut from it.
                var chunk = InternalData.CreateChunk(list);
                result = InternalData.TryAllocInChunk(chunk, sectionSize, smallest);
            }

            // The size is read back from the header because TryAllocInChunk may hand out a whole
            // free section that is larger than asked for.
            amountAllocated = ((InternalData.ChunkAllocHeader*)(result - sizeof(InternalData.ChunkAllocHeader)))->AllocSizeIncludingHeader -
                              sizeof(InternalData.ChunkAllocHeader);
        }

        // In debug mode each allocation is recorded under its user pointer. A stack trace is
        // captured only if CaptureStackTraces is also set.
        if ((DataPtr->CreationFlags & AllocationContextCreationFlags.EnableDebugMode) != 0)
        {
            var stackTrace = (DataPtr->CreationFlags & AllocationContextCreationFlags.CaptureStackTraces) != 0
                ? Environment.StackTrace.AsSpan()
                : ReadOnlySpan<char>.Empty;
            var info = InternalData.CreateBaseAllocDebugInfo(result, result, amount, amountAllocated, amountAllocated, type, stackTrace);
            InternalData.AllocationDebugStore.Add(&DataPtr->DebugInfo, info, stackTrace);
        }

        return result;
    }

    public void Free_NotThreadSafe(byte* ptr)
    {
        if (ptr == null)
        {
            return;
        }

        if ((DataPtr->CreationFlags & AllocationContextCreationFlags.EnableDebugMode) != 0)
        {
            InternalData.AllocationDebugStore.Remove(&DataPtr->DebugInfo, ptr);
        }

        // The type is read from the uint two uints before the pointer, so both header kinds must
        // keep their header data at that offset.
        var type = (InternalData.AllocationType)(*(uint*)(ptr - sizeof(uint) * 2) & InternalData.HeaderData_AllocationType_Mask);
        if (type == InternalData.AllocationType.ChunkAllocation)
        {
            if (!InternalData.ReadAndValidateChunkHeader(ptr, out var header, out var chunk))
            {
                PgDebug.Panic("Invalid chunk allocation header");
                return;
            }

            InternalData.FreeSection(chunk, (byte*)header, header->AllocSizeIncludingHeader);
            // Once every byte of the chunk is free, the chunk returns to its untouched state: the
            // free tree is dropped and the head moves back to Start.
            if (chunk->FreeBytes == chunk->End - chunk->Start)
            {
                chunk->FreeTree = default;
                chunk->CurrentHead = chunk->Start;
                chunk->LargestFreeSection = chunk->BytesFromHeadToEnd();
                // An empty chunk goes back to the system only if its list holds another empty
                // chunk, so one empty chunk per list stays ready for reuse.
                if (InternalData.AnotherEmptyChunkExistsIn(chunk->ChunkList, chunk))
                {
                    chunk->ChunkList->Remove(chunk);
                    NativeMemory.AlignedFree(chunk);
                }
            }

            return;
        }

        if (!InternalData.ReadAndValidateVirtualAllocHeader(ptr, out var virtualHeader))
        {
            PgDebug.Panic("Invalid virtual allocation header");
            return;
        }

        DataPtr->VirtualAllocs.Remove(virtualHeader);
        NativeMemory.Free(virtualHeader->VirtualAllocPtr);
    }

    public partial struct InternalData
    {
        /// <summary>
        /// The alignment must be a power of two. AlignUp(13, 8) gives (13 + 7) &amp; ~7 = 16, and
        /// AlignUp(16, 8) stays 16.
        /// </summary>
        public static long AlignUp(long value, long alignment) => (value + alignment - 1) & ~(alignment - 1);

        public static Chunk* CreateChunk(ChunkList* list)
        {
            // Each chunk is ChunkSize bytes aligned to 4096, with the Chunk header at its start.
            // Usable memory runs from Start, just after the header rounded up to 8, to End.
            var chunk = (Chunk*)NativeMemory.AlignedAlloc(ChunkSize, 4096);
            *chunk = default;
            chunk->ThisPtr = chunk;
            chunk->ChunkList = list;
            chunk->Start = (byte*)chunk + AlignUp(sizeof(Chunk), 8);
            chunk->CurrentHead = chunk->Start;
            chunk->End = (byte*)chunk + ChunkSize;
            chunk->FreeBytes = (int)(chunk->End - chunk->Start);
            chunk->LargestFreeSection = chunk->FreeBytes;
            list->Add(chunk);
            return chunk;
        }

        public static void FreeChunks(ref ChunkList list)
        {
            for (var chunk = list.First; chunk != null;)
            {
                // The next pointer is read before the chunk is freed, because it lives inside the
                // chunk.
                var next = chunk->NextChunk;
                NativeMemory.AlignedFree(chunk);
                chunk = next;
            }

            list = default;
        }

        public static byte* TryAllocInChunk(Chunk* chunk, int sectionSize, int smallestFreeSection)
        {
            // LargestFreeSection lets a chunk that cannot fit the section be skipped without
            // searching its tree.
            if (chunk->LargestFreeSection < sectionSize)
            {
                return null;
            }

            // the smallest free section that still fits
            RedBlackTree<FreeHeader>.Node* best = null;
            // This is a best-fit search. A node that fits becomes the candidate and the search
            // goes left to look for a smaller one that still fits. For example, with free sections
            // of 64, 128 and 256 and a need of 100, the result is 128.
            for (var node = chunk->FreeTree.Root; node != null;)
            {
                if (node->Value.SectionSize >= sectionSize)
                {
                    best = node;
                    node = node->Left;
                }
                else
                {
                    node = node->Right;
                }
            }

            byte* section;
            if (best != null)
            {
                RedBlackTree<FreeHeader>.RemoveNode(&chunk->FreeTree, best);
                // A free section's tree node is stored in the section's own memory, so the node's
                // address is the section's address.
                section = (byte*)best;
                var rest = best->Value.SectionSize - sectionSize;
                // The leftover tail becomes a new free section only if it is at least the smallest
                // size. For example, taking 160 from 256 leaves 96, which is kept when the
                // smallest is 64. When the smallest is 128, the whole 256 is handed out instead,
                // leaving no unusable sliver.
                if (rest >= smallestFreeSection)
                {
                    AddFreeSection(chunk, section + sectionSize, rest);
                }
                else
                {
                    sectionSize = best->Value.SectionSize;
                }
            }
            else if (chunk->BytesFromHeadToEnd() >= sectionSize)
            {
                section = chunk->CurrentHead;
                chunk->CurrentHead += sectionSize;
            }
            else
            {
                return null;
            }

            // FreeBytes drops by the size actually handed out, which may be the whole free
            // section.
            chunk->FreeBytes -= sectionSize;
            chunk->UpdateLargestFreeSection();
            return InitHeaderAndReturnResult(section, sectionSize, chunk);
        }

        public static void AddFreeSection(Chunk* chunk, byte* section, int sectionSize)
        {
            // The tree node is written into the freed memory itself, so every free section must be
            // at least as large as a node.
            var node = (RedBlackTree<FreeHeader>.Node*)section;
            RedBlackTree<FreeHeader>.Init(node, new FreeHeader { Node = node, SectionSize = sectionSize });
            RedBlackTree<FreeHeader>.AddNodeToTree(&chunk->FreeTree, node);
        }

        public static void FreeSection(Chunk* chunk, byte* section, int sectionSize)
        {
            // A section that ends at the head is given back by moving the head down, not by adding
            // a tree entry.
            if (section + sectionSize == chunk->CurrentHead)
            {
                chunk->CurrentHead = section;
            }
            else
            {
                AddFreeSection(chunk, section, sectionSize);
            }

            chunk->FreeBytes += sectionSize;
            chunk->UpdateLargestFreeSection();
        }

        public static bool TryReallocChunkAllocInPlace(MallocArena arena, Chunk* chunk, ChunkAllocHeader* header, byte* ptr,
            long amount, bool zeroNewMemory, out long amountAllocated)
        {
            var oldSize = header->AllocSizeIncludingHeader;
            var newSize = AlignUp(amount + sizeof(ChunkAllocHeader), 8);
            // Shrinking or keeping the size reuses the section unchanged; no memory goes back to
            // the chunk.
            if (newSize <= oldSize)
            {
                amountAllocated = oldSize - sizeof(ChunkAllocHeader);
                return true;
            }

            // the last section of a chunk grows into the chunk's untouched tail
            var section = (byte*)header;
            // Growing in place works only for the section that ends at CurrentHead, and only while
            // the new end stays within the chunk.
            if (amount < StandaloneVirtualAlloc_Threshold && section + oldSize == chunk->CurrentHead &&
                section + newSize <= chunk->End)
            {
                chunk->CurrentHead = section + newSize;
                chunk->FreeBytes -= (int)(newSize - oldSize);
                header->AllocSizeIncludingHeader = (int)newSize;
                chunk->UpdateLargestFreeSection();
                if (zeroNewMemory)
                {
                    UnsafeUtils.ZeroGeneric(section + oldSize, newSize - oldSize);
                }

                amountAllocated = newSize - sizeof(ChunkAllocHeader);
                // The debug record keeps its user pointer but takes on the new sizes, since the
                // memory did not move.
                if ((arena.DataPtr->CreationFlags & AllocationContextCreationFlags.EnableDebugMode) != 0)
                {
                    var node = AllocationDebugStore.FindNode(&arena.DataPtr->DebugInfo, ptr);
                    if (node != null)
                    {
                        var info = node->Value.Info;
                        info.RequestedSize = amount;
                        info.UserSize = info.ActualSize = amountAllocated;
                        AllocationDebugStore.UpdateInPlaceRealloc(&arena.DataPtr->DebugInfo, info, ReadOnlySpan<char>.Empty);
                    }
                }

                return true;
            }

            amountAllocated = 0;
            return false;
        }

        public partial struct ChunkList
        {
            public long GetVirtualMemory()
            {
                long count = 0;
                for (var chunk = First; chunk != null; chunk = chunk->NextChunk)
                {
                    // Each chunk counts as a full ChunkSize, whatever part of it is in use.
                    count += ChunkSize;
                }

                return count;
            }

            public long GetFreeMemoryBlockCount()
            {
                long count = 0;
                for (var chunk = First; chunk != null; chunk = chunk->NextChunk)
                {
                    count += chunk->GetFreeSlotsCount();
                }

                return count;
            }
        }

        public partial struct AllocationDebugStore
        {
            // Debug entries are kept apart from the arena's own chunks, so they never show up as
            // allocations of the arena they describe.
            public static void Add(AllocationDebugStore* store, AllocationDebugInfo info, ReadOnlySpan<char> stackTrace)
            {
                // Debug nodes and trace copies come from NativeMemory. The trace is copied because
                // the span passed in may not outlive this call.
                var node = (RedBlackTree<AllocationDebugEntry>.Node*)NativeMemory.AllocZeroed((nuint)sizeof(RedBlackTree<AllocationDebugEntry>.Node));
                if (!stackTrace.IsEmpty)
                {
                    var chars = (char*)NativeMemory.Alloc((nuint)(stackTrace.Length * sizeof(char)));
                    stackTrace.CopyTo(new Span<char>(chars, stackTrace.Length));
                    info.StackTrace = new View<char>(chars, stackTrace.Length);
                }

                var entry = new AllocationDebugEntry
                {
                    Header = new DebugAllocationBlockHeader { BlockPtr = (byte*)node, BlockSize = sizeof(RedBlackTree<AllocationDebugEntry>.Node) },
                    Info = info,
                };
                RedBlackTree<AllocationDebugEntry>.Init(node, entry);
                RedBlackTree<AllocationDebugEntry>.AddNodeToTree(&store->AllocationsByUserPtr, node);
                // DebugMemoryUsed counts the node plus the trace's chars, and Remove subtracts
                // exactly the same amount.
                store->DebugMemoryUsed += sizeof(RedBlackTree<AllocationDebugEntry>.Node) + info.StackTrace.Count * sizeof(char);
            }

            public static void Remove(AllocationDebugStore* store, byte* userPtr)
            {
                var node = FindNode(store, userPtr);
                if (node == null)
                {
                    return;
                }

                RedBlackTree<AllocationDebugEntry>.RemoveNode(&store->AllocationsByUserPtr, node);
                store->DebugMemoryUsed -= sizeof(RedBlackTree<AllocationDebugEntry>.Node) + node->Value.Info.StackTrace.Count * sizeof(char);
                NativeMemory.Free(node->Value.Info.StackTrace.Ptr);
                NativeMemory.Free(node);
            }

            public static void Clear(AllocationDebugStore* store)
            {
                // Each pass removes the current root by looking it up through its own user
                // pointer, until the tree is empty.
                while (store->AllocationsByUserPtr.Root != null)
                {
                    Remove(store, store->AllocationsByUserPtr.Root->Value.Info.UserAllocPtr);
                }
            }

            public static DebugSlabBucket* GetBucket(AllocationDebugStore* store, int bucketIndex)
            {
                // Indices 0 to 5 select the buckets from 256 to 8192. Any other index, negative
                // ones included, gives Bucket16384.
                switch (bucketIndex)
                {
                    case 0: return &store->Bucket256;
                    case 1: return &store->Bucket512;
                    case 2: return &store->Bucket1024;
                    case 3: return &store->Bucket2048;
                    case 4: return &store->Bucket4096;
                    case 5: return &store->Bucket8192;
                    default: return &store->Bucket16384;
                }
            }
        }
    }
}
