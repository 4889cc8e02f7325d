/*
 * The pointer halves of the handle structs of the core: each handle wraps one pointer to data that
 * a system owns, so copies of a handle refer to the same element.
 */
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia
{
    public unsafe partial struct Interactable
    {
        public InteractableData* DataPtr;

        public PgRect Rect => DataPtr->Rect;
        public TagId Id => DataPtr->Id;
    }

    public unsafe partial struct FocusNavigationScope
    {
        public FocusNavigationScopeData* DataPtr;
    }

    public unsafe partial struct Popup
    {
        public PopupData* DataPtr;
    }

    public unsafe partial struct ScrollView
    {
        public ScrollViewData* DataPtr;

        public LayoutNode ContainerNode => DataPtr->ContainerNode;
        public ref System.Numerics.Vector2 TargetScrollPosition => ref DataPtr->TargetScrollPosition;
        public ref System.Numerics.Vector2 CurrentScrollPosition => ref DataPtr->CurrentScrollPosition;
        public ref ScrollSource LastScrollSource => ref DataPtr->LastScrollSource;
        public ref ScrollViewArgs Args => ref DataPtr->Args;
    }

    public unsafe partial struct StorageList<T>
    {
        /// <summary>
        /// Points at the storage slot that holds the pointer to the list's data.
        /// </summary>
        public Storage.StorageListData** DataPtr;
    }
}

namespace RalnoNia.PlatformLayer
{
    public unsafe struct FrameDataSwapBufferData
    {
        public AllocationContext AllocationContext;
        public FrameDataBuffer LatestTarget;
        public FrameDataBuffer PreviousTarget;
        public bool RenderedSinceLastSwap;
    }

    public unsafe partial struct FrameDataSwapBuffer
    {
        public FrameDataSwapBufferData* DataPtr;

        /// <summary>The buffer the gui writes its next frame into.</summary>
        public ref FrameDataBuffer LatestTarget => ref DataPtr->LatestTarget;

        /// <summary>The buffer that holds the frame before.</summary>
        public ref FrameDataBuffer PreviousTarget => ref DataPtr->PreviousTarget;

        /// <summary>The latest frame has not been rendered since it was swapped in.</summary>
        public bool ChangeDetected => !DataPtr->RenderedSinceLastSwap;

        public static FrameDataSwapBuffer Create(AllocationContext allocationContext)
        {
            var data = (FrameDataSwapBufferData*)allocationContext.AllocZeroed(sizeof(FrameDataSwapBufferData));
            data->AllocationContext = allocationContext;
            data->LatestTarget = FrameDataBuffer.Create(allocationContext);
            data->PreviousTarget = FrameDataBuffer.Create(allocationContext);
            return new FrameDataSwapBuffer { DataPtr = data };
        }

        void SwapBuffers() => (DataPtr->LatestTarget, DataPtr->PreviousTarget) = (DataPtr->PreviousTarget, DataPtr->LatestTarget);
    }
}
