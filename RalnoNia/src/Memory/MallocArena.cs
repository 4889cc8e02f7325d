/*
 * A spin-lock-guarded memory arena that hands out blocks either from 2 MB chunks, kept in a medium
 * list and a large list, or from standalone virtual allocations linked in their own list. Every
 * user pointer is preceded by a header whose field just before the pointer carries the allocation
 * kind in its low two bits, so realloc and the validators can route any pointer back to its chunk
 * or virtual header. Each public method claims `Lock` and forwards to a `*_NotThreadSafe`
 * counterpart, and the statistics methods walk the lists under the same lock. Nested types also
 * hold a debug store: a red-black tree of allocation records ordered by user pointer, slab buckets
 * for record storage, and stack-trace trimming that points at the first caller outside the
 * allocator.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.PlatformLayer;

namespace RalnoNia.Memory
{
    //The header for a malloc arena makes this struct 8 bytes. in a 2MB malloc arena this is acceptable
    // ReSharper disable once InconsistentNaming
    public unsafe partial struct MallocArena
    {
        /// <summary>
        /// All arena state lives behind this pointer, so copies of this struct act on one shared
        /// arena and one shared lock.
        /// </summary>
        public InternalData* DataPtr;

        #region Public API (Thread Safe)

        public const int MediumAlloc_Threshold =
            2 * 1024; //if allocation size is under this value, the alloc is sorted into chunk that handles medium  sized alloctions
        public const int StandaloneVirtualAlloc_Threshold = 64 * 1024;//if allocation size is over this value, use virtual alloc instead of chunk allocs
        public static readonly int MediumAlloc_SmallestFreeSection = sizeof(RedBlackTree<InternalData.FreeHeader>.Node) + 4; //any smaller is  just overhead
        /// <summary>
        /// Works out to 2048 plus the 8-byte chunk header, so 2056 bytes.
        /// </summary>
        public static readonly int LargeAlloc_SmallestFreeSection =
            MediumAlloc_Threshold + sizeof(InternalData.ChunkAllocHeader);

        /// <summary>
        /// Marked Conditional, so calls to it compile away unless the VerifyIntegrity symbol is
        /// defined. Only the two chunk lists are walked, not the standalone virtual allocations.
        /// </summary>
        [Conditional("VerifyIntegrity")]
        public void VerifyIntegrity()
        {
            VerifyChunkListIntegrity(ref DataPtr->MediumAllocChunks);
            VerifyChunkListIntegrity(ref DataPtr->LargeAllocChunks);
        }

        /// <summary>
        /// Bytes in use: for each chunk, its usable span minus its free bytes, plus the full
        /// recorded size of each standalone virtual allocation.
        /// </summary>
        public long GetAllocatedMemory()
        {
            DataPtr->Lock.Claim();
            try
            {
                var medium = DataPtr->MediumAllocChunks.GetAllocatedMemory();
                var large = DataPtr->LargeAllocChunks.GetAllocatedMemory();
                var virtualAllocs = DataPtr->VirtualAllocs.GetMemoryUsage();
                var total = medium + large + virtualAllocs;
                return total;
            }
            finally
            {
                DataPtr->Lock.Release();
            }
        }

        /// <summary>
        /// Adds the two chunk lists' virtual sizes to the standalone allocation sizes, taken under
        /// the lock so the lists cannot change during the walk.
        /// </summary>
        public long GetCommittedMemory()
        {
            DataPtr->Lock.Claim();
            try
            {
                var medium = DataPtr->MediumAllocChunks.GetVirtualMemory();
                var large = DataPtr->LargeAllocChunks.GetVirtualMemory();
                var virtualAllocs = DataPtr->VirtualAllocs.GetMemoryUsage();
                var total = medium + large + virtualAllocs;
                return total;
            }
            finally
            {
                DataPtr->Lock.Release();
            }
        }

        /// <summary>
        /// Built from the same three sums as GetCommittedMemory.
        /// </summary>
        public long GetVirtualMemory()
        {
            DataPtr->Lock.Claim();
            try
            {
                var medium = DataPtr->MediumAllocChunks.GetVirtualMemory();
                var large = DataPtr->LargeAllocChunks.GetVirtualMemory();
                var virtualAllocs = DataPtr->VirtualAllocs.GetMemoryUsage();
                var total = medium + large + virtualAllocs;
                return total;
            }
            finally
            {
                DataPtr->Lock.Release();
            }
        }

        /// <summary>
        /// Only chunk free space counts here; standalone virtual allocations keep no free space, so
        /// they add nothing.
        /// </summary>
        public long GetFreeMemory()
        {
            DataPtr->Lock.Claim();
            try
            {
                var medium = DataPtr->MediumAllocChunks.GetFreeMemory();
                var large = DataPtr->LargeAllocChunks.GetFreeMemory();
                var total = medium + large;
                return total;
            }
            finally
            {
                DataPtr->Lock.Release();
            }
        }

        /// <summary>
        /// Counts free blocks across both chunk lists under the lock; standalone allocations have
        /// no free blocks.
        /// </summary>
        public long GetFreeMemoryBlockCount()
        {
            DataPtr->Lock.Claim();
            try
            {
                var medium = DataPtr->MediumAllocChunks.GetFreeMemoryBlockCount();
                var large = DataPtr->LargeAllocChunks.GetFreeMemoryBlockCount();
                var total = medium + large;
                return total;
            }
            finally
            {
                DataPtr->Lock.Release();
            }
        }

        /// <summary>
        /// Zeroes the whole granted size (amountAllocated), which may be larger than the requested
        /// amount. This runs after Malloc has released the lock, because the block now belongs only
        /// to the caller.
        /// </summary>
        public byte* MallocZeroed(long amount, out long amountAllocated)
        {
            var ptr = Malloc(amount, out amountAllocated);
            UnsafeUtils.ZeroGeneric(ptr, amountAllocated);
            return ptr;
        }

        public byte* Malloc(long amount, out long amountAllocated)
        {
            DataPtr->Lock.Claim();
            try
            {
                return Malloc_NotThreadSafe(amount, out amountAllocated);
            }
            finally
            {
                DataPtr->Lock.Release();
            }
        }

        /// <summary>
        /// Locked wrapper that leaves any newly exposed bytes uninitialised; ReallocZeroed differs
        /// only in passing true.
        /// </summary>
        public byte* Realloc(byte* ptr, long amount, out long amountAllocated)
        {
            DataPtr->Lock.Claim();
            try
            {
                return Realloc_NotThreadSafe(ptr, amount, out amountAllocated, false);
            }
            finally
            {
                DataPtr->Lock.Release();
            }
        }

        public byte* ReallocZeroed(byte* ptr, long amount, out long amountAllocated)
        {
            DataPtr->Lock.Claim();
            try
            {
                return Realloc_NotThreadSafe(ptr, amount, out amountAllocated, true);
            }
            finally
            {
                DataPtr->Lock.Release();
            }
        }

        /// <summary>
        /// The caller must already hold Lock. It first tries to grow or shrink a chunk allocation
        /// in place; otherwise it mallocs a new block, copies the smaller of the old user size and
        /// the new request, frees the old block, and optionally zeroes the rest. On an unreadable
        /// header it panics and returns null with amountAllocated set to 0.
        /// </summary>
        public byte* Realloc_NotThreadSafe(byte* ptr, long amount, out long amountAllocated, bool zeroNewMemory)
        {
            // The eight bytes before the user pointer are the whole chunk header, and for
            // standalone allocations they are the header's trailing AllocHeaderData field. Either
            // way the uint read here carries the allocation type in bits 0–1.
            var allocHeaderDataPtr = (uint*)(ptr - sizeof(uint) * 2);

            //determine the type of the alloc
            var allocationType = (InternalData.AllocationType)((*allocHeaderDataPtr) & InternalData.HeaderData_AllocationType_Mask);
            long oldUserSize;
            switch (allocationType)
            {
                case InternalData.AllocationType.ChunkAllocation: //malloc arena alloc
                    if (InternalData.ReadAndValidateChunkHeader(ptr, out var header, out var chunk))
                    {
                        // On success the pointer is unchanged and no copying happens. Whether a
                        // block can be resized in place depends on its neighbours, which is
                        // decided in TryReallocChunkAllocInPlace.
                        if (InternalData.TryReallocChunkAllocInPlace(this, chunk, header, ptr, amount,
                                zeroNewMemory, out amountAllocated))
                        {
                            return ptr;
                        }

                        // The stored size includes the 8-byte header, so a block recorded as 72
                        // bytes gives an old user size of 64.
                        oldUserSize = (header->AllocSizeIncludingHeader & ~InternalData.HeaderData_AllocationType_Mask) -
                                      sizeof(InternalData.ChunkAllocHeader);
                        break;
                    }

                    PgDebug.Panic("Invalid chunk allocation header");
                    amountAllocated = 0;
                    return null;
                // The two bounds-check kinds use the same standalone header layout as plain
                // virtual allocations, so they share one validation and one size formula.
                case InternalData.AllocationType.BoundsCheck_Over:
                case InternalData.AllocationType.BoundsCheck_Under:
                case InternalData.AllocationType.StandaloneVirtual: //virtual alloc
                    if (InternalData.ReadAndValidateVirtualAllocHeader(ptr, out var virtualAllocHeader))
                    {
                        // AllocHeaderData holds the total size with the type in its low bits. For
                        // example, a value of 4136 with type 1 (4137 stored) and a 40-byte header
                        // on a 64-bit build gives a user size of 4096.
                        oldUserSize = (virtualAllocHeader->AllocHeaderData & ~(long)InternalData.HeaderData_AllocationType_Mask) -
                                      sizeof(InternalData.StandaloneVirtualAllocHeader);
                        break;
                    }

                    PgDebug.Panic("Invalid bounds checked virtual allocation header");
                    amountAllocated = 0;
                    return null;
                default:
                    PgDebug.Panic("Invalid allocation header");
                    amountAllocated = 0;
                    return null;
            }

            //fallback
            var newAlloc = Malloc_NotThreadSafe(amount, out amountAllocated);
            // Shrinking copies only the new amount, and growing copies the whole old user region.
            // For example, old 64 and new 200 copy 64 bytes.
            var oldMemorySectionCopyAmount = PgMath.Min(oldUserSize, amount);
            UnsafeUtils.CopyBlockUnaligned(newAlloc, ptr, oldMemorySectionCopyAmount);
            Free_NotThreadSafe(ptr);

            // Only the tail past the copied bytes is zeroed. For example, with 64 bytes copied and
            // 208 granted, bytes 64 through 207 are cleared.
            if (zeroNewMemory && amountAllocated > oldMemorySectionCopyAmount)
            {
                var zeroStart = newAlloc + oldMemorySectionCopyAmount;
                var zeroCount = (newAlloc + amountAllocated - zeroStart) / sizeof(byte);
                UnsafeUtils.ZeroGeneric(zeroStart, zeroCount);
            }

            return newAlloc;
        }

        public void Free(byte* ptr)
        {
            DataPtr->Lock.Claim();
            try
            {
                Free_NotThreadSafe(ptr);
            }
            finally
            {
                DataPtr->Lock.Release();
            }
        }

        /// <summary>
        /// Follows NextChunk from First until null, checking each chunk in turn.
        /// </summary>
        internal static void VerifyChunkListIntegrity(ref InternalData.ChunkList list)
        {
            for (var chunk = list.First; chunk != null; chunk = chunk->NextChunk)
            {
                VerifyChunkIntegrity(chunk);
            }
        }

        internal static void VerifyChunkIntegrity(InternalData.Chunk* chunk)
        {
            var largestFreeSection = chunk->GetLargestFreeSection();

            var total = GetFreeTreeBlockSizeTotal(chunk->FreeTree.Root);
            total += chunk->BytesFromHeadToEnd();
        }

        /// <summary>
        /// Recursively sums SectionSize over every node in a chunk's free tree; an empty tree gives
        /// 0. The recursion depth is the tree height.
        /// </summary>
        internal static long GetFreeTreeBlockSizeTotal(RedBlackTree<InternalData.FreeHeader>.Node* node)
        {
            if (node == null)
            {
                return 0;
            }

            return node->Value.SectionSize + GetFreeTreeBlockSizeTotal(node->Left) + GetFreeTreeBlockSizeTotal(node->Right);
        }
        #endregion

        public partial struct InternalData
        {
            /// <summary>
            /// Chunk-relative header offsets are stored in a uint, and a 2 MB chunk keeps every
            /// offset far below that limit.
            /// </summary>
            public const int ChunkSize = 2 * 1024 * 1024;
            /// <summary>
            /// Two bits cover the four AllocationType values. Chunk offsets and sizes stored
            /// alongside the type must therefore have their low two bits clear.
            /// </summary>
            public const uint HeaderData_AllocationType_Mask = 0b11u;
            public const float MaxExtraMemoryProportion = 1.2f;
            
            public ChunkList MediumAllocChunks;
            public ChunkList LargeAllocChunks;
            public VirtualAllocList VirtualAllocs;
            /// <summary>
            /// Every public entry point on MallocArena claims this lock; the `*_NotThreadSafe`
            /// methods assume it is already held.
            /// </summary>
            public SimpleSpinLock Lock;
            public AllocationContextCreationFlags CreationFlags;
            public AllocationDebugStore DebugInfo;
            public View<char> ArenaName;

            /// <summary>
            /// Builds a debug record with empty StackTrace text; only the offsets into the given
            /// trace are computed here. Those offsets index into this exact span, so any trace text
            /// later stored in StackTrace must be the same text for ExtractStackTraceDetails to
            /// slice correctly.
            /// </summary>
            public static AllocationDebugInfo CreateBaseAllocDebugInfo(
                byte* userPtr,
                byte* actualPtr,
                long requestedSize,
                long userSize,
                long actualSize,
                AllocationType type,
                ReadOnlySpan<char> stackTrace)
            {
                var info = new AllocationDebugInfo
                {
                    UserAllocPtr = userPtr,
                    ActualAllocPtr = actualPtr,
                    RequestedSize = requestedSize,
                    UserSize = userSize,
                    ActualSize = actualSize,
                    Type = type,
                    CreationTimeUtc = DateTime.UtcNow,
                    ChunkPtr = null,
                    VirtualAllocHeaderPtr = null,
                    StackTrace = default,
                };
                ExtractStackTraceOffsets(
                    stackTrace,
                    out info.StackTraceRelevantOffset,
                    out info.StackTraceRelevantLineStart,
                    out info.StackTraceRelevantLineLength);
                return info;
            }

            /// <summary>
            /// Walks the trace line by line, skipping frames from the allocator, the platform layer
            /// and System.Environment. At the first other frame it records where the last skipped
            /// frame began, plus the file-name part of the current line. If no such frame exists,
            /// or that line has no directory separator, all three outputs stay 0.
            /// </summary>
            public static void ExtractStackTraceOffsets(
                ReadOnlySpan<char> stackTrace,
                out int relevantOffset,
                out int lineStart,
                out int lineLength)
            {
                relevantOffset = 0;
                lineStart = 0;
                lineLength = 0;

                if (stackTrace.IsEmpty)
                {
                    return;
                }

                ReadOnlySpan<char> trace = stackTrace;
                // Lines are split only on "\r\n"; a trace using bare "\n" is treated as a single
                // line.
                var newLine = "\r\n".AsSpan();
                var lastInternalTraceLineStart = 0;
                var relativeOffset = 0;
                // The loop ends when relativeOffset passes the end, which the skip branch forces
                // by setting trace.Length + 1 once no newline remains.
                while (relativeOffset <= trace.Length)
                {
                    var newLineSuffixOffset = trace[relativeOffset..].IndexOf(newLine);
                    var lineSectionStart = relativeOffset;
                    var lineSectionEnd = newLineSuffixOffset < 0 ? trace.Length : relativeOffset + newLineSuffixOffset;

                    var line = trace[lineSectionStart..lineSectionEnd];
                    // Trimming leaves the frame's qualified name at the start, so the namespace
                    // checks below can use a plain StartsWith.
                    var trimmedLine = line.TrimStart().TrimStart("at".AsSpan()).TrimStart();
                    if (trimmedLine.StartsWith("RalnoNia.Memory") ||
                        trimmedLine.StartsWith("RalnoNia.PlatformLayer") ||
                        trimmedLine.StartsWith("System.Environment"))
                    {
                        lastInternalTraceLineStart = lineSectionStart;
                        relativeOffset = newLineSuffixOffset < 0 ? trace.Length + 1 : lineSectionEnd + newLine.Length;
                        continue;
                    }

                    var lineSeparatorOffset = line.LastIndexOf(Path.DirectorySeparatorChar);
                    if (lineSeparatorOffset == -1)
                    {
                        return;
                    }

                    // Converts the line-relative index into an offset within the whole trace,
                    // moving one character past the separator.
                    lineSeparatorOffset = lineSectionStart + lineSeparatorOffset + 1;
                    if (lineSeparatorOffset >= trace.Length)
                    {
                        return;
                    }

                    // relevantOffset points at the last allocator frame, not at the caller, so the
                    // shortened trace keeps one internal line of context.
                    relevantOffset = lastInternalTraceLineStart;
                    lineStart = lineSeparatorOffset;
                    lineLength = lineSectionEnd - lineSeparatorOffset;
                    return;
                }
            }
            

            /// <summary>
            /// Writes the 8-byte header at the start of a free section and returns the user pointer
            /// just past it. For example, a section at chunk base plus 0x400 with size 72 stores
            /// offset 0x400 (type bits 0) and size 72, and returns base plus 0x408.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
            public static byte* InitHeaderAndReturnResult(byte* ptr, int sectionSize, Chunk* chunk)
            {
                var containingChunkOffset = (uint)(long)(ptr - (byte*)chunk);
                var header = (ChunkAllocHeader*)ptr;
                header->ChunkOffsetAndAllocationType = containingChunkOffset | (uint)AllocationType.ChunkAllocation;
                header->AllocSizeIncludingHeader = sectionSize;
                return ptr + sizeof(ChunkAllocHeader);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
            public static bool ReadAndValidateChunkHeader(byte* ptr, out ChunkAllocHeader* header, out Chunk* chunk)
            {
                // This matches the `ptr - 8` read in Realloc_NotThreadSafe; the static constructor
                // of ChunkAllocHeader checks that the header really is 8 bytes.
                header = (ChunkAllocHeader*)(ptr - sizeof(uint) * 2);
                var containingChunkOffset = header->ChunkOffsetAndAllocationType &
                                            ~InternalData.HeaderData_AllocationType_Mask;
                // Subtracting the stored offset from the header address lands on the Chunk struct
                // at the start of the chunk's memory.
                chunk =
                    (Chunk*)((byte*)header -
                             containingChunkOffset); //move back in memory to get chunk, as the chunk header is at the beginning of the chunk
                // A chunk whose ThisPtr points to itself and whose neighbour links point back to
                // it is taken as real, which guards against a corrupt offset or a pointer that
                // never came from a chunk.
                if (chunk->ThisPtr == chunk &&
                    (chunk->NextChunk == null || chunk->NextChunk->PreviousChunk == chunk) &&
                    (chunk->PreviousChunk == null || chunk->PreviousChunk->NextChunk == chunk)) //for sanity check
                {
                    // Only addresses below CurrentHead have ever been handed out, so a pointer
                    // past the head is rejected.
                    if (chunk->IsInRange(ptr))
                    {
                        return true;
                    }
                }


                return false;
            }

            /// <summary>
            /// A chunk counts as empty when its free bytes equal its whole usable span. The
            /// excluded chunk is skipped so a caller can ask whether some other chunk is already
            /// empty.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static bool AnotherEmptyChunkExistsIn(ChunkList* list, Chunk* exclude)
            {
                for (var chunk = list->First; chunk != null; chunk = chunk->NextChunk)
                {
                    if (chunk == exclude)
                    {
                        continue;
                    }

                    if (chunk->FreeBytes == chunk->End - chunk->Start)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// The standalone header sits immediately before the user pointer. The check accepts it
            /// only if ThisPtr points to itself and both neighbours link back to it.
            /// </summary>
            public static bool ReadAndValidateVirtualAllocHeader(byte* ptr, out StandaloneVirtualAllocHeader* header)
            {
                header =
                    (StandaloneVirtualAllocHeader*)(ptr - sizeof(StandaloneVirtualAllocHeader));

                if (header->ThisPtr != header ||
                    (header->NextAlloc != null && header->NextAlloc->PreviousAlloc != header) ||
                    (header->PreviousAlloc != null && header->PreviousAlloc->NextAlloc != header))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Holds one allocation's user pointer and actual pointer, its sizes, its kind, its
            /// creation time and its trace. The three StackTraceRelevant fields are offsets into
            /// StackTrace.
            /// </summary>
            public struct AllocationDebugInfo
            {
                public byte* UserAllocPtr;
                public byte* ActualAllocPtr;
                public long RequestedSize;
                public long UserSize;
                public long ActualSize;
                public AllocationType Type;
                public DateTime CreationTimeUtc;
                public Chunk* ChunkPtr;
                public StandaloneVirtualAllocHeader* VirtualAllocHeaderPtr;
                public View<char> StackTrace;
                public int StackTraceRelevantOffset;
                public int StackTraceRelevantLineStart;
                public int StackTraceRelevantLineLength;

                /// <summary>
                /// Returns placeholder text when no trace is stored, and leaves line empty unless
                /// the recorded slice fits in the trace. When the relevant offset is in range, the
                /// trace is shortened to start there.
                /// </summary>
                public void ExtractStackTraceDetails(out ReadOnlySpan<char> stackTrace, out ReadOnlySpan<char> line)
                {
                    line = ReadOnlySpan<char>.Empty;
                    if (StackTrace.Ptr == null || StackTrace.Count == 0)
                    {
                        stackTrace = "No stack trace available".AsSpan();
                        return;
                    }

                    stackTrace = StackTrace.AsSpan();
                    if (StackTraceRelevantLineLength > 0 &&
                        StackTraceRelevantLineStart + StackTraceRelevantLineLength <= stackTrace.Length)
                    {
                        line = stackTrace.Slice(StackTraceRelevantLineStart, StackTraceRelevantLineLength);
                    }

                    if (StackTraceRelevantOffset < stackTrace.Length)
                    {
                        stackTrace = stackTrace[StackTraceRelevantOffset..];
                    }
                }
            }

            /// <summary>
            /// Ordering by user pointer as an unsigned number is what lets FindNode search the tree
            /// as an address-keyed binary tree.
            /// </summary>
            public struct AllocationDebugEntry : IComparable<AllocationDebugEntry>
            {
                public DebugAllocationBlockHeader Header;
                public AllocationDebugInfo Info;

                public int CompareTo(AllocationDebugEntry other)
                {
                    return ((nuint)Info.UserAllocPtr).CompareTo((nuint)other.Info.UserAllocPtr);
                }
            }

            public partial struct AllocationDebugStore
            {
                /// <summary>
                /// One bucket per field below, in order from Bucket256 to Bucket16384, matching
                /// indexes 0 through 6 in GetBucketIndex and GetBucketSlotSize.
                /// </summary>
                public const int BucketCount = 7;
                /// <summary>
                /// Equals the slot size of bucket 6, the largest slab slot.
                /// </summary>
                public const int MaxSlabSlotSize = 16 * 1024;
                public const int MaxSlabChunkSize = 64 * 1024;
                public const int TargetSlotsPerChunk = 64;
                
                public RedBlackTree<AllocationDebugEntry> AllocationsByUserPtr;
                public DebugSlabBucket Bucket256;
                public DebugSlabBucket Bucket512;
                public DebugSlabBucket Bucket1024;
                public DebugSlabBucket Bucket2048;
                public DebugSlabBucket Bucket4096;
                public DebugSlabBucket Bucket8192;
                public DebugSlabBucket Bucket16384;
                public long DebugMemoryUsed;

                /// <summary>
                /// Plain binary search down the tree by unsigned address. It returns the exact
                /// match or null, and never walks the whole tree.
                /// </summary>
                public static RedBlackTree<AllocationDebugEntry>.Node* FindNode(
                    AllocationDebugStore* store,
                    byte* userPtr)
                {
                    var node = store->AllocationsByUserPtr.Root;
                    var key = (nuint)userPtr;
                    while (node != null)
                    {
                        var nodeKey = (nuint)node->Value.Info.UserAllocPtr;
                        if (key < nodeKey)
                        {
                            node = node->Left;
                            continue;
                        }

                        if (key > nodeKey)
                        {
                            node = node->Right;
                            continue;
                        }

                        return node;
                    }

                    return null;
                }

                /// <summary>
                /// The old record is removed before the new one is added, so the tree never holds
                /// two entries with the same user pointer.
                /// </summary>
                public static void UpdateInPlaceRealloc(
                    AllocationDebugStore* store,
                    AllocationDebugInfo info,
                    ReadOnlySpan<char> stackTrace)
                {
                    Remove(store, info.UserAllocPtr);
                    Add(store, info, stackTrace);
                }

                public static long GetMemoryUsed(AllocationDebugStore* store)
                {
                    return store->DebugMemoryUsed;
                }

                /// <summary>
                /// The iterator starts before the first entry, so MoveNext must be called before
                /// Current is read.
                /// </summary>
                public static Iterator Iterate(AllocationDebugStore* store)
                {
                    return new Iterator
                    {
                        TreeIterator = store->AllocationsByUserPtr.GetEnumerator(),
                        Current = null,
                    };
                }

                /// <summary>
                /// A SlotSize of 0 marks a bucket that has never been used; once set, the size is
                /// not changed again.
                /// </summary>
                public static void EnsureBucketInitialized(DebugSlabBucket* bucket, int slotSize)
                {
                    if (bucket->SlotSize == 0)
                    {
                        bucket->SlotSize = slotSize;
                    }
                }

                /// <summary>
                /// Appends at the tail; when the bucket is empty the chunk becomes both First and
                /// Last.
                /// </summary>
                public static void AddChunk(DebugSlabBucket* bucket, DebugSlabChunk* chunk)
                {
                    if (bucket->First == null)
                    {
                        bucket->First = chunk;
                        bucket->Last = chunk;
                        return;
                    }

                    chunk->PreviousChunk = bucket->Last;
                    bucket->Last->NextChunk = chunk;
                    bucket->Last = chunk;
                }

                /// <summary>
                /// Unlinks the chunk and moves First or Last when the chunk was at either end.
                /// </summary>
                public static void RemoveChunk(DebugSlabBucket* bucket, DebugSlabChunk* chunk)
                {
                    if (chunk->PreviousChunk != null)
                    {
                        chunk->PreviousChunk->NextChunk = chunk->NextChunk;
                    }
                    else
                    {
                        bucket->First = chunk->NextChunk;
                    }

                    if (chunk->NextChunk != null)
                    {
                        chunk->NextChunk->PreviousChunk = chunk->PreviousChunk;
                    }
                    else
                    {
                        bucket->Last = chunk->PreviousChunk;
                    }
                }

                /// <summary>
                /// Returns true as soon as any chunk other than the excluded one is in the bucket,
                /// so a bucket holding only that chunk gives false.
                /// </summary>
                public static bool AnotherChunkExists(DebugSlabBucket* bucket, DebugSlabChunk* exclude)
                {
                    for (var candidate = bucket->First; candidate != null; candidate = candidate->NextChunk)
                    {
                        if (candidate != exclude)
                        {
                            return true;
                        }
                    }

                    return false;
                }

                [Conditional("VerifyIntegrity")]
                public static void VerifyIntegrity(AllocationDebugStore* store)
                {
                }

                [Conditional("VerifyIntegrity")]
                public static void VerifySlabBucketIntegrity(AllocationDebugStore* store, DebugSlabBucket* bucket, int bucketIndex)
                {
                    var chunk = bucket->First;
                    DebugSlabChunk* last = null;
                    while (chunk != null)
                    {
                        var chunkFreeCount = chunk->FreeCount;
                        var chunkAllocatedCount = chunk->SlotCount - chunk->FreeCount;

                        last = chunk;
                        chunk = chunk->NextChunk;
                    }
                }

                [Conditional("VerifyIntegrity")]
                public static void VerifySlabChunkLinks(AllocationDebugStore* store, DebugSlabChunk* chunk)
                {
                    var bucket = GetBucket(store, chunk->BucketIndex);
                }

                /// <summary>
                /// Checks whether any tree node's own address lies inside the chunk's slot range,
                /// meaning that node's storage lives in that slab chunk. The search stops at the
                /// first hit and gives false for an empty tree.
                /// </summary>
                public static bool TreeContainsNodeInChunk(RedBlackTree<AllocationDebugEntry>.Node* node, DebugSlabChunk* chunk)
                {
                    if (node == null)
                    {
                        return false;
                    }

                    var value = (byte*)node;
                    if (value >= chunk->SlotStart && value < chunk->SlotEnd)
                    {
                        return true;
                    }

                    return TreeContainsNodeInChunk(node->Left, chunk) ||
                           TreeContainsNodeInChunk(node->Right, chunk);
                }

                /// <summary>
                /// Picks the smallest bucket whose slot fits the block. For example, 3000 bytes
                /// goes to index 4 (4096), and anything over 8192 goes to index 6.
                /// </summary>
                public static int GetBucketIndex(long blockSize)
                {
                    if (blockSize <= 256)
                    {
                        return 0;
                    }

                    if (blockSize <= 512)
                    {
                        return 1;
                    }

                    if (blockSize <= 1024)
                    {
                        return 2;
                    }

                    if (blockSize <= 2048)
                    {
                        return 3;
                    }

                    if (blockSize <= 4096)
                    {
                        return 4;
                    }

                    if (blockSize <= 8192)
                    {
                        return 5;
                    }

                    return 6;
                }

                /// <summary>
                /// Inverse of GetBucketIndex: index 3 uses MediumAlloc_Threshold, which is 2048,
                /// and index 6 uses MaxSlabSlotSize, which is 16384. Any other index panics and
                /// returns 0.
                /// </summary>
                public static int GetBucketSlotSize(int bucketIndex)
                {
                    switch (bucketIndex)
                    {
                        case 0:
                            return 256;
                        case 1:
                            return 512;
                        case 2:
                            return 1024;
                        case 3:
                            return MediumAlloc_Threshold;
                        case 4:
                            return 4096;
                        case 5:
                            return 8192;
                        case 6:
                            return MaxSlabSlotSize;
                        default:
                            PgDebug.Panic("Invalid allocation debug slab bucket index.");
                            return 0;
                    }
                }

                /// <summary>
                /// Alignment must be a power of two for the mask to work. For example, AlignUp(100,
                /// 64) gives 128 and AlignUp(128, 64) stays 128.
                /// </summary>
                public static long AlignUp(long value, long alignment)
                {
                    return (value + alignment - 1) & ~(alignment - 1);
                }

                public struct Iterator
                {
                    public RedBlackTree<AllocationDebugEntry>.Iterator
                        TreeIterator;
                    public AllocationDebugInfo* Current;

                    public bool MoveNext()
                    {
                        if (!TreeIterator.MoveNext())
                        {
                            return false;
                        }

                        // Current points at the Info stored inside the tree node rather than at a
                        // copy.
                        Current = &TreeIterator.Node->Value.Info;
                        return true;
                    }
                }

            }

            public partial struct ChunkList
            {
                /// <summary>
                /// Doubly linked through each chunk's PreviousChunk and NextChunk; an empty list
                /// has both ends null.
                /// </summary>
                public Chunk* First;
                public Chunk* Last;

                /// <summary>
                /// Appends at the tail; when the list is empty the chunk becomes both First and
                /// Last.
                /// </summary>
                public void Add(Chunk* chunk)
                {
                    if (First == null)
                    {
                        First = chunk;
                        Last = chunk;
                        return;
                    }

                    chunk->PreviousChunk = Last;
                    Last->NextChunk = chunk;
                    Last = chunk;
                }

                /// <summary>
                /// Unlinks the chunk and moves First or Last when the chunk was at either end.
                /// </summary>
                public void Remove(Chunk* chunk)
                {
                    if (chunk->PreviousChunk != null)
                    {
                        chunk->PreviousChunk->NextChunk = chunk->NextChunk;
                    }
                    else
                    {
                        First = chunk->NextChunk;
                    }

                    if (chunk->NextChunk != null)
                    {
                        chunk->NextChunk->PreviousChunk = chunk->PreviousChunk;
                    }
                    else
                    {
                        Last = chunk->PreviousChunk;
                    }
                }

                /// <summary>
                /// Each chunk adds its usable span minus its free bytes, so space handed out and
                /// later freed does not count.
                /// </summary>
                public long GetAllocatedMemory()
                {
                    long mem = 0;
                    for (var chunk = First; chunk != null; chunk = chunk->NextChunk)
                    {
                        mem += chunk->End - chunk->Start;
                        mem -= chunk->FreeBytes;
                    }

                    return mem;
                }

                public long GetFreeMemory()
                {
                    long count = 0;
                    for (var chunk = First; chunk != null; chunk = chunk->NextChunk)
                    {
                        count += chunk->FreeBytes;
                    }

                    return count;
                }

                /// <summary>
                /// For chunk lists, committed memory is reported as the same number as virtual
                /// memory.
                /// </summary>
                public long GetCommittedMemory()
                {
                    return GetVirtualMemory();
                }
            }

            /// <summary>
            /// Links standalone virtual allocations through their headers, in the same way
            /// ChunkList links chunks.
            /// </summary>
            public struct VirtualAllocList
            {
                public StandaloneVirtualAllocHeader* First;
                public StandaloneVirtualAllocHeader* Last;
                
                public void Add(StandaloneVirtualAllocHeader* header)
                {
                    if (First == null)
                    {
                        First = header;
                        Last = header;
                        return;
                    }

                    header->PreviousAlloc = Last;
                    Last->NextAlloc = header;
                    Last = header;
                }

                public void Remove(StandaloneVirtualAllocHeader* header)
                {
                    if (header->PreviousAlloc != null)
                    {
                        header->PreviousAlloc->NextAlloc = header->NextAlloc;
                    }
                    else
                    {
                        First = header->NextAlloc;
                    }

                    if (header->NextAlloc != null)
                    {
                        header->NextAlloc->PreviousAlloc = header->PreviousAlloc;
                    }
                    else
                    {
                        Last = header->PreviousAlloc;
                    }
                }

                /// <summary>
                /// Sums each header's size with the type bits masked off; header and user bytes are
                /// counted together.
                /// </summary>
                public long GetMemoryUsage()
                {
                    long mem = 0;
                    for (var alloc = First; alloc != null; alloc = alloc->NextAlloc)
                    {
                        mem += alloc->AllocHeaderData & ~(long)InternalData.HeaderData_AllocationType_Mask;
                    }

                    return mem;
                }
            }

            /// <summary>
            /// Bookkeeping placed at the start of each chunk's memory, which is why header offsets
            /// can be subtracted to reach it. Free blocks below CurrentHead are tracked in
            /// FreeTree, while space from CurrentHead to End has never been handed out.
            /// </summary>
            public struct Chunk
            {
                /// <summary>
                /// Set to the struct's own address so ReadAndValidateChunkHeader can tell a real
                /// chunk from arbitrary memory.
                /// </summary>
                public Chunk* ThisPtr;
                public Chunk* PreviousChunk;
                public Chunk* NextChunk;

                /// <summary>
                /// Ordered by section size, so the rightmost node is the largest free block.
                /// </summary>
                public RedBlackTree<FreeHeader> FreeTree;
                public int FreeBytes;
                /// <summary>
                /// A cached value that can go stale; it is refreshed only by
                /// UpdateLargestFreeSection.
                /// </summary>
                public int LargestFreeSection;

                public ChunkList* ChunkList;

                //a pointer to the start of the allocatable memory
                public byte* Start;

                //a pointer to the next free memory
                public byte* CurrentHead;

                //one byte past memory end
                public byte* End;

                /// <summary>
                /// Addresses between CurrentHead and End count as out of range because nothing has
                /// been allocated there yet.
                /// </summary>
                public bool IsInRange(byte* ptr)
                {
                    return ptr >= Start && ptr < CurrentHead;
                }

                public int BytesFromHeadToEnd()
                {
                    return (int)(End - CurrentHead);
                }

                /// <summary>
                /// Follows right children to the largest tree entry and compares it with the
                /// untouched tail. For example, a 500-byte tail and a largest free block of 3000
                /// give 3000; an empty tree gives the tail size.
                /// </summary>
                public int GetLargestFreeSection()
                {
                    var extendedSection = BytesFromHeadToEnd();
                    var freeBlocksLast = FreeTree.Root;
                    var lastFreeBlockSectionSize = 0;
                    while (freeBlocksLast != null)
                    {
                        lastFreeBlockSectionSize = freeBlocksLast->Value.SectionSize;
                        freeBlocksLast = freeBlocksLast->Right;
                    }

                    return PgMath.Max(extendedSection, lastFreeBlockSectionSize);
                }

                public void UpdateLargestFreeSection()
                {
                    LargestFreeSection = GetLargestFreeSection();
                }

                /// <summary>
                /// Counts free blocks in the tree only; the tail after CurrentHead is not counted
                /// as a slot.
                /// </summary>
                public int GetFreeSlotsCount()
                {
                    return FreeTree.Count;
                }
            }

            public struct ChunkAllocHeader
            {
                /// <summary>
                /// The `ptr - sizeof(uint) * 2` reads elsewhere depend on this header being exactly
                /// 8 bytes, so any other size panics.
                /// </summary>
                static ChunkAllocHeader()
                {
                    var size = sizeof(ChunkAllocHeader);
                    if (size != sizeof(ulong))
                    {
                        PgDebug.Panic("AllocHeader size must be equal to ulong");
                    }
                }

                /// <summary>
                /// Holds the header's distance from the chunk start, ORed with the allocation type
                /// in bits 0–1.
                /// </summary>
                public uint ChunkOffsetAndAllocationType;
                public int AllocSizeIncludingHeader;
            }

            /// <summary>
            /// Stored at the start of the free block itself; Node is both the tree node and the
            /// block's address.
            /// </summary>
            public struct FreeHeader : IComparable<FreeHeader>
            {
                public RedBlackTree<FreeHeader>.Node* Node; //node in our chunk->FreeTree
                public int SectionSize;

                /// <summary>
                /// Casting Node gives the block start because the node lives at the beginning of
                /// the free section.
                /// </summary>
                public byte* GetActualAllocPtr() => (byte*)Node;
                public byte* GetUserAllocPtr() => GetActualAllocPtr() + sizeof(ChunkAllocHeader);
                public ChunkAllocHeader* GetAllocHeader() => (ChunkAllocHeader*)GetActualAllocPtr();

                /// <summary>
                /// Compares only by size, so blocks of equal size compare as equal in the tree.
                /// </summary>
                public int CompareTo(FreeHeader other)
                {
                    return SectionSize.CompareTo(other.SectionSize);
                }
            }

            /// <summary>
            /// All four values fit in HeaderData_AllocationType_Mask; ChunkAllocation being 0 means
            /// a chunk header's offset field reads as the bare offset.
            /// </summary>
            public enum AllocationType : uint
            {
                ChunkAllocation = 0,
                StandaloneVirtual = 1,
                BoundsCheck_Under = 2,
                BoundsCheck_Over = 3,
            }

            /// <summary>
            /// Records where a debug record's storage came from. SlabChunk matters only when
            /// StorageKind is SlabSlot.
            /// </summary>
            public struct DebugAllocationBlockHeader
            {
                public byte* BlockPtr;
                public long BlockSize;
                public DebugAllocationBlockStorageKind StorageKind;
                public DebugSlabChunk* SlabChunk;
            }

            public enum DebugAllocationBlockStorageKind
            {
                None,
                DedicatedVirtualAlloc,
                SlabSlot,
            }

            /// <summary>
            /// An unused slab slot holds only this link, forming an intrusive free list with no
            /// extra memory.
            /// </summary>
            public struct DebugFreeSlot
            {
                public DebugFreeSlot* NextFree;
            }

            public struct DebugSlabBucket
            {
                public DebugSlabChunk* First;
                public DebugSlabChunk* Last;
                public int SlotSize;
            }

            /// <summary>
            /// SlotStart to SlotEnd is the carved slot area inside the chunk's virtual allocation.
            /// FreeCount and FreeList track the slots not yet in use out of SlotCount.
            /// </summary>
            public struct DebugSlabChunk
            {
                public DebugSlabChunk* PreviousChunk;
                public DebugSlabChunk* NextChunk;
                public int BucketIndex;
                public byte* VirtualAllocPtr;
                public long VirtualAllocSize;
                public byte* SlotStart;
                public byte* SlotEnd;
                public int SlotSize;
                public int SlotCount;
                public int FreeCount;
                public DebugFreeSlot* FreeList;
            }

            public struct StandaloneVirtualAllocHeader
            {
                public byte* VirtualAllocPtr;
                /// <summary>
                /// Points to the header itself and is checked by ReadAndValidateVirtualAllocHeader.
                /// </summary>
                public StandaloneVirtualAllocHeader* ThisPtr;
                public StandaloneVirtualAllocHeader* NextAlloc;
                public StandaloneVirtualAllocHeader* PreviousAlloc;
                /// <summary>
                /// Holds the total size with the allocation type in bits 0–1. As the last field, it
                /// sits directly before the user pointer.
                /// </summary>
                public long AllocHeaderData;
            }
        }
    }
}
