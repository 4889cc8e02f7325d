using RalnoNia.SDL3;

namespace IXDATOR.Tests;

/// <summary>
/// The SDL3 platform layer, started once for the whole test run as the program starts it: the core
/// (textures, fonts, resources) for every gui test, and video too for the tests that open windows.
/// </summary>
static class TestPlatform
{
    static readonly object Lock = new();
    static bool videoStarted;

    public static void Core()
    {
        lock (Lock)
        {
            if (!SDL3Platform.IsInitialized())
                SDL3Platform.InitCore();
        }
    }

    public static void Video()
    {
        lock (Lock)
        {
            Core();
            if (videoStarted) return;
            SDL3Platform.InitVideo();
            SDL3Platform.EnsureDevice();
            videoStarted = true;
        }
    }
}
