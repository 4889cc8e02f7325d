/*
 * Loads fonts embedded in this assembly: EmbeddedResources reads a manifest resource into bytes,
 * and the Fonts static constructor builds four Inter weights as PgFont instances before Fonts is
 * first used.
 */
using RalnoNia;

namespace IXDATOR.Ui;

public static class EmbeddedResources
{
    public static byte[] Read(string name)
    {
        using Stream stream = typeof(EmbeddedResources).Assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException($"Resource '{name}' not found."); 
        // The buffer is sized from Stream.Length, and ReadExactly either fills it completely or
        // throws.
        byte[] bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    public static PgFont Font(string name) => PgFont.FromBytes(name, Read(name));
}

public class Fonts {
    public static PgFont FontRegular, FontMedium, FontSemiBold, FontBold;

    static Fonts() {
        FontRegular  = EmbeddedResources.Font("Fonts/Inter_18pt-Regular.ttf");
        FontMedium   = EmbeddedResources.Font("Fonts/Inter_18pt-Medium.ttf");
        FontSemiBold = EmbeddedResources.Font("Fonts/Inter_18pt-SemiBold.ttf");
        FontBold     = EmbeddedResources.Font("Fonts/Inter_18pt-Bold.ttf");
    }
}
