/*
 * Moves pixel data into and out of textures created by PgSdlDevice, and writes 8-bit RGBA textures
 * as 24-bit BMP files. Uploads go through PgSdlTextureUploadScope: Enter provides a writable block
 * sized for a region, and Exit or Dispose completes the transfer. That block is a native scratch
 * allocation for textures that still keep CpuPixels, and a mapped SDL transfer buffer with a copy
 * pass otherwise. Downloads copy straight from CpuPixels when present. Otherwise they claim a
 * cached download buffer from the device, submit a copy and wait on its fence before reading.
 */
using System.Runtime.InteropServices;
using RalnoNia;
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.Memory;
using SDL3;

namespace RalnoNia.SDL3;

/// <summary>
/// Being a ref struct, a scope lives only on the stack. Between Enter and Exit the caller writes
/// the region's bytes into MappedUploadPtr, packed row after row.
/// </summary>
public ref struct PgSdlTextureUploadScope : IDisposable
{
    public PgSdlDevice PgSdlDevice;
    public nint TransferBuffer;
    public nint CmdBuffer;
    public nint CopyPass;
    public SDL.GPUTextureRegion TextureRegion;
    public unsafe byte* MappedUploadPtr;
    public unsafe PgSdlTexture* Texture;
    
    public static unsafe PgSdlTextureUploadScope Enter(PgSdlDevice gpuDevice, PgSdlTexture* texture)
        => Enter(gpuDevice, texture, 0, 0, texture->Width, texture->Height);

    /// <summary>
    /// The byte count is color size times region area: an RGBA8 region of 256 by 256 needs 4 * 256
    /// * 256 = 262,144 bytes.
    /// </summary>
    public static unsafe PgSdlTextureUploadScope Enter(PgSdlDevice gpuDevice, PgSdlTexture* texture, uint x, uint y, uint width, uint height)
    {
        uint uploadBufferSize = texture->GetColorByteSize() * width * height;
        PgSdlTextureUploadScope scope = default;
        scope.PgSdlDevice = gpuDevice;
        scope.Texture = texture;
        scope.TextureRegion = new()
        {
            X = x,
            Y = y,
            W = width,
            H = height,
            D = 1
        };
        // Textures that still hold CpuPixels have no GPU objects, so no SDL calls are made. The
        // zeroed handles make Exit take only its CPU branch.
        if (texture->CpuPixels != null)
        {
            scope.TransferBuffer = 0;
            scope.CmdBuffer = 0;
            scope.CopyPass = 0;
            scope.MappedUploadPtr = (byte*)NativeMemory.Alloc(uploadBufferSize);
            return scope;
        }

        // A transfer buffer is created for each scope and released in Exit.
        scope.TransferBuffer = SDL.CreateGPUTransferBuffer(gpuDevice.Handle, new()
        {
            Usage = 0,
            Size = uploadBufferSize
        });
        scope.CmdBuffer = SDL.AcquireGPUCommandBuffer(gpuDevice.Handle);
        scope.CopyPass = SDL.BeginGPUCopyPass(scope.CmdBuffer);
        scope.TextureRegion = new()
        {
            Texture = texture->Binding.Texture,
            MipLevel = 0,
            Layer = 0,
            X = x,
            Y = y,
            Z = 0,
            W = width,
            H = height,
            D = 1
        };
        // Mapped with cycle set to false; the returned pointer is where the caller writes the
        // upload.
        scope.MappedUploadPtr = (byte*)SDL.MapGPUTransferBuffer(gpuDevice.Handle, scope.TransferBuffer, false);
        scope.Texture = texture;
        return scope;
    }

    /// <summary>
    /// Runs the branch that matches how Enter set up the scope. Clearing MappedUploadPtr on the CPU
    /// branch makes a repeated call do nothing, because the GPU handles are zero there.
    /// </summary>
    public unsafe void Exit()
    {
        if (Texture != null && Texture->CpuPixels != null && MappedUploadPtr != null)
        {
            uint rowBytes = Texture->GetColorByteSize() * TextureRegion.W;
            for (uint rowIndex = 0; rowIndex < TextureRegion.H; rowIndex++)
            {
                // The row offset in CpuPixels is ((Y + row) * Width + X) * bytes per pixel; with
                // Width 100, X 10, Y 5 and 4 bytes per pixel, row 0 starts at 2040.
                byte* sourceRow = Texture->CpuPixels + ((TextureRegion.Y + rowIndex) * Texture->Width + TextureRegion.X) * Texture->GetColorByteSize();
                UnsafeUtils.CopyData(MappedUploadPtr + (rowIndex * rowBytes), sourceRow, (long)rowBytes);
            }
            NativeMemory.Free(MappedUploadPtr);
            MappedUploadPtr = null;
            return;
        }
        if (TransferBuffer != 0 && CmdBuffer != 0 && CopyPass != 0)
        {
            // The buffer is unmapped before UploadToGPUTexture, then the copy pass is closed and
            // the command buffer submitted without waiting.
            SDL.UnmapGPUTransferBuffer(this.PgSdlDevice.Handle, TransferBuffer);
            SDL.UploadToGPUTexture(CopyPass, new()
            {
                TransferBuffer = TransferBuffer,
                Offset = 0
            }, TextureRegion, false);
            SDL.EndGPUCopyPass(CopyPass);
            SDL.SubmitGPUCommandBuffer(CmdBuffer);
            SDL.ReleaseGPUTransferBuffer(this.PgSdlDevice.Handle, TransferBuffer);
        }
    }

    public void Dispose() => Exit();
}

public struct PgSdlTexture
{
    /// <summary>
    /// Points at this struct's own unmanaged copy, which CreateTexture sets, so methods can hand it
    /// to the upload scope.
    /// </summary>
    public unsafe PgSdlTexture* ThisPtr;

    public GCHandle DebugNameHandle;
    public SDL.GPUTextureSamplerBinding Binding;
    public uint Width;
    public uint Height;
    public SDL.GPUTextureFormat Format;
    public SDL.GPUTextureType Type;
    public TextureFiltering TextureFiltering;
    public SDL.GPUSampleCount SampleCount;

    /// <summary>
    /// Non-null only while no GPU texture exists; holds Width * Height tightly packed pixels.
    /// </summary>
    public unsafe byte* CpuPixels;
    
    public static unsafe PgSdlTexture* MissingTexture;

    /// <summary>
    /// Bytes per pixel for the listed formats; any other format throws.
    /// </summary>
    public uint GetColorByteSize()
    {
        return Format switch
        {
            SDL.GPUTextureFormat.R8Unorm => 1,
            SDL.GPUTextureFormat.R8G8B8A8Unorm => 4,
            SDL.GPUTextureFormat.R32Float => 4,
            SDL.GPUTextureFormat.R32G32B32A32Float => 16,
            _ => throw new NotImplementedException(Format.ToString())
        };
    }

    public uint GetTotalBytes()
    {
        return GetColorByteSize() * Width * Height;
    }

    public unsafe void UpdateTextureData(byte[] data)
    {
        fixed (byte* ptr = data)
        {
            UpdateTextureData(ptr, (uint)data.Length);
        }
    }

    public unsafe void UpdateTextureData(byte* dataPtr, uint dataSize)
    {
        UpdateTextureDataRegion(dataPtr, dataSize, 0, 0, Width, Height);
    }

    /// <summary>
    /// Null data or an empty region is ignored without error.
    /// </summary>
    public unsafe void UpdateTextureDataRegion(byte* dataPtr, uint dataSize, uint x, uint y, uint width, uint height)
    {
        if (dataPtr == null || dataSize == 0 || width == 0 || height == 0)
        {
            return;
        }
        // Checked by subtraction: with Width 64, x 60 and width 8, 8 > 64 - 60 throws. Because x <
        // Width is tested first, the subtraction cannot wrap.
        if (x >= Width || y >= Height || width > Width - x || height > Height - y)
        {
            throw new ArgumentOutOfRangeException(
                nameof(width),
                $"Texture upload region ({x}, {y}, {width}, {height}) is outside texture bounds ({Width}, {Height}).");
        }
        // The data must be exactly the packed region size, with no row padding.
        uint expectedDataSize = GetColorByteSize() * width * height;
        if (dataSize != expectedDataSize)
        {
            throw new ArgumentException(
                $"Texture upload byte count ({dataSize}) must match region byte count ({expectedDataSize}).",
                nameof(dataSize));
        }
        using PgSdlTextureUploadScope uploadScope = EnterGpuUploadScope(x, y, width, height);
        // Fills the scope's block; the scope's Dispose at the end of the method completes the
        // upload.
        UnsafeUtils.CopyData(dataPtr, uploadScope.MappedUploadPtr, (long)dataSize);
    }

    public unsafe PgSdlTextureUploadScope EnterTextureUploadScope() => PgSdlTextureUploadScope.Enter(PgSdlDevice.Instance, ThisPtr, 0, 0, Width, Height);

    public unsafe PgSdlTextureUploadScope EnterGpuUploadScope(uint x, uint y, uint width, uint height) => PgSdlTextureUploadScope.Enter(PgSdlDevice.Instance, ThisPtr, x, y, width, height);

    public void DownloadTextureData(View<byte> buffer)
    {
        DownloadTextureDataForRegion(buffer, 0, 0, Width, Height);
    }

    /// <summary>
    /// Asserts that the region is in bounds and that the buffer is exactly the size of the packed
    /// region.
    /// </summary>
    public unsafe void DownloadTextureDataForRegion(View<byte> buffer, uint x, uint y, uint width, uint height)
    {
        PgDebug.RuntimeAssert(x + width <= Width && y + height <= Height, "x + width <= Width && y + height <= Height");
        uint requiredBufferSize = GetColorByteSize() * width * height;
        PgDebug.RuntimeAssert(buffer.Count == requiredBufferSize, "buffer.Count == requiredBufferSize");
        // CPU path: each row of the region is copied out of the full-width pixel array.
        if (CpuPixels != null)
        {
            uint rowBytes = GetColorByteSize() * width;
            for (uint rowIndex = 0; rowIndex < height; rowIndex++)
            {
                UnsafeUtils.CopyData(CpuPixels + (((y + rowIndex) * Width + x) * GetColorByteSize()), buffer.Ptr + (rowIndex * rowBytes), rowBytes);
            }
            return;
        }
        PgSdlDevice device = PgSdlDevice.Instance;
        uint size = requiredBufferSize;
        // GPU path: the region is copied into a claimed download buffer in its own submitted
        // command buffer.
        nint downloadBuffer = device.ClaimDownloadBuffer(size);
        nint cmdBuffer = SDL.AcquireGPUCommandBuffer(device.Handle);
        nint copyPass = SDL.BeginGPUCopyPass(cmdBuffer);
        
        SDL.GPUTextureRegion sourceRegion = new()
        {
            Texture = Binding.Texture,
            MipLevel = 0,
            Layer = 0,
            X = x,
            Y = y,
            Z = 0,
            W = width,
            H = height,
            D = 1
        };
        // PixelsPerRow and RowsPerLayer of 0 make SDL treat the data as tightly packed to the
        // region size.
        SDL.GPUTextureTransferInfo destination = new()
        {
            Offset = 0,
            PixelsPerRow = 0,
            RowsPerLayer = 0,
            TransferBuffer = downloadBuffer
        };
        
        SDL.DownloadFromGPUTexture(copyPass, sourceRegion, destination);
        SDL.EndGPUCopyPass(copyPass);
        nint fence = SDL.SubmitGPUCommandBufferAndAcquireFence(cmdBuffer);
        // Blocks until the copy finishes, so the buffer can be mapped and read right away.
        SDL.WaitForGPUFences(PgSdlDevice.Instance.Handle, true, (nint)(&fence), 1);
        SDL.ReleaseGPUFence(PgSdlDevice.Instance.Handle, fence);
        
        byte* mappedDownload = (byte*)SDL.MapGPUTransferBuffer(device.Handle, downloadBuffer, false);
        UnsafeUtils.CopyData(mappedDownload, buffer.Ptr, size);
        SDL.UnmapGPUTransferBuffer(device.Handle, downloadBuffer);
    }

    /// <summary>
    /// Only RGBA8 textures are accepted, because SaveAsBMP reads four bytes per pixel in R, G, B
    /// order.
    /// </summary>
    public void SaveToFile(string filePath)
    {
        PgDebug.RuntimeAssert(Format == SDL.GPUTextureFormat.R8G8B8A8Unorm, "Format == SDL.GPUTextureFormat.R8G8B8A8Unorm");
        using ScratchArena scratch = ScratchArena.Get();
        View<byte> textureData = scratch.PushArray<byte>(GetTotalBytes());
        DownloadTextureData(textureData);
        SaveAsBMP(textureData, (int)Width, (int)Height, filePath);
    }

    /// <summary>
    /// Writes an uncompressed 24-bit BMP: a 14-byte file header plus a 40-byte info header put the
    /// pixel data at offset 54.
    /// </summary>
    private void SaveAsBMP(View<byte> data, int width, int height, string filePath)
    {
        using var fs = new FileStream(filePath, FileMode.Create);
        using var writer = new BinaryWriter(fs);

        writer.Write((byte)'B');
        writer.Write((byte)'M');

        int rowSize = width * 3;
        // Rows are padded to multiples of 4 bytes: a width of 5 gives 15 bytes, so the padding is
        // 1.
        int padding = (4 - rowSize % 4) % 4;
        int imageSize = (rowSize + padding) * height;
        int fileSize = 54 + imageSize;
        
        writer.Write(fileSize);
        writer.Write(0);
        writer.Write(54);
        writer.Write(40);
        writer.Write(width);
        writer.Write(height);
        writer.Write((short)1);
        writer.Write((short)24);
        writer.Write(0);
        writer.Write(imageSize);
        // 2835 pixels per metre is roughly 72 DPI.
        writer.Write(2835);
        writer.Write(2835);
        writer.Write(0);
        writer.Write(0);
        
        // A positive height means rows are stored bottom-up, so the last row is written first.
        // Each pixel goes out as B, G, R, and alpha is dropped.
        for (int row = height - 1; row >= 0; row--)
        {
            for (int col = 0; col < width; col++)
            {
                int index = (row * width + col) * 4;
                byte r = data[index + 0];
                byte g = data[index + 1];
                byte b = data[index + 2];
                
                writer.Write(b);
                writer.Write(g);
                writer.Write(r);
            }
            
            // Row padding
            for (int i = 0; i < padding; i++)
                writer.Write((byte)0);
        }
    }
}
