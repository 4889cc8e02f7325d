using System;
using System.Numerics;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using RalnoNia.PlatformLayer.Optional.Debugger;
using SDL3;

namespace RalnoNia.SDL3;

public enum PlatformType
{
    Windows,
    OSX,
    Linux,
    Unknown
}

public enum Sdl3GpuDriver
{
    None,
    Vulkan,
    Direct3D12,
    Metal
}

[Flags]
public enum Sdl3PlatformFlags
{
    None = 0,
    GraphicsDebugLayer = 1 << 0,
    NoDebugger = 1 << 1,
    CpuFirstFrames = 1 << 2
}

public struct Sdl3PlatformOptions
{
    public Sdl3PlatformFlags Flags;
    public string GlyphCachePath;
    public AllocationContextCreationFlags AllocatorFlags;
}

public enum WindowCreationFlags
{
    HideUntilFirstFrameIsReady = 1 << 0
}

public struct WindowCreationArgs
{
    public AllocationContext AllocationContext;
    public Gui Gui;
    public string Title;
    public int PositionX;
    public int PositionY;
    public int Width;
    public int Height;
    public WindowCreationFlags Flags;
    public SDL.GPUSampleCount MsaaSampleCount;
    public DebuggerResources DebuggerResources;
    public DebuggerTheme DebuggerTheme;
    public GuiWindowConfig? Config;
}
