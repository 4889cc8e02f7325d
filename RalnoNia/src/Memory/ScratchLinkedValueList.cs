/*
 * Keeps values in a doubly linked list whose nodes are pushed to the list's scratch arena, so the
 * nodes stay valid only while that arena has not popped back past them. Nothing is ever removed.
 * Add appends at Last, InsertBefore links a node in front of a given one, and InsertAfter goes
 * through one of these two. Each insert updates First, Last and Count together. The enumerator
 * hands out pointers to the values where they lie.
 */
namespace RalnoNia.Memory;

/// <summary>A doubly linked list of values whose nodes are pushed to a scratch arena.</summary>
public unsafe struct ScratchLinkedValueList<T> where T : unmanaged
{
    public struct Node
    {
        public T Value;
        public Node* Previous;
        public Node* Next;
    }

    public ScratchArena Scratch;
    public Node* First;
    public Node* Last;
    public long Count;

    public Node* Add(in T value)
    {
        var node = Scratch.PushStruct(new Node { Value = value, Previous = Last });
        if (Last == null)
        {
            First = node;
        }
        else
        {
            Last->Next = node;
        }

        Last = node;
        Count++;
        return node;
    }

    public Node* InsertBefore(in T value, Node* next)
    {
        if (next == null)
        {
            // A null next means there is no node to go before, so the value goes at the end.
            return Add(value);
        }

        var node = Scratch.PushStruct(new Node { Value = value, Previous = next->Previous, Next = next });
        if (next->Previous == null)
        {
            First = node;
        }
        else
        {
            next->Previous->Next = node;
        }

        next->Previous = node;
        Count++;
        return node;
    }

    public Node* InsertAfter(in T value, Node* previous)
    {
        if (previous == null || previous == Last)
        {
            // When previous is Last, this goes through Add, because only Add moves Last;
            // InsertBefore never changes it.
            return Add(value);
        }

        return InsertBefore(value, previous->Next);
    }

    public Enumerator GetEnumerator() => new() { Next = First };

    public struct Enumerator
    {
        public Node* Next;
        public T* CurrentPtr;

        public T* Current => CurrentPtr;

        public bool MoveNext()
        {
            if (Next == null)
            {
                return false;
            }

            // A pointer into the node, so a write through Current changes the value stored in the
            // list.
            CurrentPtr = &Next->Value;
            Next = Next->Next;
            return true;
        }
    }
}
