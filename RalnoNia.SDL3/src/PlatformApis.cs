/*
 * Maps the platform layer's texture, font and resource calls onto SDL3 GPU textures, font objects,
 * and loading from files or embedded resources. A texture handle stores a PgSdlTexture pointer in
 * Data1, while a font handle stores the IntPtr form of a PlatformFont's GCHandle. A zero Data1
 * means the handle is dead, and most accessors then assert and return a default value instead of
 * throwing. Loaded images are decoded with stb, and RGB images are widened to RGBA before upload.
 * Color upload and download convert between PgColor floats and each texture's storage format.
 * Resource identifiers are tried first as file paths through SDL3Platform, then as manifest
 * resources of the entry assembly.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using RalnoNia.PlatformLayer.Optional.Debugger;
using RalnoNia.Stb;
using RalnoNia.Text;
using SDL3;

namespace RalnoNia.SDL3;

public static class PlatformApis
{
    public const int MaxNumSamplers = 14;
    /// <summary>
    /// Candidate font resource names that Font_GetDefaultFont tries in this order on Linux. The
    /// first one that loads and is alive wins, so the order sets the preference.
    /// </summary>
    public static string[] DefaultLinuxFontFallbacks = ["Ubuntu-R", "OpenSans-Regular", "LiberationSans-Regular", "DroidSans", "AdwaitaSans-Regular", "DejaVuSans"];
    public const string DefaultWindowsFontName = "Arial";
    public const string DefaultOSXFontName = "Arial";
    /// <summary>
    /// Holds the default font between calls to Font_GetDefaultFont. It is only reloaded when it is
    /// no longer alive, so it starts out as the default struct and is filled on first use.
    /// </summary>
    public static PgFont cachedDefaultFont;

    /// <summary>
    /// Data1 holds the value from the device's CreateTexture cast to ulong. The other Tex_ methods
    /// read it back as a PgSdlTexture pointer, so the two must keep agreeing.
    /// </summary>
    public static unsafe RalnoNia.PlatformLayer.ResourceHandle Tex_CreateTexture(ResourceContextHandle ctx, PgTextureArgs args)
    {
        return new RalnoNia.PlatformLayer.ResourceHandle
        {
            Data1 = (ulong)PgSdlDevice.Instance.CreateTexture(args)
        };
    }

    /// <summary>
    /// Resolves the identifier as a file path first, then as an embedded resource of the entry
    /// assembly, and throws if neither exists. The texture's debug name is only the file name part,
    /// so "ui/icons/close.png" becomes "close.png".
    /// </summary>
    public static ResourceHandle Tex_LoadTextureFromResourceIdentifier(ResourceContextHandle ctx, string path)
    {
        byte[] textureData;
        if (SDL3Platform.TryResolveFilePath(path, out var realPath))
        {
            textureData = File.ReadAllBytes(realPath);
        }
        else if (!TryLoadAssemblyResource(path, out textureData))
        {
            throw new Exception($"Texture resource at path '{path}' could not be found.");
        }

        return Tex_CreateTextureFromImageData(StbImageResult.FromByteData(textureData, StbColorComponents.Default), Path.GetFileName(path));
    }

    /// <summary>
    /// Decodes the encoded image bytes with stb's default component count. Textures made this way
    /// get no debug name.
    /// </summary>
    public static ResourceHandle Tex_LoadTextureFromEncodedBytes(ResourceContextHandle ctx,View<byte> bytes)
    {
        return Tex_CreateTextureFromImageData(StbImageResult.FromByteData(bytes, StbColorComponents.Default), null);
    }

    /// <summary>
    /// Chooses the GPU format from the decoded channel count. Three-channel RGB is widened to four
    /// bytes per pixel because the only four-channel byte format used here is RGBA. One-channel
    /// grey becomes a Byte texture, and any other layout, such as grey with alpha, throws.
    /// </summary>
    private static unsafe ResourceHandle Tex_CreateTextureFromImageData(StbImageResult data, string? debugName)
    {
        PgTexture newTexture;
        PgTextureArgs args;
        args.Width = data.Width;
        args.Height = data.Height;
        args.TextureFiltering = TextureFiltering.Linear;
        args.IsRenderTarget = false;
        args.DebugName = debugName;
        args.MsaaSamples = 0;
        // Every pixel has alpha forced to opaque. The scratch arena buffer holds one uint per
        // pixel and is released when the using scope ends, after the upload has run.
        if (data.SourceComp == StbColorComponents.RedGreenBlue)
        {
            args.TextureFormat = TextureFormat.RgbaBytes;
            newTexture = PgTexture.Create(in args);
            using ScratchArena arena = ScratchArena.Get();
            fixed (byte* dataPtr = data.Data)
            {
                var newData = arena.PushArray<uint>(data.Width * data.Height);
                var sourcePtr = 0;
                for (int i = 0; i < newData.Count; i++)
                {
                    uint color = 0xFF000000;
                    // Builds the uint so that its bytes sit in memory as R, G, B, A on either byte
                    // order. For the pixel R=0x10, G=0x20, B=0x30, little-endian gives 0xFF302010
                    // and big-endian gives 0x102030FF, and both are stored as the bytes 10 20 30
                    // FF.
                    if (BitConverter.IsLittleEndian)
                    {
                        color |= dataPtr[sourcePtr + 0];
                        color |= (uint)(dataPtr[sourcePtr + 1] << 8);
                        color |= (uint)(dataPtr[sourcePtr + 2] << 16);
                    }
                    else
                    {
                        color |= (uint)(dataPtr[sourcePtr + 2] << 24);
                        color |= (uint)(dataPtr[sourcePtr + 1] << 16);
                        color |= (uint)(dataPtr[sourcePtr + 0] << 8);
                    }
                    newData.Ptr[i] = color;
                    // The source is tightly packed at three bytes per pixel, so the read cursor
                    // moves 3 while the write index moves 1.
                    sourcePtr += 3;
                }

                newTexture.UploadColorsWithRawBytes(newData.Reinterpret<byte>().AsSpan());
            }
        }
        else if (data.SourceComp == StbColorComponents.RedGreenBlueAlpha)
        {
            args.TextureFormat = TextureFormat.RgbaBytes;
            newTexture = PgTexture.Create(in args);
            // RGBA and grey data already match the texture's bytes per pixel, so the decoded
            // buffer is uploaded without conversion.
            newTexture.UploadColorsWithRawBytes(data.Data);
        }
        else if (data.SourceComp == StbColorComponents.Grey)
        {
            args.TextureFormat = TextureFormat.Byte;
            newTexture = PgTexture.Create(in args);
            newTexture.UploadColorsWithRawBytes(data.Data);
        }
        else
        {
            throw new System.NotImplementedException();
        }

        return newTexture.Handle;
    }

    /// <summary>
    /// Translates the SDL GPU format back to the platform enum. A live texture in a format missing
    /// from this table throws rather than returning a guess.
    /// </summary>
    public static unsafe TextureFormat Tex_GetFormat(ResourceHandle handle)
    {
        if (handle.Data1 != 0)
        {
            var tex = (PgSdlTexture*)handle.Data1;
            return tex->Format switch
            {
                SDL.GPUTextureFormat.R32G32B32A32Float => TextureFormat.RgbaFloats,
                SDL.GPUTextureFormat.R8G8B8A8Unorm => TextureFormat.RgbaBytes,
                SDL.GPUTextureFormat.R8Unorm => TextureFormat.Byte,
                SDL.GPUTextureFormat.R32Float => TextureFormat.Float,
                _ => throw new NotImplementedException("Unimplemented texture format")
            };
        }

        // Reached only for a zero handle. The assert reports it, and the default value is returned
        // for builds where the assert does not stop execution.
        PgDebug.RuntimeAssert(false,
            "Resource handle of texture to get format of was not alive or was not a texture's handle");
        return default;
    }

    public static unsafe TextureFiltering Tex_GetFiltering(ResourceHandle handle)
    {
        if (handle.Data1 != 0)
        {
            var tex = (PgSdlTexture*)handle.Data1;
            return tex->TextureFiltering;
        }

        PgDebug.RuntimeAssert(false,
            "Resource handle of texture to get filtering of was not alive or was not a texture's handle");
        return default;
    }

    public static unsafe void Tex_SetFiltering(ResourceHandle handle, TextureFiltering filtering)
    {
        PgSdlTexture* tex = (PgSdlTexture*)handle.Data1;
        if (tex is not null)
        {
            throw new NotImplementedException("Changing filtering of a live texture is not implemented yet. Do we really need this?");
        }

        PgDebug.RuntimeAssert(false,
            "Resource handle of texture to set filtering on was not alive or was not a texture's handle");
    }

    public static unsafe int Tex_GetWidth(ResourceHandle handle)
    {
        if (handle.Data1 != 0)
        {
            var tex = (PgSdlTexture*)handle.Data1;
            return (int)tex->Width;
        }

        PgDebug.RuntimeAssert(false,
            "Resource handle of texture to get width of was not alive or was not a texture's handle");
        return 0;
    }

    public static unsafe int Tex_GetHeight(ResourceHandle handle)
    {
        if (handle.Data1 != 0)
        {
            var tex = (PgSdlTexture*)handle.Data1;
            return (int)tex->Height;
        }

        PgDebug.RuntimeAssert(false,
            "Resource handle of texture to get height of was not alive or was not a texture's handle");
        return 0;
    }

    public static int Tex_GetMsaaSamples(ResourceHandle handle)
    {
        return 0;
    }

    /// <summary>
    /// The debug name lives in a GCHandle on the native texture struct. The method returns an empty
    /// string when no name was ever set or when the target is not a string.
    /// </summary>
    public static unsafe string Tex_GetName(ResourceHandle handle)
    {
        if (handle.Data1 != 0)
        {
            var tex = (PgSdlTexture*)handle.Data1;
            if (tex->DebugNameHandle.IsAllocated)
            {
                return tex->DebugNameHandle.Target as string ?? "";
            }
            else
            {
                return "";
            }
        }

        PgDebug.RuntimeAssert(false,
            "Resource handle of texture to get name of was not alive or was not a texture's handle");
        return "";
    }

    /// <summary>
    /// Any earlier name handle is freed before the new one is allocated. Without that, each rename
    /// would leave a GCHandle keeping the old string alive forever. The Normal handle keeps the
    /// string reachable but does not pin it.
    /// </summary>
    public static unsafe void Tex_SetName(ResourceHandle handle, string name)
    {
        if (handle.Data1 == 0)
        {
            PgDebug.RuntimeAssert(false,
                "Resource handle of texture to set name on was not alive or was not a texture's handle");
            return;
        }

        var tex = (PgSdlTexture*)handle.Data1;
        if (tex->DebugNameHandle.IsAllocated)
        {
            tex->DebugNameHandle.Free();
        }

        tex->DebugNameHandle = GCHandle.Alloc(name, GCHandleType.Normal);
    }

    /// <summary>
    /// The size comes from the texture's own GetTotalBytes. The raw-byte upload and download paths
    /// check their buffer sizes against this same value.
    /// </summary>
    public static unsafe uint Tex_GetByteSize(ResourceHandle handle)
    {
        if (handle.Data1 != 0)
        {
            var tex = (PgSdlTexture*)handle.Data1;
            return tex->GetTotalBytes();
        }

        PgDebug.RuntimeAssert(false,
            "Resource handle of texture to get name of was not alive or was not a texture's handle");
        return 0;
    }

    /// <summary>
    /// Returns false only for a zero handle. Freeing goes through the device, which owns every
    /// texture, and the caller must not use the handle afterwards.
    /// </summary>
    public static unsafe bool Tex_FreeTexture(ResourceHandle handle)
    {
        if (handle.Data1 != 0)
        {
            var tex = (PgSdlTexture*)handle.Data1;
            PgSdlDevice.Instance.FreeTexture(tex);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Forwards to the region upload using the texture's full size, so colors must hold exactly
    /// Width*Height entries in row-major order.
    /// </summary>
    public static unsafe void Tex_UploadColors(ResourceHandle handle, View<PgColor> colors)
    {
        if (handle.Data1 != 0)
        {
            var tex = (PgSdlTexture*)handle.Data1;
            Tex_UploadColorsRegion(handle, colors, 0, 0, (int)tex->Width, (int)tex->Height);
        }
        else
        {
            PgDebug.RuntimeAssert(false,
                "Resource handle of texture to update colors of was not alive or was not a texture's handle");
        }
    }

    /// <summary>
    /// Converts row-major PgColor values into the texture's storage format, writing straight into
    /// the mapped upload memory. The upload scope's Dispose, at the end of the using block, is what
    /// finishes the transfer, so every write has to happen inside it. Rows are written back to back
    /// with no padding.
    /// </summary>
    public static unsafe void Tex_UploadColorsRegion(ResourceHandle handle, View<PgColor> colors, int x, int y,
        int width, int height)
    {
        if (handle.Data1 != 0)
        {
            var tex = (PgSdlTexture*)handle.Data1;
            PgDebug.RuntimeAssert(colors.Count == (long)width * height,
                "colors.Count == (long)width * height");
            using (var uploadScope = tex->EnterGpuUploadScope((uint)x, (uint)y, (uint)width, (uint)height))
            {
                // Each float channel is multiplied by 255 and truncated by the byte cast. For
                // example 0.5 gives 127.5 and stores 127, while 1.0 stores 255.
                if (tex->Format == SDL.GPUTextureFormat.R8G8B8A8Unorm)
                {
                    for (int i = 0; i < height; i++)
                    {
                        var ptr = uploadScope.MappedUploadPtr + (i * width * 4);
                        for (int j = 0; j < width; j++)
                        {
                            var pxl = colors[i * width + j];
                            var ptrIdx = j * 4;
                            ptr[ptrIdx] = (byte)(pxl.R * 255);
                            ptr[ptrIdx + 1] = (byte)(pxl.G * 255);
                            ptr[ptrIdx + 2] = (byte)(pxl.B * 255);
                            ptr[ptrIdx + 3] = (byte)(pxl.A * 255);
                        }
                    }
                }
                else if (tex->Format == SDL.GPUTextureFormat.R8Unorm)
                {
                    // A single-channel byte texture keeps only the red channel, one byte per
                    // pixel, so the row stride is width bytes.
                    for (int i = 0; i < height; i++)
                    {
                        var ptr = uploadScope.MappedUploadPtr + i * width;
                        for (int j = 0; j < width; j++)
                        {
                            var pxl = colors[i * width + j];
                            ptr[j] = (byte)(pxl.R * 255);
                        }
                    }
                }
                else if (tex->Format == SDL.GPUTextureFormat.R32Float)
                {
                    // A single-channel float texture stores the red value unchanged, four bytes
                    // per pixel.
                    for (int i = 0; i < height; i++)
                    {
                        var ptr = (float*)(uploadScope.MappedUploadPtr + (i * width * 4));
                        for (int j = 0; j < width; j++)
                        {
                            var pxl = colors[i * width + j];
                            ptr[j] = pxl.R;
                        }
                    }
                }
                else if (tex->Format == SDL.GPUTextureFormat.R32G32B32A32Float)
                {
                    // For four-float textures PgColor is copied as-is, one PgColor per texel, with
                    // no per-channel conversion.
                    UnsafeUtils.CopyData(colors.Ptr, (PgColor*)uploadScope.MappedUploadPtr, width * height);
                }
                else
                {
                    throw new NotImplementedException(tex->Format.ToString());
                }
            }
        }
        else
        {
            PgDebug.RuntimeAssert(false,
                "Resource handle of texture to update colors of was not alive or was not a texture's handle");
        }
    }

    /// <summary>
    /// The data must cover the whole texture in its native layout, and the assert checks the byte
    /// count against GetTotalBytes. No format conversion happens here.
    /// </summary>
    public static unsafe void Tex_UploadColorsWithRawBytes(ResourceHandle handle, View<byte> data)
    {
        var tex = (PgSdlTexture*)handle.Data1;
        if (tex is not null)
        {
            PgDebug.RuntimeAssert(data.Count == tex->GetTotalBytes(), "data.Count == tex->GetTotalBytes()");
            tex->UpdateTextureData(data.Ptr, (uint)data.Count);
        }
        else
        {
            PgDebug.RuntimeAssert(false,
                "Resource handle of texture to update colors of was not alive or was not a texture's handle");
        }
    }

    /// <summary>
    /// The expected size is the bytes per texel times the region area. For an RGBA8 region of 16x8
    /// that is 4*16*8 = 512 bytes.
    /// </summary>
    public static unsafe void Tex_UploadColorsRegionWithRawBytes(ResourceHandle handle, View<byte> data, int x, int y,
        int width, int height)
    {
        var tex = (PgSdlTexture*)handle.Data1;
        if (tex is not null)
        {
            PgDebug.RuntimeAssert(data.Count == tex->GetColorByteSize() * width * height,
                "data.Count == tex->GetColorByteSize() * width * height");
            tex->UpdateTextureDataRegion(data.Ptr, (uint)data.Count, (uint)x, (uint)y, (uint)width, (uint)height);
        }
        else
        {
            PgDebug.RuntimeAssert(false,
                "Resource handle of texture to update colors of was not alive or was not a texture's handle");
        }
    }

    /// <summary>
    /// The buffer must hold exactly Width*Height colors. Only four-float textures are read straight
    /// into the caller's buffer. Every other format is first read into a scratch arena copy of the
    /// texture's native bytes, then expanded pixel by pixel.
    /// </summary>
    public static unsafe void Tex_DownloadColors(ResourceHandle handle, View<PgColor> buffer)
    {
        var tex = (PgSdlTexture*)handle.Data1;
        if (tex is not null)
        {
            PgDebug.RuntimeAssert(buffer.Count == tex->Width * tex->Height,
                "buffer.Count == tex->Width * tex->Height");
            if (tex->Format == SDL.GPUTextureFormat.R32G32B32A32Float)
            {
                var viewAsBytes = buffer.Reinterpret<byte>();
                tex->DownloadTextureData(viewAsBytes);
            }
            else
            {
                using var arena = ScratchArena.Get();
                var dataArr = arena.PushArray<byte>(tex->GetTotalBytes());
                tex->DownloadTextureData(dataArr);
                switch (tex->Format)
                {
                    case SDL.GPUTextureFormat.R8G8B8A8Unorm:
                        // Each byte is divided by 255.0, so a stored 255 comes back as 1.0 and a
                        // stored 128 as about 0.502.
                        for (int i = 0; i < buffer.Count; i++)
                        {
                            var eleAddr = i * 4;
                            buffer[i] = new PgColor(dataArr.Ptr[eleAddr] / 255.0f, dataArr.Ptr[eleAddr + 1] / 255.0f,
                                dataArr.Ptr[eleAddr + 2] / 255.0f, dataArr.Ptr[eleAddr + 3] / 255.0f);
                        }

                        break;
                    // Single-channel textures fill only red, and green, blue and alpha come back
                    // as 0, including alpha.
                    case SDL.GPUTextureFormat.R8Unorm:
                        for (int i = 0; i < buffer.Count; i++)
                        {
                            var eleAddr = i;
                            buffer[i] = new PgColor(dataArr.Ptr[eleAddr] / 255.0f, 0, 0, 0);
                        }

                        break;
                    case SDL.GPUTextureFormat.R32Float:
                        // Each 4-byte texel is read as an int and its bit pattern reinterpreted as
                        // a float, with no numeric conversion.
                        var dataIntPtr = (int*)dataArr.Ptr;
                        for (int i = 0; i < buffer.Count; i++)
                        {
                            var values = dataIntPtr[i];
                            buffer[i] = new PgColor(*(float*)&values, 0, 0, 0);
                        }

                        break;
                    default:
                        throw new NotImplementedException(tex->Format.ToString());
                }
            }
        }
        else
        {
            PgDebug.RuntimeAssert(false,
                "Resource handle of texture to download colors from was not alive or was not a texture's handle");
        }
    }

    /// <summary>
    /// Copies the texture's native bytes into the caller's buffer with no conversion, so the buffer
    /// must be sized for the texture's format and dimensions.
    /// </summary>
    public static unsafe void Tex_DownloadColorsWithRawBytes(ResourceHandle handle, View<byte> buffer)
    {
        var tex = (PgSdlTexture*)handle.Data1;
        if (tex is not null)
        {
            tex->DownloadTextureData(buffer);
        }
        else
        {
            PgDebug.RuntimeAssert(false,
                "Resource handle of texture to download colors from was not alive or was not a texture's handle");
        }
    }

    /// <summary>
    /// Returns a snapshot of the device's texture list as handles allocated in the given scratch
    /// arena. The view becomes invalid once that arena is released, and textures created or freed
    /// later are not reflected in it.
    /// </summary>
    public static unsafe View<PgTexture> Tex_GetAllLoadedTextures(ScratchArena scratch)
    {
        var data = PgSdlDevice.Instance.AllTextures;
        var result = scratch.PushArray<PgTexture>(data.Count);
        for (int i = 0; i < data.Count; i++)
        {
            result[i] = new PgTexture
            {
                Handle = new RalnoNia.PlatformLayer.ResourceHandle
                {
                    Data1 = (ulong)data[i].Pointer
                }
            };
        }

        return result;
    }

    /// <summary>
    /// Loads the platform's default font on first use and caches it. If no font loads, for example
    /// when no Linux fallback is found or the OS is none of the three checked, the cached value
    /// stays dead and the next call tries again.
    /// </summary>
    public static PgFont Font_GetDefaultFont(ResourceContextHandle ctx)
    {
        if (!cachedDefaultFont.IsAlive)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                cachedDefaultFont = PgFont.FromResource(DefaultWindowsFontName);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                foreach (var it in DefaultLinuxFontFallbacks)
                {
                    // A missing Linux font only means trying the next name. Other exceptions still
                    // propagate to the caller.
                    try
                    {
                        cachedDefaultFont = PgFont.FromResource(it);
                        if (cachedDefaultFont.IsAlive)
                        {
                            break;
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        //ignored
                    }
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                cachedDefaultFont = PgFont.FromResource(DefaultOSXFontName);
            }
        }

        return cachedDefaultFont;
    }

    /// <summary>
    /// Returns the default handle, with Data1 equal to 0, when PlatformFont cannot find the
    /// identifier. Every Font_ accessor treats that value as dead.
    /// </summary>
    public static ResourceHandle Font_LoadFontFromResourceIdentifier(ResourceContextHandle ctx, string resourceId)
    {
        if (PlatformFont.TryGetFont(resourceId, out var font))
        {
            return new RalnoNia.PlatformLayer.ResourceHandle()
            {
                Data1 = (ulong)GCHandle.ToIntPtr(font.PlatformFontGcHandle)
            };
        }

        return default;
    }

    /// <summary>
    /// Fonts are de-duplicated by name. If the name is already registered, the new bytes are
    /// ignored and the existing font's handle is returned. Otherwise the bytes are copied into a
    /// managed array, so the caller may free its view afterwards, and the new font is registered in
    /// both lookups and in the platform resource list.
    /// </summary>
    public static ResourceHandle Font_LoadFontFromBytes(ResourceContextHandle ctx, string name, View<byte> bytes)
    {
        if (!PlatformFont.FontNameLookup.TryGetValue(name, out var font))
        {
            var arr = bytes.AsSpan().ToArray();
            font = new PlatformFont(arr, name);

            RalnoNia.PlatformLayer.ResourceHandle p = new RalnoNia.PlatformLayer.ResourceHandle
            {
                Data1 = (ulong)GCHandle.ToIntPtr(font.PlatformFontGcHandle)
            };

            PlatformFont.FontResourceLookup[p] = font;
            PlatformFont.FontNameLookup[name] = font;
            PlatformResources.Add(new Resource(ResourceType.Font, p));
        }
        //we dont trust ralnonia not to call create font from bytes messily
        return new RalnoNia.PlatformLayer.ResourceHandle
        {
            Data1 = (ulong)GCHandle.ToIntPtr(font.PlatformFontGcHandle)
        };
    }

    /// <summary>
    /// Disposes the font behind the handle. The method returns true whenever the GCHandle is still
    /// allocated, even if its target is not a PlatformFont.
    /// </summary>
    public static bool Font_FreeFont(ResourceHandle handle)
    {
        GCHandle gcHandle = handle.Data1 == 0 ? (default) : GCHandle.FromIntPtr((nint)handle.Data1);
        if (gcHandle.IsAllocated)
        {
            (gcHandle.Target as PlatformFont)?.Dispose();
            return true;
        }

        return false;
    }

    public static string? Font_GetName(ResourceHandle handle)
    {
        GCHandle gcHandle = handle.Data1 == 0 ? (default) : GCHandle.FromIntPtr((nint)handle.Data1);
        if (gcHandle.IsAllocated && gcHandle.Target is PlatformFont font)
        {
            return font.ResourceId;
        }

        return null;
    }

    public static bool Font_IsAlive(ResourceHandle handle)
    {
        GCHandle gcHandle = handle.Data1 == 0 ? (default) : GCHandle.FromIntPtr((nint)handle.Data1);
        return gcHandle.IsAllocated;
    }

    /// <summary>
    /// The returned view points into the font's pinned byte array. It stays valid only while that
    /// pin is held, so it must not outlive the font.
    /// </summary>
    public static unsafe View<byte> Font_GetFontData(ResourceHandle handle)
    {
        GCHandle gcHandle = handle.Data1 == 0 ? (default) : GCHandle.FromIntPtr((nint)handle.Data1);
        if (gcHandle.Target is PlatformFont font)
        {
            return new View<byte>((byte*)font.BytesGcHandle.AddrOfPinnedObject(), font.FontDataLength);
        }

        throw new Exception("Font not found.");
    }

    /// <summary>
    /// Like the other glyph and metric accessors below, this resolves the GCHandle and forwards to
    /// PlatformFont. It throws when the handle does not lead to a font, instead of returning a
    /// default.
    /// </summary>
    public static float Font_GetGlyphKernAdvance(ResourceHandle handle, int arg2, int arg3)
    {
        GCHandle gch = handle.Data1 == 0 ? (default) : GCHandle.FromIntPtr((nint)handle.Data1);
        if (gch.Target is PlatformFont fnt)
        {
            return fnt.GetGlyphKernAdvance(arg2, arg3);
        }

        throw new Exception("Font not found.");
    }

    /// <summary>
    /// Returns a reference into the font's own glyph storage, so writes through it change the
    /// cached glyph itself.
    /// </summary>
    public static ref PgFontGlyph Font_GetGlyph(ResourceHandle handle, Codepoint codepoint)
    {
        GCHandle gch = handle.Data1 == 0 ? (default) : GCHandle.FromIntPtr((nint)handle.Data1);
        if (gch.Target is PlatformFont fnt)
        {
            return ref fnt.GetGlyph(codepoint);
        }

        throw new Exception("Font not found.");
    }

    public static int Font_GetFontGlyphIndexByCodepoint(ResourceHandle handle, Codepoint codepoint)
    {
        GCHandle gch = handle.Data1 == 0 ? (default) : GCHandle.FromIntPtr((nint)handle.Data1);
        if (gch.Target is PlatformFont fnt)
        {
            return fnt.GetFontGlyphIndexByCodepoint(codepoint);
        }

        throw new Exception("Font not found.");
    }

    public static ref PgFontGlyph Font_GetGlyphByFontIndex(ResourceHandle handle, int fontGlyphIndex)
    {
        GCHandle gch = handle.Data1 == 0 ? (default) : GCHandle.FromIntPtr((nint)handle.Data1);
        if (gch.Target is PlatformFont fnt)
        {
            return ref fnt.GetGlyphByFontIndex(fontGlyphIndex);
        }

        throw new Exception("Font not found.");
    }

    public static PgFontVerticalMetrics Font_GetFontVMetrics(ResourceHandle handle, float pxSize)
    {
        GCHandle gch = handle.Data1 == 0 ? (default) : GCHandle.FromIntPtr((nint)handle.Data1);
        if (gch.Target is PlatformFont fnt)
        {
            return fnt.GetVMetrics(pxSize);
        }

        throw new Exception("Font not found.");
    }

    /// <summary>
    /// Detects a byte-order mark and returns its encoding and length so the caller can skip it.
    /// UTF-32 LE must be checked before UTF-16 LE, because FF FE is a prefix of FF FE 00 00. Input
    /// with no recognised mark is treated as UTF-8 with nothing skipped.
    /// </summary>
    internal static (Encoding, int) GetByteOrderMark(Span<byte> src)
    {
        Span<byte> a = [0xEF, 0xBB, 0xBF];
        if (StartsWith(src, a)) return (Encoding.UTF8, a.Length);
        Span<byte> b = [0xff, 0xfe, 0, 0];
        if (StartsWith(src, b)) return (Encoding.UTF32, b.Length);
        Span<byte> c = [0xff, 0xfe];
        if (StartsWith(src, c)) return (Encoding.Unicode, c.Length);
        Span<byte> d = [0xfe, 0xff];
        if (StartsWith(src, d)) return (Encoding.BigEndianUnicode, d.Length);
        return (Encoding.UTF8, 0);
    }

    /// <summary>
    /// Returns false when the prefix is longer than the data, so a 1-byte input never matches a
    /// 2-byte mark. An empty prefix always matches.
    /// </summary>
    internal static bool StartsWith(Span<byte> view, Span<byte> start)
    {
        if (start.Length > view.Length)
            return false;
        for (int i = 0; i < start.Length; ++i)
            if (view[i] != start[i]) return false;
        return true;
    }

    /// <summary>
    /// A file is read into a view from ctx sized to its length. ReadExactly throws if fewer bytes
    /// arrive than that. The caller owns the result and frees it through the same allocation
    /// context.
    /// </summary>
    public static bool Resource_TryLoadBytesFromResourceIdentifier(AllocationContext ctx, string pathOrName,
        out View<byte> result)
    {
        if (SDL3Platform.TryResolveFilePath(pathOrName, out var realPath))
        {
            using var stream = File.OpenRead(realPath);
            long count = stream.Length;
            result = ctx.AllocView<byte>(count);
            stream.ReadExactly(result.AsSpan());
            return true;
        }
        else
        {
            return TryLoadAssemblyResource(ctx, pathOrName, out result);
        }
    }

    /// <summary>
    /// A file path is decoded by StreamReader, which detects the encoding. An embedded resource is
    /// decoded using GetByteOrderMark. The char view is allocated from ctx and returned to the
    /// caller.
    /// </summary>
    public static unsafe bool Resource_TryLoadStringFromResourceIdentifier(AllocationContext ctx, string pathOrName,
        out View<char> result)
    {
        if (SDL3Platform.TryResolveFilePath(pathOrName, out var realPath))
        {
            // The file is tried up to ten times, sleeping 1 ms after each IOException. If every
            // attempt fails, the method falls through and returns false with a default result.
            for (int i = 0; i < 10;)
            {
                try
                {
                    using FileStream fs = File.OpenRead(realPath);
                    using var reader = new StreamReader(fs);
                    //make sure that encoding has been set by peeking
                    reader.Peek();
                    var encoding = reader.CurrentEncoding;
                    // GetMaxCharCount gives an upper bound from the byte length. The view is then
                    // sliced to the characters actually read, but the unused capacity stays part
                    // of the allocation.
                    long maxCharCount = encoding.GetMaxCharCount((int)fs.Length);
                    result = ctx.AllocView<char>(maxCharCount);
                    var readCharCount = reader.ReadBlock(result.AsSpan());
                    result = result.Slice(0, readCharCount);
                    return true;
                }
                catch (IOException)
                {
                    i++;
                    Thread.Sleep(1);
                }
            }
        }
        else
        {
            if (TryLoadAssemblyResource(ctx, pathOrName, out var bytes))
            {
                try
                {
                    Span<byte> bytesSpan = bytes.AsSpan();
                    var (encoding, byteOrder) = GetByteOrderMark(bytesSpan);
                    bytesSpan = bytesSpan.Slice(byteOrder);
                    // GetCharCount is exact for these bytes, so no slicing is needed afterwards.
                    long maxCharCount = encoding.GetCharCount(bytesSpan);
                    result = ctx.AllocView<char>(maxCharCount);
                    encoding.GetChars(bytesSpan, result.AsSpan());
                    return true;
                }
                finally
                {
                    // The temporary resource bytes are freed whether decoding succeeds or throws.
                    // Only the char result stays allocated.
                    ctx.Free(bytes.Ptr);
                }
            }
        }

        result = default;
        return false;
    }

    /// <summary>
    /// Looks the name up among the entry assembly's manifest resources, which must match exactly.
    /// The bytes are allocated from ctx and read in full.
    /// </summary>
    public static bool TryLoadAssemblyResource(AllocationContext ctx, string resource, out View<byte> result)
    {
        var entry = Assembly.GetEntryAssembly();
        using var stream = entry!.GetManifestResourceStream(resource);
        if (stream != null)
        {
            result = ctx.AllocView<byte>(stream.Length);
            stream.ReadExactly(result.AsSpan());
            return true;
        }

        result = default;
        return false;
    }

    /// <summary>
    /// Same lookup as the overload above, but it returns a new managed array, and on failure bytes
    /// is null with the method returning false.
    /// </summary>
    public static bool TryLoadAssemblyResource(string resource, out byte[] bytes)
    {
        var entry = Assembly.GetEntryAssembly();
        using var stream = entry!.GetManifestResourceStream(resource);
        if (stream != null)
        {
            bytes = new byte[stream.Length];
            stream.ReadExactly(bytes, 0, (int)stream.Length);
            return true;
        }

        bytes = null!;
        return false;
    }
}
