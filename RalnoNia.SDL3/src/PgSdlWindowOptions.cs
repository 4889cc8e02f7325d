/*
 * Holds window creation settings. The parameterless constructor sets defaults of 1280x800,
 * resizable, shown at start, 4x MSAA, immediate presentation and SDR composition; the titled
 * constructor chains to it and overrides only the title and size.
 */
using SDL3;

namespace RalnoNia.SDL3;

public struct PgSdlWindowOptions
{
    public string? Title;
    public int Width;
    public int Height;
    public bool Resizable;
    public bool HiddenAtStart;
    public SDL.GPUSampleCount MsaaSampleCount;
    public SDL.GPUPresentMode PresentMode;
    public SDL.GPUSwapchainComposition SwapchainComposition;

    /// <summary>
    /// `new PgSdlWindowOptions()` runs this constructor and gets these defaults, but
    /// `default(PgSdlWindowOptions)` still has all fields zero or null.
    /// </summary>
    public PgSdlWindowOptions()
    {
        HiddenAtStart = false;
        Title = "RalnoNia Application";
        Width = 1280;
        Height = 800;
        Resizable = true;
        MsaaSampleCount = SDL.GPUSampleCount.Index4;
        PresentMode = SDL.GPUPresentMode.Immediate;
        SwapchainComposition = SDL.GPUSwapchainComposition.SDR;
    }

    public PgSdlWindowOptions(string? title, int width = 1280, int height = 800) : this()
    {
        Title = title;
        Width = width;
        Height = height;
    }
}
