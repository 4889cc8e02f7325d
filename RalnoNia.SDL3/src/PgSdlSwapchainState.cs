/*
 * Tracks the swapchain texture acquired for the current frame and up to four backbuffer handles,
 * giving each handle a stable slot index. SetAcquiredTexture records the texture and bumps
 * Generation when a non-MSAA handle is not yet in the table. GetAcquiredBackbufferIndex then looks
 * the handle up and adds it if absent. After four handles have been added, slots are reused
 * round-robin.
 */
using System;

namespace RalnoNia.SDL3
{
    public struct PgSdlSwapchainState
    {
        public const int SwapchainBackbufferCount = 4;

        public uint Generation;
        public IntPtr AcquiredTextureHandle;
        public uint AcquiredTextureWidth;
        public uint AcquiredTextureHeight;
        public bool AcquiredUsesMsaaTexture;
        public bool PresentSucceeded;
        public uint GenerationAtLastPresent;
        public bool LastPresentUsedMsaaTexture;
        public int BackbufferHandleCount;
        public IntPtr[] BackbufferHandles;

        /// <summary>
        /// default(PgSdlSwapchainState) skips this constructor and leaves BackbufferHandles null,
        /// so instances need to be made with new().
        /// </summary>
        public PgSdlSwapchainState() {
            Generation = 0;
            AcquiredTextureHandle = IntPtr.Zero;
            AcquiredTextureWidth = 0;
            AcquiredTextureHeight = 0;
            AcquiredUsesMsaaTexture = false;
            PresentSucceeded = false;
            GenerationAtLastPresent = 0;
            LastPresentUsedMsaaTexture = false;
            BackbufferHandleCount = 0;
            BackbufferHandles = new IntPtr[SwapchainBackbufferCount];

        }

        public void SetAcquiredTexture(IntPtr backbufferHandle, uint width, uint height, bool usesMsaaTexture) {
            AcquiredTextureHandle = backbufferHandle;
            AcquiredTextureWidth = width;
            AcquiredTextureHeight = height;
            AcquiredUsesMsaaTexture = usesMsaaTexture;

            // Unfilled slots hold IntPtr.Zero, so a zero handle would match one of them and is
            // excluded. Only GetAcquiredBackbufferIndex adds handles, so an unseen handle bumps
            // Generation on every call here until that method runs.
            if (!usesMsaaTexture && backbufferHandle != IntPtr.Zero && GetBackbufferIndex(backbufferHandle) < 0) {
                Generation++;
            }
        }

        public int GetAcquiredBackbufferIndex() {
            var index = GetBackbufferIndex(AcquiredTextureHandle);
            if (index < 0) {
                index = AddBackbufferState(AcquiredTextureHandle);
            }

            return index;
        }

        private int GetBackbufferIndex(IntPtr backbufferHandle) {
            for (int i = 0; i < BackbufferHandles.Length; i++) {
                if (BackbufferHandles[i] == backbufferHandle) {
                    return i;
                }
            }

            return -1;
        }


        private int AddBackbufferState(IntPtr backbufferHandle) {
            // Round-robin: the fifth new handle (count 4) goes to slot 4 % 4 = 0 and replaces the
            // first one.
            var index = (BackbufferHandleCount++) % BackbufferHandles.Length;
            BackbufferHandles[index] = backbufferHandle;
            return index;
        }
    }
}
