using RalnoNia.Memory;
using StyleSheet;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Unicode;

namespace RalnoNia
{
    using Internal;
    using Debugging;

    public partial struct Selector : IDisposable
    {
        public unsafe SelectorData* DataPtr;

        public override string ToString()
            => "TODO: Selector ToString()";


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
            var internals = Allocator.AssignSlotZeroed(out var newHandle);
            internals->TagId = id;
            internals->Type = type;
            internals->Handle = newHandle;
            return internals;
        }
        public unsafe bool HasModifiers()
        {
            for (var ptr = DataPtr; ptr is not null; ptr = ptr->PrevTest)
                if (ptr->Type != RequirementFlags.None)
                    return true;
            return false;
        }

        static unsafe Selector()
            => Allocator = ArenaSlotAllocator<SelectorData>.Create(AllocationContext.GlobalContext);
    }
}
namespace RalnoNia.Internal
{
    [StructLayout(LayoutKind.Explicit)]
    public struct SelectorData
    {
        [FieldOffset(0)]
        public SlotHandle Handle;
        [FieldOffset(0)]
        public ulong EnsureZeroStart;

        [FieldOffset(8)]
        public unsafe SelectorData* PrevTest;

        [FieldOffset(16)]
        public RequirementFlags Type;
        [FieldOffset(20)]
        public int TagId;

        [FieldOffset(24)]
        public ulong EndPadding;

        public unsafe static SelectorData* CopySelectorData(SelectorData* dataPtr)
        {
            var start = dataPtr;
            var newItem = Selector.Allocate(0);
            var copy = newItem;
            while (true)
            {
                copy->Type = start->Type;
                copy->TagId = start->TagId;
                if ((start = start->PrevTest) is null)
                {
                    break;
                }
                copy = (copy->PrevTest = Selector.Allocate(0));
            }
            return newItem;
        }

        public unsafe static SelectorData* CopySelectorDataWithoutModifiers(SelectorData* dataPtr)
        {
            var start = dataPtr;
            var newItem = Selector.Allocate(0);
            var copy = newItem;
            while (true)
            {
                copy->Type = start->Type;
                copy->TagId = start->TagId;
                if ((start = start->PrevTest) is null || start->Type != RequirementFlags.None)
                {
                    break;
                }
                copy = (copy->PrevTest = Selector.Allocate(0));
            }
            return newItem;
        }

        public unsafe static void FreeSelectorData(SelectorData* dataPtr)
        {
            while (dataPtr is not null)
            {
                Selector.Allocator.Free(dataPtr->Handle);
                dataPtr = dataPtr->PrevTest;
            }
        }
    }
}
