/*
 * Carries one drag-and-drop payload per Gui from a drag source to a drop target. SetPayload copies
 * an unmanaged value into a fixed inline buffer, DropPayload marks it ready, and AcceptPayload
 * hands it to one target and clears it. A pass counter, bumped by OnBeginPass once Init has
 * registered it, makes an unrefreshed payload expire. Every read checks both the tag and the
 * stored runtime type of T.
 */
namespace RalnoNia;

public partial struct DragAndDrop {
    public unsafe void Init(Gui gui) {
        Gui = gui;
        // Without this registration the pass counter never advances, so a payload would never
        // expire.
        gui.InternalData.Events.BeginPass.Add(&OnBeginPass);
    }
    public unsafe void SetPayload<T>(TagId typeId, in T data) where T : unmanaged {
        InternalData.Id = typeId;
        // The type handle lets reads reject a T other than the one written, even under the same
        // tag.
        InternalData.DataTypeId = typeof(T).TypeHandle.Value;
        InternalData.PayloadState = PayloadState.InTransit;
        InternalData.PassesSincePayloadWasSet = 0;
        fixed (byte* d = InternalData.InlineData) {
            *(T*)d = data;
        }
    }

    public void DropPayload<T>() where T : unmanaged
    {
        Drawing.RequestPass(Gui, "Dropping drag DragPayloadData.");
        InternalData.PayloadState = PayloadState.ReadyToPickup;
        InternalData.PassesSincePayloadWasSet = 0;
    }

    public bool HasActivePayload() {
        // The counter is reset to 0 on set or drop and incremented at each pass start, so the
        // payload stays active for that pass and the next one. At 0 and 1 it is active; at 2 it is
        // not.
        return (InternalData.PayloadState != PayloadState.NotSet) && (InternalData.PassesSincePayloadWasSet <= 1);
    }
    public bool HasActivePayload(TagId typeId) {
        return (InternalData.PayloadState != PayloadState.NotSet) && (InternalData.PassesSincePayloadWasSet <= 1) && InternalData.Id == typeId;
    }
    public bool HasActivePayload<T>(TagId typeId) where T : unmanaged
    {
        return (InternalData.PayloadState != PayloadState.NotSet) && (InternalData.PassesSincePayloadWasSet <= 1) && InternalData.Id == typeId &&
               InternalData.DataTypeId == typeof(T).TypeHandle.Value;
    }
    public unsafe bool AcceptPayload<T>(TagId typeId, out T data) where T : unmanaged {
        // Only a dropped payload can be accepted, and NotSet makes a second caller in the same
        // pass get false.
        if (HasActivePayload<T>(typeId) && InternalData.PayloadState == PayloadState.ReadyToPickup) {
            fixed(byte* d = InternalData.InlineData)
                data = *(T*)d;
            InternalData.PayloadState = PayloadState.NotSet;
            return true;
        }
        data = default;
        return false;
    }
    public bool AcceptPayload<T>(TagId typeId) where T : unmanaged {
        if (HasActivePayload<T>(typeId) && InternalData.PayloadState == PayloadState.ReadyToPickup) {
            InternalData.PayloadState = PayloadState.NotSet;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Unlike AcceptPayload, this also reads an in-transit payload and leaves it in place, so
    /// targets can preview while dragging.
    /// </summary>
    public unsafe bool PeekPayloadData<T>(TagId typeId, out T data) where T : unmanaged {
        if (HasActivePayload<T>(typeId)) {
            fixed(byte* d = InternalData.InlineData)
                data = *(T*)d;
            return true;
        }
        data = default;
        return false;
    }

    internal static unsafe void OnBeginPass(Gui gui) {
        gui.DragAndDrop.InternalData.PassesSincePayloadWasSet++;
    }
}

public partial struct DragAndDrop
{
    public const int InlineDataSize = 256;

    public Gui Gui;
    public DragAndDropData InternalData;

    public unsafe struct DragAndDropData
    {
        public TagId Id;
        public nint DataTypeId;
        public PayloadState PayloadState;
        public int PassesSincePayloadWasSet;
        public fixed byte InlineData[InlineDataSize];
    }
}
