/*
 * Batches CPU-to-GPU uploads into storage buffers inside one SDL copy pass. BeginUploadQueue
 * acquires a command buffer, opens a copy pass and maps a transfer buffer. ScheduleBufferUpload
 * sizes the destination buffer, copies bytes into the mapping at a running offset and appends a
 * command to a linked list in the scratch arena. SubmitUploadQueue records every listed upload,
 * ends the pass, submits and resets the state. Data larger than the whole transfer buffer goes
 * through a temporary transfer buffer and is recorded at once. The builder is a mutable struct, so
 * all calls must go through one instance, not copies.
 */
using RalnoNia;
using RalnoNia.Debugging;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer.Optional;
using SDL3;

namespace RalnoNia.SDL3;

public struct PgSdlUploadCommandBuilder {
    public unsafe ScheduledUploadCommand* FirstScheduledCommand;
    public unsafe ScheduledUploadCommand* LastScheduledCommand;

    /// <summary>
    /// A pending upload holds where its bytes sit in the transfer buffer and the destination
    /// region. It also points to the PgStorageBuffer it targets, so the destination can be re-read
    /// at submit time.
    /// </summary>
    public struct ScheduledUploadCommand {
        public SDL.GPUTransferBufferLocation Source;
        public SDL.GPUBufferRegion Destination;
        public unsafe void* DestinationBufferPtr;
        public unsafe ScheduledUploadCommand* Next;
    }

    public nint GpuDeviceHandle;
    public ScratchArena Scratch; // Scratch allocator that the UploadCommand comes from
    
    public nint CopyPass;
    public nint CommandBuffer;
    public nint TransferBuffer;
    public unsafe byte* TransferMapStart;
    public uint TransferMapSize;
    public uint TransferMapPosition;
    /// <summary>
    /// Set when the transfer buffer came from the device's main upload buffer, which must be
    /// released after submit.
    /// </summary>
    public bool IsMainTransferBuffer;

    public unsafe PgSdlUploadCommandBuilder(PgSdlDevice gpuDevice, ScratchArena scratch) {
        CopyPass = 0;
        CommandBuffer = 0;
        TransferBuffer = 0;
        TransferMapStart = null;
        TransferMapSize = 0;
        TransferMapPosition = 0;
        IsMainTransferBuffer = false;
        FirstScheduledCommand = null;
        LastScheduledCommand = null;
        GpuDeviceHandle = gpuDevice.Handle;
        Scratch = scratch;
    }
    
    public void BeginUploadQueue() {
        var transferBuffer = PgSdlDevice.Instance.ClaimMainUploadBuffer(out uint bufferSize);
        IsMainTransferBuffer = true;
        BeginUploadQueue(transferBuffer, bufferSize);
    }
    
    public unsafe void BeginUploadQueue(nint transferBuffer, uint bufferSize) {
        PgDebug.RuntimeAssert(CommandBuffer == 0, "Upload queue is already started.");
        TransferBuffer = transferBuffer;
        TransferMapSize = bufferSize;
        CommandBuffer = SDL.AcquireGPUCommandBuffer(GpuDeviceHandle);
        CopyPass = SDL.BeginGPUCopyPass(CommandBuffer);
        // Mapping with cycle set lets SDL switch to fresh storage if earlier submitted work still
        // uses the transfer buffer, so data in flight is not overwritten.
        TransferMapStart = (byte*)SDL.MapGPUTransferBuffer(GpuDeviceHandle, TransferBuffer, true);
        TransferMapPosition = 0;
    }
    
    public unsafe void ScheduleBufferUpload(View<byte> data, PgStorageBuffer* buffer, uint elementSize, uint gpuBufferOffsetBytes = 0) {
        PgDebug.RuntimeAssert(CommandBuffer != 0, "Begin the upload queue before scheduling buffer uploads.");
        PgDebug.RuntimeAssert(elementSize != 0, "Storage buffer uploads need a non-zero element size.");

        // Because of checked, a count out of uint range, or an offset that pushes the sum past
        // uint.MaxValue, throws OverflowException instead of wrapping.
        var requiredGpuBufferByteSize = checked((uint)data.Count + gpuBufferOffsetBytes);
        var requiredUploadByteSize = checked((uint)data.Count);
        // The destination is sized before the empty check, so even a zero-length upload creates or
        // grows the buffer to cover the offset.
        EnsureStorageBufferCreated(buffer, requiredGpuBufferByteSize);
        if (requiredUploadByteSize == 0) return;

        // Example: a 1024-byte transfer buffer sends a 2000-byte upload down this path. It is
        // recorded now, ahead of queued commands, which are only recorded at submit. If both write
        // the same region, the queued one lands last.
        if (requiredUploadByteSize > TransferMapSize) {
            // Buffer doesn't fit in transfer buffer at all!
            // Bypass transfer buffer mechanics and immediately upload the data.
            var tempTransferBufferToBeReleased =
                SDL.CreateGPUTransferBuffer(GpuDeviceHandle, new SDL.GPUTransferBufferCreateInfo {
                    Usage = SDL.GPUTransferBufferUsage.Upload,
                    Size = requiredUploadByteSize
                });
            var currentPtr = (byte*)SDL.MapGPUTransferBuffer(
                GpuDeviceHandle,
                tempTransferBufferToBeReleased,
                false);
            data.CopyTo(new View<byte>(currentPtr, requiredUploadByteSize));
            SDL.UnmapGPUTransferBuffer(GpuDeviceHandle, tempTransferBufferToBeReleased);
            
            SDL.UploadToGPUBuffer(
                CopyPass,
                new SDL.GPUTransferBufferLocation {
                    TransferBuffer = tempTransferBufferToBeReleased,
                    Offset = 0
                },
                new SDL.GPUBufferRegion {
                    Buffer = buffer->Handle,
                    Offset = gpuBufferOffsetBytes,
                    Size = requiredUploadByteSize
                },
                /*cycle: */false);
            
            SDL.ReleaseGPUTransferBuffer(GpuDeviceHandle, tempTransferBufferToBeReleased);
            return;
        }
        
        // Example: with size 1024 and position 900, 200 bytes gives 1100 > 1024. The queue is
        // submitted and restarted, and the data goes to offset 0 of the new buffer.
        EnsureTransferBufferSpace(requiredUploadByteSize); // flushes transfer buffer if necessary
        var data_Transfer = new View<byte>(TransferMapStart + TransferMapPosition, (long)requiredUploadByteSize);
        data.CopyTo(data_Transfer);
        // Zeroing leaves Next null. The node lives in the scratch arena, so the list stays valid
        // only while that memory does.
        var scheduledCommand = Scratch.PushStructZeroed<ScheduledUploadCommand>();
        scheduledCommand->Source = new SDL.GPUTransferBufferLocation {
            TransferBuffer = TransferBuffer,
            Offset = TransferMapPosition
        };
        scheduledCommand->Destination = new SDL.GPUBufferRegion {
            Buffer = buffer->Handle,
            Offset = gpuBufferOffsetBytes,
            Size = requiredUploadByteSize
        };
        scheduledCommand->DestinationBufferPtr = buffer;
        if (FirstScheduledCommand == null) {
            FirstScheduledCommand = scheduledCommand;
            LastScheduledCommand = scheduledCommand;
        }
        else {
            LastScheduledCommand->Next = scheduledCommand;
            LastScheduledCommand = scheduledCommand;
        }
        // The position advances only after the command is built, so Source.Offset marks the start
        // of this upload's bytes.
        TransferMapPosition += requiredUploadByteSize;
    }

    /// <summary>
    /// Recreates the buffer at exactly the required size when it is missing or too small, and old
    /// contents are not carried over. For example, a 256-byte buffer receiving 100 bytes at offset
    /// 200 needs 300 bytes and is recreated at 300.
    /// </summary>
    private static unsafe void EnsureStorageBufferCreated(PgStorageBuffer* buffer, uint requiredByteSize) {
        if (buffer->IsCreated && buffer->ByteSize >= requiredByteSize) {
            return;
        }

        if (buffer->Handle != 0) {
            SDL.ReleaseGPUBuffer(PgSdlDevice.Instance.Handle, buffer->Handle);
        }

        // A properties object is made only when there is a debug name, and it is destroyed once
        // the buffer exists.
        var props = 0u;
        var debugName = GetStorageBufferDebugName(buffer);
        if (debugName != null) {
            props = SDL.CreateProperties();
            SDL.SetStringProperty(props, "SDL.gpu.buffer.create.name", debugName);
        }

        buffer->ByteSize = requiredByteSize;
        buffer->Handle = SDL.CreateGPUBuffer(PgSdlDevice.Instance.Handle, new SDL.GPUBufferCreateInfo {
            Usage = SDL.GPUBufferUsageFlags.GraphicsStorageRead,
            Size = requiredByteSize,
            Props = props
        });
        buffer->IsCreated = true;

        if (props != 0) {
            SDL.DestroyProperties(props);
        }
    }

    /// <summary>
    /// Returns null for None and a fixed name for SdfClipShape. Other kinds get the mesh key plus a
    /// label, falling back to the enum name. For example, frame 10, batch 2, Z 5 and GeometryVertex
    /// give FA B2 Z5 - Geometry Vertex Buffer.
    /// </summary>
    private static unsafe string? GetStorageBufferDebugName(PgStorageBuffer* buffer) {
        if (buffer->Kind == PgStorageBufferKind.None) {
            return null;
        }

        if (buffer->Kind == PgStorageBufferKind.SdfClipShape) {
            return "Frame Resource Clip Shape SDF Buffer";
        }

        var key = buffer->MeshKey;
        var suffix = buffer->Kind switch {
            PgStorageBufferKind.GeometryVertex => "Geometry Vertex Buffer",
            PgStorageBufferKind.GeometryIndex => "Geometry Index Buffer",
            PgStorageBufferKind.ShapeVertex => "Shape Vertex Buffer",
            PgStorageBufferKind.ShapeIndex => "Shape Index Buffer",
            PgStorageBufferKind.TextVertex => "Text Vertex Buffer",
            PgStorageBufferKind.TextIndex => "Text Index Buffer",
            PgStorageBufferKind.SdfInstructionData => "SDF Instruction Data Buffer",
            PgStorageBufferKind.DrawCommandData => "Draw Command Data Buffer",
            PgStorageBufferKind.PrimitiveCommandIndex => "Primitive Command Index Buffer",
            _ => buffer->Kind.ToString(),
        };

        return $"F{key.FrameDataSwapBuffer:X} B{key.SamplerBatchIndex} Z{key.ZIndex} - {suffix}";
    }
    
    /// <summary>
    /// When the remaining space is too small, this submits and restarts with the main upload
    /// buffer, even if the queue began with a caller-supplied buffer.
    /// </summary>
    public void EnsureTransferBufferSpace(uint requiredBytes) {
        PgDebug.RuntimeAssert(requiredBytes <= TransferMapSize, "Buffer to upload does not fit in transfer buffer at all!");
        if (TransferMapPosition + requiredBytes > TransferMapSize) {
            SubmitUploadQueue();
            BeginUploadQueue();
        }
    }
    
    public unsafe void SubmitUploadQueue() {
        PgDebug.RuntimeAssert(CommandBuffer != 0, "Begin the upload queue before submitting it.");
        // The mapping ends here, and no more bytes can be written until the next BeginUploadQueue.
        SDL.UnmapGPUTransferBuffer(GpuDeviceHandle, TransferBuffer);

        var command = FirstScheduledCommand;
        var commandIndex = 0;
        while (command != null) {
            // Get the current buffer handle - if it's a forwarding handle, dereference it
            var currentBufferHandle = (nint)0;
            // At submit time, this reads the pointer-sized value at the start of the
            // PgStorageBuffer and uses it as the handle. A buffer recreated after scheduling is
            // then reached through that value rather than the one captured in Destination.
            if (command->DestinationBufferPtr != null) {
                // For forwarding handles, the Destination.Buffer is a pointer to the actual GPUBuffer pointer
                currentBufferHandle = *(nint*)command->DestinationBufferPtr;
            } else {
                // For direct buffer references, use the handle directly
                currentBufferHandle = command->Destination.Buffer;
            }
            
            // Create validation copy for debugging
            var destinationForValidation = command->Destination;
            // Only the buffer handle is replaced; offset and size stay as scheduled.
            destinationForValidation.Buffer = currentBufferHandle;
            
            // Validate all parameters before calling SDL
            if (CopyPass == 0) {
                // Each failed check logs and returns at once, without ending the copy pass,
                // submitting or resetting the builder.
                Console.WriteLine("ERROR: CopyPass is null!");
                return;
            }
            if (command->Source.TransferBuffer == 0) {
                Console.WriteLine("ERROR: Source TransferBuffer is null!");
                return;
            }
            if (destinationForValidation.Buffer == 0) {
                Console.WriteLine($"ERROR: Destination Buffer is null for command {commandIndex}! OriginalBuffer: 0x{command->Destination.Buffer:X}, BufferPtr: 0x{(nint)command->DestinationBufferPtr:X}");
                return;
            }
            if (destinationForValidation.Size == 0) {
                Console.WriteLine($"ERROR: Destination Size is 0!");
                return;
            }
            
            // A different handle here means the destination was recreated after this command was
            // scheduled.
            if (command->Destination.Buffer != currentBufferHandle) {
                Console.WriteLine($"Buffer handle updated for command {commandIndex}: 0x{command->Destination.Buffer:X} -> 0x{currentBufferHandle:X}");
            }
            
            try {

                SDL.UploadToGPUBuffer(CopyPass, command->Source, destinationForValidation, false);
            } catch (Exception e) {
                Console.WriteLine($"Exception during SDL.UploadToGPUBuffer for command {commandIndex}: {e}");
                Console.WriteLine($"  Source.TransferBuffer: 0x{command->Source.TransferBuffer:X}, Source.Offset: {command->Source.Offset}");
                Console.WriteLine($"  Dest.Buffer: 0x{destinationForValidation.Buffer:X}, Dest.Offset: {destinationForValidation.Offset}, Dest.Size: {destinationForValidation.Size}");
                // Rethrowing after the log leaves the queue unsubmitted.
                throw;
            }
            command = command->Next;
            commandIndex++;
        }
        
        // The command buffer holds every upload recorded above, including any oversized ones
        // recorded at schedule time.
        SDL.EndGPUCopyPass(CopyPass);
        SDL.SubmitGPUCommandBuffer(CommandBuffer);
        if (IsMainTransferBuffer) PgSdlDevice.Instance.ReleaseMainUploadBuffer();

        // This reset puts CommandBuffer back to 0, which BeginUploadQueue's assert needs before
        // the next queue.
        CopyPass = 0;
        CommandBuffer = 0;
        TransferBuffer = 0;
        TransferMapStart = null;
        TransferMapSize = 0;
        TransferMapPosition = 0;
        IsMainTransferBuffer = false;
        FirstScheduledCommand = null;
        LastScheduledCommand = null;
    }
}
