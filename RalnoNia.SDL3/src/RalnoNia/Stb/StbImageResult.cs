/*
 * Decodes encoded image bytes with StbImageSharp into a plain holder of width, height, source
 * components and pixel bytes, converting the pixels to the requested component layout while
 * decoding.
 */
using StbImageSharp;

namespace RalnoNia.Stb;

/// <summary>An image decoded by StbImageSharp: its size, the components it was stored with, and its pixels.</summary>
public class StbImageResult
{
    public int Width;
    public int Height;
    public StbColorComponents SourceComp;
    public byte[] Data = [];

    public static StbImageResult FromByteData(byte[] bytes, StbColorComponents requiredComponents)
    {
        var image = ImageResult.FromMemory(bytes, (ColorComponents)requiredComponents);
        return new StbImageResult
        {
            Width = image.Width,
            Height = image.Height,
            SourceComp = (StbColorComponents)image.SourceComp,
            Data = image.Data,
        };
    }

    /// <summary>
    /// The view's contents are first copied into a new array, because the decoding overload above
    /// takes a byte[].
    /// </summary>
    public static StbImageResult FromByteData(View<byte> bytes, StbColorComponents requiredComponents)
        => FromByteData(bytes.AsSpan().ToArray(), requiredComponents);
}
