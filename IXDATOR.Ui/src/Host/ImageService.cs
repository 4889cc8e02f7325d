using System.Numerics;
using RalnoNia;
using IXDATOR.BaseModel;
using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data;

namespace IXDATOR.Ui.Host;

public class ImageService
{
    private readonly IBlobStore blobs;
    
    internal ImageService(IBlobStore blobs)
    {
        this.blobs = blobs;
    }
    
    /// <summary>The cached render of one image: whether it is still loading, and its texture once
    /// loaded.</summary>
    public record struct ImageResponse
    {
        public bool IsLoading;
        public PgTexture PgTexture;  // read from cache
    }
    
    private Dictionary<ImageHandle, ImageResponse> imageCache = new();

    /// <summary>The cached texture for an image; <see cref="ImageResponse.IsLoading"/> while it loads.
    /// Starts a load if this image's bytes aren't cached yet.</summary>
    public ImageResponse GetTexture(ImageHandle imageHandle)
    {
        if (imageCache.TryGetValue(imageHandle, out var cached))
            return cached;
        // we store an empty texture
        ImageResponse response = new ImageResponse()
        {
            IsLoading = true,
            PgTexture = default,
        };
        
        imageCache.Add(imageHandle, response);
        ClientData.RunAsync(async () =>
        {
            var img = await GetFullResolutionImage(imageHandle);
            var cachedImageBuffer = imageCache[imageHandle];
            cachedImageBuffer.IsLoading = false;
            if (!img.IsStub)
                cachedImageBuffer.PgTexture = PgTexture.FromBytes(img.Data);
            imageCache[imageHandle] = cachedImageBuffer;
        });
        return response;
    }

    public async Task<Image> GetFullResolutionImage(ImageHandle imageHandle)
    {
        if (imageHandle.Guid != Guid.Empty)
        {
            // the full-resolution image is stored in the "images" bucket under "<guid>+FullResolution"
            try
            {
                var bytes = await blobs.GetAsync(ConstructImageKey(imageHandle));
                if (bytes is not null)
                    return new Image {Data = bytes, Width = imageHandle.Width, Height = imageHandle.Height };
            }
            catch (KeyNotFoundException)
            {
                // no blob under this handle: answered with the stub below
            }
        }

        return new Image {Data = [], Width = imageHandle.Width, Height = imageHandle.Height, IsStub = true};
    }

    private static BlobKey ConstructImageKey(ImageHandle imageHandle) => new("images", $"{imageHandle.Guid}+FullResolution");
    
    /// <summary>Reads the file at <paramref name="valueFilePath"/> as raw image-file bytes and stores them
    /// under a new image handle, so the per-platform file-picking code doesn't have to know about the
    /// storage key.</summary>
    public async Task<ImageHandle> UploadImage(string valueFilePath)
    {
        var guid = Guid.NewGuid();
        var handle = new ImageHandle {Guid = guid, Width = 0, Height = 0};
        var key = ConstructImageKey(handle);
        var bytes = await System.IO.File.ReadAllBytesAsync(valueFilePath);
        await blobs.PutAsync(key, bytes);
        return handle;
    }
}

public class Image
{
    public bool IsStub;
    public byte[] Data;
    public int Width;
    public int Height;
}
