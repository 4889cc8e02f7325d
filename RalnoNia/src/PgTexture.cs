/*
 * A texture owned by the platform layer, known here by its resource handle. Every query and
 * upload goes through the platform's function table (Platform.Spec). The white texture is made
 * on first use: one white pixel that untextured geometry samples.
 */
using RalnoNia.PlatformLayer;

namespace RalnoNia;

public unsafe struct PgTexture : IDisposable
{
    public ResourceHandle Handle;

    private static PgTexture whiteTexture;

    public static PgTexture WhiteTexture
    {
        get
        {
            // The static copy stays zeroed until the first read, so the white texture is created
            // lazily and every later read returns the same handle.
            if (whiteTexture.Handle.IsZero())
            {
                // A single pixel with point filtering samples as plain white at any UV.
                var texture = Create(1, 1, TextureFormat.RgbaFloats, TextureFiltering.Point);
                PgColor white = PgColor.White;
                // The view points at a stack local, so it is valid only for the duration of this
                // upload call.
                texture.UploadColors(new View<PgColor>(&white, 1));
                whiteTexture = texture;
            }
            return whiteTexture;
        }
    }

    public bool IsAlive => Handle.IsNotZero();
    /// <summary>
    /// These properties hold no cached values; each read is a call into the platform's function
    /// table using the handle.
    /// </summary>
    public int Width => Platform.Spec.Tex_GetWidth(Handle);
    public int Height => Platform.Spec.Tex_GetHeight(Handle);
    public int MsaaSamples => Platform.Spec.Tex_GetMsaaSamples(Handle);
    public TextureFormat Format => Platform.Spec.Tex_GetFormat(Handle);

    public TextureFiltering Filtering
    {
        get => Platform.Spec.Tex_GetFiltering(Handle);
        set => Platform.Spec.Tex_SetFiltering(Handle, value);
    }

    public static PgTexture Create(in PgTextureArgs args)
    {
        // Textures made here belong to the platform's default resource context.
        return new PgTexture { Handle = Platform.Spec.Tex_CreateTexture(Platform.DefaultResourceContextHandle, args) };
    }

    public static PgTexture Create(int width, int height, TextureFormat format, TextureFiltering filtering)
    {
        return Create(new PgTextureArgs
        {
            Width = width,
            Height = height,
            TextureFormat = format,
            TextureFiltering = filtering,
        });
    }

    /// <summary>Decodes an encoded image (PNG, JPEG...) into a new texture.</summary>
    public static PgTexture FromBytes(byte[] encodedBytes)
    {
        // The byte array stays pinned only inside this block, so the platform has to finish
        // reading it before the call returns.
        fixed (byte* ptr = encodedBytes)
        {
            return new PgTexture
            {
                Handle = Platform.Spec.Tex_LoadTextureFromEncodedBytes(Platform.DefaultResourceContextHandle,
                    new View<byte>(ptr, encodedBytes.Length))
            };
        }
    }

    public string GetName() => Platform.Spec.Tex_GetName(Handle);
    public void SetName(string name) => Platform.Spec.Tex_SetName(Handle, name);
    public uint GetByteSize() => Platform.Spec.Tex_GetByteSize(Handle);

    public void UploadColors(View<PgColor> colors) => Platform.Spec.Tex_UploadColors(Handle, colors);

    public void UploadColors(ReadOnlySpan<PgColor> colors)
    {
        // Pins the span and passes it on to the View overload, with its length as the colour
        // count.
        fixed (PgColor* ptr = colors)
            UploadColors(new View<PgColor>(ptr, colors.Length));
    }

    public void UploadColorsWithRawBytes(ReadOnlySpan<byte> bytes)
    {
        // The count passed is the byte length, not a colour count; the platform decides how the
        // bytes map to pixels.
        fixed (byte* ptr = bytes)
            Platform.Spec.Tex_UploadColorsWithRawBytes(Handle, new View<byte>(ptr, bytes.Length));
    }

    public void DownloadColors(View<PgColor> colors) => Platform.Spec.Tex_DownloadColors(Handle, colors);

    /// <summary>Frees the platform texture; this handle (not its copies) becomes zero.</summary>
    public void Dispose()
    {
        // A zero handle returns early, so calling Dispose twice on the same value frees the
        // texture only once.
        if (Handle.IsZero())
            return;
        Platform.Spec.Tex_FreeTexture(Handle);
        Handle = default;
    }

    /// <summary>
    /// A dead texture skips GetName, so the platform is not asked for the name of a handle that is
    /// zero.
    /// </summary>
    public override string ToString() => IsAlive ? $"{GetName()} ({Handle})" : $"Texture({Handle})";
}
