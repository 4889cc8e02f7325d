/*
 * Brings up the SDL3 platform layer for the process. InitCore picks the GPU backend, records the
 * directories used to resolve relative files, runs core initialization with a callback that builds
 * platform resources and graphics, and starts watching .pss files. InitVideo then starts SDL, and
 * EnsureDevice or AttachDevice supplies the GPU device and builds the main shaders; the Init
 * overloads run these three steps in that order. With the CpuFirstFrames flag, the device is
 * created on a background thread, which announces readiness through a registered SDL event.
 * Stylesheet changes only set a flag, which ProcessPendingStyleSheetReload consumes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using RalnoNia.Debugging;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using RalnoNia.RustRenderer;
using RalnoNia.PlatformLayer.Optional.Text;
using SDL3;

namespace RalnoNia.SDL3;

public static partial class SDL3Platform
{
    /// <summary>
    /// Switched to 1 by InitCore through Interlocked.Exchange, so a second initialization is caught
    /// even when two threads race; IsInitialized and AssertInitialized read it.
    /// </summary>
    private static int initialized = 0;
    /// <summary>
    /// Same one-shot guard as initialized, owned by InitVideo and read by AssertVideoInitialized.
    /// </summary>
    private static int videoInitialized = 0;
    private static System.IO.FileSystemWatcher? pssFileWatcher;
    /// <summary>
    /// Volatile because FileSystemWatcher callbacks and UpdateApplication write it from other
    /// threads, while ProcessPendingStyleSheetReload reads and clears it.
    /// </summary>
    private static volatile bool pendingStyleSheetReload = false;

    public static readonly PlatformType CurrentPlatform;
    public static Sdl3PlatformOptions Options;
    /// <summary>
    /// Holds the platform default from the static constructor until InitCore overwrites it;
    /// AttachDevice uses it to choose shader bytecode.
    /// </summary>
    public static Sdl3GpuDriver GpuDriver { get; private set; }
    public static SDL.InitFlags InitFlags = SDL.InitFlags.Video;
    /// <summary>
    /// Direct3D12 and any other value map to no window flag.
    /// </summary>
    public static SDL.WindowFlags GpuDriverWindowFlag => GpuDriver switch
    {
        Sdl3GpuDriver.Vulkan => SDL.WindowFlags.Vulkan,
        Sdl3GpuDriver.Metal => SDL.WindowFlags.Metal,
        _ => default,
    };
    /// <summary>
    /// Null until AttachDevice creates the shaders from the bytecode matching GpuDriver.
    /// </summary>
    public static unsafe PgSdlShader* MainVertexShader;
    public static unsafe PgSdlShader* MainFragmentShader;

    public static string? CallingAssemblyDirectory;
    /// <summary>
    /// Set by FindProjectRootDirectory only when the entry or calling assembly has a file location.
    /// </summary>
    public static string? CallingAssemblyProjectRootDirectory;
    public static bool CallingAssemblyHasCsProjectRoot = false;

    public static PgRustRenderer? PreparedCpuRenderer;

    /// <summary>
    /// True from the background device start in InitVideo until AttachDevice runs; while it is set,
    /// EnsureDevice does not create a device synchronously.
    /// </summary>
    public static bool CreatingDevice;
    /// <summary>
    /// Written by the background thread and read through CreatedDevice; it stays zero if device
    /// creation panicked.
    /// </summary>
    private static IntPtr createdDevice;
    /// <summary>
    /// Registered only when CpuFirstFrames is set; otherwise it keeps its zero value.
    /// </summary>
    public static uint DeviceReadyEventType;

    static SDL3Platform()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            CurrentPlatform = PlatformType.Windows;
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            CurrentPlatform = PlatformType.OSX;
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            CurrentPlatform = PlatformType.Linux;
        else
            CurrentPlatform = PlatformType.Unknown;

        // Gives GpuDriverWindowFlag a valid backend before InitCore has run.
        GpuDriver = DefaultGpuDriver();
    }

    public static bool IsInitialized() => initialized == 1;

    public static void Init()
    {
        // Uses the entry assembly to locate the application, falling back to the calling assembly
        // when there is no entry assembly.
        InitCore(DefaultGpuDriver(), System.Reflection.Assembly.GetEntryAssembly()
            ?? System.Reflection.Assembly.GetCallingAssembly());
        InitVideo();
        EnsureDevice();
    }

    public static void Init(Sdl3GpuDriver gpuDriver)
    {
        InitCore(gpuDriver, System.Reflection.Assembly.GetEntryAssembly()
            ?? System.Reflection.Assembly.GetCallingAssembly());
        InitVideo();
        EnsureDevice();
    }

    public static void InitCore()
    {
        InitCore(DefaultGpuDriver(), System.Reflection.Assembly.GetEntryAssembly()
            ?? System.Reflection.Assembly.GetCallingAssembly());
    }

    private static Sdl3GpuDriver DefaultGpuDriver() => CurrentPlatform switch
    {
        PlatformType.Windows => Sdl3GpuDriver.Direct3D12,
        PlatformType.OSX => Sdl3GpuDriver.Metal,
        _ => Sdl3GpuDriver.Vulkan,
    };

    /// <summary>
    /// A second call panics; when Panic returns, the method exits before touching any state.
    /// </summary>
    private static unsafe void InitCore(Sdl3GpuDriver gpuDriver, System.Reflection.Assembly callingAssembly)
    {
        if (Interlocked.Exchange(ref initialized, 1) != 0)
        {
            PgDebug.Panic("Platform layer has already been initialized!");
            return;
        }

        if (Options.GlyphCachePath != null)
            SdfFontAtlas.GlyphCache = new PgFileGlyphCache(Options.GlyphCachePath);

        // A zero enum value means no choice was made, so a call such as Init(default) on Windows
        // still ends up with Direct3D12.
        GpuDriver = gpuDriver == 0 ? DefaultGpuDriver() : gpuDriver;

        var callingAssemblyName = callingAssembly.Location;
        // Location is empty for assemblies with no file on disk, such as single-file bundles; then
        // the base directory is used and the project-root search is skipped, so
        // CallingAssemblyHasCsProjectRoot stays false.
        if (string.IsNullOrEmpty(callingAssemblyName))
            CallingAssemblyDirectory = AppContext.BaseDirectory;
        else
        {
            CallingAssemblyDirectory = System.IO.Path.GetDirectoryName(callingAssemblyName);
            FindProjectRootDirectory(callingAssemblyName);
        }

        // Core initialization receives InitPlatformResources as an unmanaged function pointer
        // instead of calling it here.
        RalnoNiaCore.Init(CreatePlatformSpec(), &InitPlatformResources);
        // Runs after the directories are known, because the watch path is derived from them.
        EnableStyleSheetHotReload();
    }

    public static unsafe void CreateCpuRenderer()
    {
        PreparedCpuRenderer = PgRustRenderer.Create(
            0,
            &PgSdlHost.ResolveCpuTexture,
            null);
    }

    public static void InitVideo()
    {
        if (Interlocked.Exchange(ref videoInitialized, 1) != 0)
        {
            PgDebug.Panic("SDL video has already been initialized!");
            return;
        }

        InitSDL3();
        // Without the flag, no thread starts and EnsureDevice later creates the device
        // synchronously.
        if (!Options.Flags.HasFlag(Sdl3PlatformFlags.CpuFirstFrames))
            return;

        // Registered before the thread starts, so the event it pushes carries the right type.
        DeviceReadyEventType = SDL.RegisterEvents(1);
        CreatingDevice = true;
        // A background thread, so it does not keep the process alive if creation hangs.
        new Thread(CreateDeviceInBackground) { Name = "GPU device", IsBackground = true }.Start();
    }

    private static void CreateDeviceInBackground()
    {
        try
        {
            // Volatile.Write pairs with the Volatile.Read in CreatedDevice, so a thread that sees
            // the ready event also sees the handle.
            Volatile.Write(ref createdDevice, PgSdlDevice.CreateDeviceHandle());
        }
        catch (PanicException e)
        {
            // No GPU device here: the host stays on the CPU renderer.
            Issues.LogError(e.Message);
            return;
        }
        // The ready event is pushed only after a handle was stored; the catch path returns before
        // this.
        SDL.Event ev = new() { Type = DeviceReadyEventType };
        SDL.PushEvent(ref ev);
    }

    public static void EnsureDevice()
    {
        // Does nothing when a device is already attached or a background creation is still in
        // progress.
        if (!PgSdlDevice.Instance.HasDevice && !CreatingDevice)
            AttachDevice(PgSdlDevice.CreateDeviceHandle());
    }

    private static void InitPlatformResources()
    {
        PlatformResources.Init();
        InitGraphics();
    }

    /// <summary>
    /// The types argument is ignored; every call only marks a reload as pending.
    /// </summary>
    internal static void UpdateApplication(Type[] types)
    {
        Console.WriteLine("RalnoNia hot-reload detected; reloading stylesheets.");
        pendingStyleSheetReload = true;
    }

    private static void EnableStyleSheetHotReload()
    {
        using var profile = StartupProfiler.Begin("SDL3Platform." + nameof(EnableStyleSheetHotReload));
        // The project root is preferred so that edits in the source tree are seen, not just copies
        // in the output folder.
        var watchPath = CallingAssemblyHasCsProjectRoot
            ? CallingAssemblyProjectRootDirectory
            : CallingAssemblyDirectory;
        // With no usable directory, no watcher is created and file changes never trigger a reload.
        if (string.IsNullOrEmpty(watchPath) || !Directory.Exists(watchPath))
            return;

        pssFileWatcher = new System.IO.FileSystemWatcher
        {
            Path = watchPath,
            Filter = "*.pss",
            IncludeSubdirectories = true,
            NotifyFilter = System.IO.NotifyFilters.FileName
                         | System.IO.NotifyFilters.DirectoryName
                         | System.IO.NotifyFilters.Attributes
                         | System.IO.NotifyFilters.Size
                         | System.IO.NotifyFilters.LastWrite
                         | System.IO.NotifyFilters.CreationTime
                         | System.IO.NotifyFilters.Security
        };
        // Every change kind only sets the flag; the reload itself happens when
        // ProcessPendingStyleSheetReload is next called.
        static void OnChanged(object sender, System.IO.FileSystemEventArgs eventArgs)
            => pendingStyleSheetReload = true;
        pssFileWatcher.Changed += OnChanged;
        pssFileWatcher.Created += OnChanged;
        pssFileWatcher.Deleted += OnChanged;
        pssFileWatcher.Renamed += OnChanged;
        pssFileWatcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Consumes a pending stylesheet filesystem change by reloading every
    /// stylesheet that has a source. Returns true if a reload was performed.
    /// </summary>
    public static bool ProcessPendingStyleSheetReload()
    {
        using var profile = StartupProfiler.Begin("SDL3Platform." + nameof(ProcessPendingStyleSheetReload));
        if (!pendingStyleSheetReload)
            return false;
        // Cleared before reloading, so a change that arrives during the reload sets the flag again
        // and causes another pass.
        pendingStyleSheetReload = false;
        StyleSheet.ResetStylesAndReloadAndReprocessAllStyleSheetsWithSources();
        return true;
    }

    /// <summary>
    /// Walks up from the assembly directory looking for a .csproj named after the assembly: for
    /// /a/b/bin/Debug/App.dll it checks for App.csproj in /a/b/bin/Debug, then /a/b/bin, then /a/b,
    /// and so on until it reaches the root.
    /// </summary>
    private static void FindProjectRootDirectory(string callingAssemblyName)
    {
        var csprojName = Path.GetFileNameWithoutExtension(callingAssemblyName) + ".csproj";
        var dir = CallingAssemblyDirectory;
        while (dir != null)
        {
            if (File.Exists(Path.Combine(dir, csprojName)))
            {
                CallingAssemblyProjectRootDirectory = dir;
                CallingAssemblyHasCsProjectRoot = true;
                return;
            }
            var parent = Directory.GetParent(dir)?.FullName;
            // Stops if the parent equals the current directory, as a guard against looping forever
            // at the root.
            if (parent == dir)
                break;
            dir = parent;
        }
        // Clears any earlier result when no project file was found.
        CallingAssemblyProjectRootDirectory = null;
        CallingAssemblyHasCsProjectRoot = false;
    }

    public static string ResolveFilePath(string path)
    {
        using var profile = StartupProfiler.Begin("SDL3Platform." + nameof(ResolveFilePath));
        // Rooted paths are returned unchanged without checking whether the file exists.
        if (Path.IsPathRooted(path))
            return path;

        // The project root is checked first, so a source-tree file wins over its copy in the
        // output directory.
        if (CallingAssemblyHasCsProjectRoot)
        {
            var projectRootPath = Path.Combine(CallingAssemblyProjectRootDirectory!, path);
            if (File.Exists(projectRootPath))
                return projectRootPath;
        }

        // Relies on InitCore having set CallingAssemblyDirectory.
        var callingAssemblyPath = Path.Combine(CallingAssemblyDirectory!, path);
        if (File.Exists(callingAssemblyPath))
            return callingAssemblyPath;

        // When nothing matches, the path is returned as given and is later resolved against the
        // current directory.
        return path;
    }

    /// <summary>
    /// Searches in the same order as ResolveFilePath but reports whether the file exists; a rooted
    /// path that is missing returns false with resolvedPath set to it.
    /// </summary>
    public static bool TryResolveFilePath(string path, out string resolvedPath)
    {
        if (Path.IsPathRooted(path))
        {
            resolvedPath = path;
            return File.Exists(path);
        }

        if (CallingAssemblyHasCsProjectRoot)
        {
            var projectRootPath = Path.Combine(CallingAssemblyProjectRootDirectory!, path);
            if (File.Exists(projectRootPath))
            {
                resolvedPath = projectRootPath;
                return true;
            }
        }

        var callingAssemblyPath = Path.Combine(CallingAssemblyDirectory!, path);
        if (File.Exists(callingAssemblyPath))
        {
            resolvedPath = callingAssemblyPath;
            return true;
        }

        resolvedPath = path;
        return false;
    }

    public static void AssertInitialized()
        => PgDebug.RuntimeAssert(initialized == 1,
            "Platform layer has not been initialized; call SDL3Platform.Init() to initialize it.");

    public static void AssertVideoInitialized()
        => PgDebug.RuntimeAssert(videoInitialized == 1,
            "SDL video has not been initialized; call SDL3Platform.Init() or SDL3Platform.InitVideo() first.");

    private static unsafe void InitGraphics()
    {
        PgSdlDevice.Instance.Initialize(AllocationContext.CreateAllocationContext("RalnoNia GPU Device", Options.AllocatorFlags));
        // Creates a 1x1 fallback texture for use when a texture is missing.
        PgSdlTexture.MissingTexture = PgSdlDevice.Instance.CreateTexture(new PgTextureArgs
        {
            Width         = 1,
            Height        = 1,
            TextureFormat = TextureFormat.RgbaBytes,
            TextureFiltering = TextureFiltering.Linear,
            DebugName     = "Empty Texture",
            IsRenderTarget  = false,
        });
        // The four bytes are the RGBA values of the single pixel.
        PgSdlTexture.MissingTexture->UpdateTextureData(new byte[] { 255, 0, 255, 255 });
    }

    public static IntPtr CreatedDevice => Volatile.Read(ref createdDevice);

    public static unsafe void AttachDevice(IntPtr handle)
    {
        using var profile = StartupProfiler.Begin("SDL3Platform." + nameof(AttachDevice));
        // Cleared first, so EnsureDevice does not start a second creation once a handle is being
        // attached.
        CreatingDevice = false;
        PgSdlDevice.Instance.AttachDevice(handle);
        var backend = SDL.GetGPUDeviceDriver(PgSdlDevice.Instance.Handle);
        Console.WriteLine("SDL GPU backend: " + backend);
        LogGPUDevicePropertiesIfSDLSupportsIt();
        // The bytecode format follows GpuDriver, not the backend the device reports; Vulkan and
        // any other value use SPIR-V.
        MainVertexShader = PgSdlDevice.Instance.CreateShaderFromBytes(
            GpuDriver switch
            {
                Sdl3GpuDriver.Direct3D12 => CompiledShaders.GetDxil("Vertex"),
                Sdl3GpuDriver.Metal => CompiledShaders.GetMetal("Vertex"),
                _ => CompiledShaders.GetSpirV("Vertex"),
            },
            SDL.GPUShaderStage.Vertex, "main",
            8u, 0u, 1u);
        MainFragmentShader = PgSdlDevice.Instance.CreateShaderFromBytes(
            GpuDriver switch
            {
                Sdl3GpuDriver.Direct3D12 => CompiledShaders.GetDxil("Fragment"),
                Sdl3GpuDriver.Metal => CompiledShaders.GetMetal("Fragment"),
                _ => CompiledShaders.GetSpirV("Fragment"),
            },
            SDL.GPUShaderStage.Fragment, "main",
            2u, 14u, 1u);
        // Runs after both main shaders exist.
        PgSdlRenderEffects.RegisterBuiltIns();
    }

    private static void InitSDL3()
    {
        using var profile = StartupProfiler.Begin("SDL.Init");
        // Hints are set before SDL.Init so that they take effect during initialization.
        SDL.SetHint("SDL_MOUSE_FOCUS_CLICKTHROUGH", "1");
        SDL.SetHint("SDL_WINDOWS_ERASE_BACKGROUND_MODE", "0");
        SDL.SetHint("SDL_RENDER_VSYNC", "0");
        if (Options.Flags.HasFlag(Sdl3PlatformFlags.GraphicsDebugLayer))
        {
            SDL.SetHint("SDL_RENDER_VULKAN_DEBUG", "1");
            SDL.SetHint("SDL_RENDER_GPU_DEBUG", "1");
        }
        // A failure is only logged; execution continues with SDL not initialized.
        if (!SDL.Init(InitFlags))
            Issues.LogError($"Failed to initialize SDL: {SDL.GetError()}");
    }

    private static void LogGPUDevicePropertiesIfSDLSupportsIt()
    {
        void LogStringProperty(uint propertyGroup, string niceName, string property)
        {
            if (SDL.HasProperty(propertyGroup, property))
            {
                var nameString = SDL.GetStringProperty(propertyGroup, property, "PROPERTY_UNAVAILABLE");
                Console.WriteLine($"    {niceName}: {nameString}");
            }
            else
            {
                Console.WriteLine($"    {niceName} not available");
            }
        }

        // SDL encodes versions as major*1000000 + minor*1000 + micro, so this requires SDL 3.4.0
        // or later.
        if (SDL.GetVersion() >= 3004000)
        {
            var deviceProps = SDL.GetGPUDeviceProperties(PgSdlDevice.Instance.Handle);
            LogStringProperty(deviceProps, "GPU Name", "SDL.gpu.device.name");
            LogStringProperty(deviceProps, "Driver Name", "SDL.gpu.device.driver_name");
            // When driver_info is absent, driver_version is logged under the same label.
            if (SDL.HasProperty(deviceProps, "SDL.gpu.device.driver_info"))
                LogStringProperty(deviceProps, "Driver Info", "SDL.gpu.device.driver_info");
            else
                LogStringProperty(deviceProps, "Driver Info", "SDL.gpu.device.driver_version");
        }
    }

    [DllImport("SDL3")]
    private static extern unsafe byte* SDL_GetClipboardText();

    [DllImport("SDL3")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern unsafe bool SDL_SetClipboardText(byte* text);

    [DllImport("SDL3")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SDL_HasClipboardText();

    [DllImport("SDL3")]
    private static extern unsafe void SDL_free(void* mem);

    /// <summary>
    /// The returned view points into the scratch arena, so it is valid only while that arena is.
    /// </summary>
    private static unsafe StringView ReadClipboardText(ScratchArena scratch)
    {
        var p = SDL_GetClipboardText();
        // A null result from SDL yields an empty view.
        if (p == null)
            return default;

        var len = 0;
        // Counts bytes up to the terminating zero, without the terminator.
        while (p[len] != 0)
            len++;

        // An empty string is still freed, because SDL allocated it.
        if (len == 0)
        {
            SDL_free(p);
            return default;
        }

        var utf8 = scratch.PushArray<byte>(len);
        System.Buffer.MemoryCopy(p, utf8.Ptr, len, len);
        // The SDL buffer is freed only after its bytes are copied into scratch memory.
        SDL_free(p);
        return new StringView(utf8, TextEncoding.Utf8);
    }

    private static unsafe bool WriteClipboardText(StringView text)
    {
        // Empty text passes null to SDL instead of an encoded empty string.
        if (text.IsEmpty)
            return SDL_SetClipboardText(null);

        using var scratch = ScratchArena.Get();
        // Text in any encoding is converted to UTF-8 in the scratch arena before SDL receives it.
        var   utf8       = EncodingTranscoder.Transcode(text.Bytes, text.Encoding, TextEncoding.Utf8, scratch);
        // One extra byte holds the terminator that SDL needs at the end of the string.
        var   nullTerm   = scratch.PushArray<byte>(utf8.Count + 1);
        System.Buffer.MemoryCopy(utf8.Ptr, nullTerm.Ptr, utf8.Count, utf8.Count);
        *(sbyte*)(nullTerm.Ptr + utf8.Count) = 0; // null terminate
        return SDL_SetClipboardText(nullTerm.Ptr);
    }

    private static bool CheckHasClipboardText() => SDL_HasClipboardText();
}
