/*
 * A first-in, first-out queue of T in memory of an allocation context: a ring of items that doubles
 * when it is full, keeping the items in order.
 */
namespace RalnoNia.Memory;

public unsafe struct ArenaQueue<T> : IDisposable where T : unmanaged
{
    public AllocationContext AllocationContext;
    public T* Items;
    public long Capacity;
    /// <summary>
    /// Index in Items of the oldest item; the items run from Head for Count slots, wrapping past
    /// the end of Items to its start.
    /// </summary>
    public long Head;
    public long Count;

    public static ArenaQueue<T> Create(AllocationContext allocationContext, long capacity)
    {
        // A capacity of at least 4 keeps Capacity above zero, so the modulo in Enqueue and
        // TryDequeue never divides by zero; Create with 0 gives 4.
        capacity = Math.Max(capacity, 4);
        return new ArenaQueue<T> { AllocationContext = allocationContext, Items = allocationContext.Alloc<T>(capacity), Capacity = capacity };
    }

    public void Enqueue(in T value)
    {
        if (Count == Capacity)
        {
            // A full ring is copied out in queue order into one twice as large. For example, with
            // Capacity 4 and Head 2, old slots 2, 3, 0, 1 become new slots 0 to 3, which is why
            // Head goes back to 0.
            var items = AllocationContext.Alloc<T>(Capacity * 2);
            for (long i = 0; i < Count; i++)
            {
                items[i] = Items[(Head + i) % Capacity];
            }

            AllocationContext.Free(Items);
            Items = items;
            Head = 0;
            Capacity *= 2;
        }

        // The first free slot lies Count past Head, wrapped into the ring.
        Items[(Head + Count) % Capacity] = value;
        Count++;
    }

    public bool TryDequeue(out T value)
    {
        if (Count == 0)
        {
            value = default;
            return false;
        }

        value = Items[Head];
        Head = (Head + 1) % Capacity;
        Count--;
        return true;
    }

    public T Dequeue()
    {
        if (!TryDequeue(out var value))
            throw new InvalidOperationException("The queue is empty.");
        return value;
    }

    public void Reset()
    {
        Head = 0;
        Count = 0;
    }

    public void Dispose()
    {
        AllocationContext.Free(Items);
        Items = null;
        Count = 0;
    }
}
