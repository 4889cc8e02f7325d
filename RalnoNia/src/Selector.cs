/*
 * Wraps a pointer to a chain of SelectorData records drawn from one static arena allocator, which
 * the static constructor creates in the global allocation context. Records are linked through
 * PrevTest. Parsing or Allocate produces the data, and copies get their own pointers from
 * SelectorData's copy helpers. Each wrapper that holds a pointer releases it through Dispose.
 */
using RalnoNia.Memory;
using static RalnoNia.StyleSheet;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Unicode;

namespace RalnoNia
{
    using Internal;
    using Debugging;

    public partial struct Selector : IDisposable
    {
        /// <summary>
        /// Head of the PrevTest chain. Null means the selector holds no data.
        /// </summary>
        public unsafe SelectorData* DataPtr;
        public static ArenaSlotAllocator<SelectorData> Allocator;

        public override string ToString()
            => "TODO: Selector ToString()";


        /// <summary>
        /// Nulling the pointer after freeing makes a second Dispose do nothing instead of freeing
        /// the slot again.
        /// </summary>
        public unsafe void Dispose()
        {
            if (DataPtr is not null)
            {
                SelectorData.FreeSelectorData(DataPtr);
                DataPtr = null;
            }
        }
        public unsafe Selector Copy()
        {
            Selector copy = new();
            if (DataPtr is not null)
                copy.DataPtr = SelectorData.CopySelectorData(DataPtr);
            return copy;
        }
        public unsafe Selector CopyWithoutModifiers()
        {
            Selector copy = new();
            if (DataPtr is not null)
                copy.DataPtr = SelectorData.CopySelectorDataWithoutModifiers(DataPtr);
            return copy;
        }
        public unsafe SelectorData* GetLastTest()
        {
            // Requires a non-null DataPtr, because the first node is dereferenced before any
            // check. The loop follows PrevTest and returns the last node whose link is null.
            var curr = DataPtr;
            while (true)
            {
                var next = curr->PrevTest;
                if (next is null)
                    return curr;
                else
                    curr = next;
            }
        }
        public unsafe static Selector ParseFromStringAndAllocate(ReadOnlySpan<char> selectorStr)
        {
            StringBuilder stringBuilder = new();
            Reader r = new() { Text = selectorStr, Internal = new StyleSheet.BufferedStringReader() { Pos = new() { Index = 0, Line = 1, IndexOfLastLineStart = 0 } } };
            r.IssueContext = IssueContext.GetGlobal();
            stringBuilder.Append(selectorStr);
            if (Parser.ParseSelector(ref r, out Selector selector) == false)
                PgDebug.Panic(stringBuilder.Insert(0, $"Could not parse the string '").Append("' to a selector.").ToString());
            return selector;
        }
        public unsafe static SelectorData* Allocate(int id)
             => Allocate(id, RequirementFlags.None);
        public unsafe static SelectorData* Allocate(int id, RequirementFlags type)
        {
            // The slot comes back zeroed, so the record's remaining fields start at zero. Its own
            // handle is stored in it for later use by the allocator.
            var internals = Allocator.AssignSlotZeroed(out var newHandle);
            internals->TagId = id;
            internals->Type = type;
            internals->Handle = newHandle;
            return internals;
        }
        public unsafe bool HasModifiers()
        {
            // Returns true as soon as any node in the chain has a requirement type other than
            // None. An empty chain gives false.
            for (var ptr = DataPtr; ptr is not null; ptr = ptr->PrevTest)
                if (ptr->Type != RequirementFlags.None)
                    return true;
            return false;
        }

        /// <summary>
        /// Runs before first use of Selector, so Allocate always finds the allocator ready.
        /// </summary>
        static unsafe Selector()
            => Allocator = ArenaSlotAllocator<SelectorData>.Create(AllocationContext.GlobalContext);
    }
}
