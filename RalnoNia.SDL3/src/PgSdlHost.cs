/*
 * Hosts a GUI inside an SDL window: it feeds SDL events into a shared GuiInputRelay, runs the user
 * Gui (and, when enabled, a debugger Gui) into frame swap buffers, and presents those buffers
 * through a GPU swapchain renderer or a CPU renderer that writes into the window surface. The
 * expected order each frame is PollEvents (or HandleEvent per event), then RunFrame to fill
 * UserFrameBuffer and DebuggerFrameBuffer, then Present to draw them. On the CPU path the window
 * is shown cloaked and is uncloaked after the first CPU frame is drawn. Once a GPU device becomes
 * available, SwitchToGpu moves the font atlas into a new GPU renderer and swapchain. Unless the
 * platform flags disable it, the constructor builds a separate debugger allocator, Gui, frame
 * buffer and three samplers that RunFrame, Present and Dispose all branch on.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SDL3;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using RalnoNia.PlatformLayer.Optional;
using RalnoNia.PlatformLayer.Optional.Debugger;
using RalnoNia.RustRenderer;

namespace RalnoNia.SDL3;

public partial class PgSdlHost : IDisposable
{
    /// <summary>
    /// Z-index values passed to InputRelay.AddGui; the user Gui is registered with 0, and the
    /// debugger Gui with 10 only while it is visible.
    /// </summary>
    public const int UserGuiInputZIndex = 0;
    public const int DebuggerGuiInputZIndex = 10;

    public IntPtr WindowHandle;
    public Gui UserGui;
    /// <summary>
    /// True only when the constructor created UserGui itself; Dispose disposes UserGui only in that
    /// case.
    /// </summary>
    public bool OwnsUserGui;
    public AllocationContext UserAllocator;
    public Gui DebuggerGui;
    public AllocationContext DebuggerAllocator;
    public PgDebugger Debugger;
    public PgSampler UserGuiSampler;
    public PgSampler DebuggerGuiSampler;
    public PgSampler RendererSampler;
    public PgSamplerGuiBinding UserGuiSampling;
    public PgSamplerGuiBinding DebuggerGuiSampling;
    public FrameDataSwapBuffer UserFrameBuffer;
    public FrameDataSwapBuffer DebuggerFrameBuffer;
    public GuiInputRelay InputRelay;
    public DebuggerResources DebuggerResources;
    public DebuggerTheme DebuggerTheme;
    public PgSdlRenderer Renderer;
    public PgSdlRenderTarget Swapchain;
    public PgRustRenderer CpuRenderer;
    public PgSdlWindowOptions WindowOptions;
    /// <summary>
    /// Set only on the CPU path when the window is not hidden at start; RunFrame keeps showing the
    /// window cloaked while it is set, FinishShow clears it, and GPU switching waits until it is
    /// false.
    /// </summary>
    public bool PendingShow;
    /// <summary>
    /// Multiplies the display scale to give the GUI scale; e.g. display scale 1.5 with multiplier 2
    /// gives 3, so a 1920-pixel-wide window yields a GUI rect 640 units wide.
    /// </summary>
    public float UiScaleMultiplier = 1.0f;
    public bool PlatformTextInputWasActive;
    public bool DebuggerVisible;
    /// <summary>
    /// Set by HideDebugger so the debugger frame keeps being processed and rendered after hiding
    /// until its old content is cleared; Present resets it.
    /// </summary>
    public bool NeedsDebuggerFrameBufferClear;
    /// <summary>
    /// When false, every debugger field keeps its default value, and each method that uses them
    /// returns or branches before touching them.
    /// </summary>
    public readonly bool DebuggerEnabled;
    public bool HasLastFrameTimestamp;
    /// <summary>
    /// Stopwatch ticks of the previous GetFrameDeltaTime call, meaningful only once
    /// HasLastFrameTimestamp is true.
    /// </summary>
    public long LastFrameTimestamp;

    /// <summary>
    /// Set on quit or window-close events; the host never shuts down by itself, so the caller must
    /// poll this flag.
    /// </summary>
    public bool QuitRequested;

    /// <summary>
    /// DWM attribute id passed to DwmSetWindowAttribute by SetCloaked, which runs only on Windows.
    /// </summary>
    const int DWMWA_CLOAK = 13;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Each of these constructors forwards the window's handle and options to the main constructor,
    /// differing only in which debugger arguments they pass.
    /// </summary>
    public PgSdlHost(PgSdlWindow window, Gui userGui = default)
        : this(window.Handle, window.Options, userGui)
    {
    }

    public PgSdlHost(PgSdlWindow window, DebuggerResources debuggerResources, Gui userGui = default)
        : this(window.Handle, window.Options, userGui, debuggerResources)
    {
    }

    public PgSdlHost(PgSdlWindow window, DebuggerTheme debuggerTheme, Gui userGui = default)
        : this(window.Handle, window.Options, userGui, debuggerTheme: debuggerTheme)
    {
    }

    public PgSdlHost(PgSdlWindow window, DebuggerResources debuggerResources, DebuggerTheme debuggerTheme, Gui userGui = default)
        : this(window.Handle, window.Options, userGui, debuggerResources, debuggerTheme)
    {
    }

    public unsafe PgSdlHost(
        IntPtr windowHandle,
        PgSdlWindowOptions windowOptions,
        Gui userGui = default,
        DebuggerResources debuggerResources = default,
        DebuggerTheme debuggerTheme = default)
    {
        DebuggerEnabled = !SDL3Platform.Options.Flags.HasFlag(Sdl3PlatformFlags.NoDebugger);
        WindowHandle = windowHandle;
        // Starts from the global context but is replaced by a supplied Gui's context, so the frame
        // buffer and relay share the allocator of the Gui they serve.
        UserAllocator = AllocationContext.GlobalContext;
        // A default (unallocated) Gui means none was supplied, so the host creates and owns one.
        if (!userGui.IsAllocated)
        {
            UserGui = Gui.Create(UserAllocator);
            OwnsUserGui = true;
        }
        else
        {
            UserGui = userGui;
            UserAllocator = userGui.InternalData.AllocationContext;
        }
        UserFrameBuffer = FrameDataSwapBuffer.Create(UserAllocator);
        InputRelay = GuiInputRelay.Create(UserAllocator);
        InputRelay.AddGui(UserGui, UserGuiInputZIndex);
        // Labels the Gui "App" only when it has no label yet, keeping any label the caller already
        // set.
        if (GuiRegistry.GetLabel(UserGui) == TagId.None)
        {
            GuiRegistry.SetLabel(UserGui, "App");
        }
        WindowOptions = windowOptions;
        // Ensures a device first, because HasDevice decides between the GPU renderer and the CPU
        // fallback.
        SDL3Platform.EnsureDevice();
        if (PgSdlDevice.Instance.HasDevice)
        {
            Renderer = PgSdlRenderer.Create();
            Swapchain = Renderer.CreateSwapchainTarget(windowHandle, windowOptions);
        }
        else
        {
            // Reuses a CPU renderer the platform prepared, or creates one; clearing the platform
            // slot afterwards stops another host from taking the same instance.
            CpuRenderer = SDL3Platform.PreparedCpuRenderer
                ?? PgRustRenderer.Create(0, &ResolveCpuTexture);
            SDL3Platform.PreparedCpuRenderer = null;
            PendingShow = !windowOptions.HiddenAtStart;
        }

        // With the debugger disabled, construction ends here and all debugger fields stay default.
        if (!DebuggerEnabled)
            return;
        DebuggerResources = PgSdlDebuggerResources.Resolve(debuggerResources);
        DebuggerTheme = PgSdlDebuggerTheme.Resolve(debuggerTheme);
        DebuggerAllocator = AllocationContext.CreateAllocationContext("Debugger");
        DebuggerFrameBuffer = FrameDataSwapBuffer.Create(DebuggerAllocator);
        DebuggerGui = Gui.Create(DebuggerAllocator);
        Debugger = PgDebugger.Create(new PgDebugger.CreateArgs
        {
            Allocator = DebuggerAllocator,
            InputRelay = InputRelay,
            Resources = DebuggerResources,
            InitialTheme = DebuggerTheme,
        });
        // These three samplers are handed to the debugger frame on each RunFrame; RendererSampler
        // also times the Render section in Present.
        UserGuiSampler = PgSampler.Create(DebuggerAllocator, "App");
        DebuggerGuiSampler = PgSampler.Create(DebuggerAllocator, "Debugger");
        RendererSampler = PgSampler.Create(DebuggerAllocator, "Renderer");
        UserGuiSampling = PgSamplerGuiBinding.Create(UserGuiSampler);
        DebuggerGuiSampling = PgSamplerGuiBinding.Create(DebuggerGuiSampler);
        UserGuiSampling.StartSamplingGui(UserGui);
        DebuggerGuiSampling.StartSamplingGui(DebuggerGui);
        GuiRegistry.SetLabel(DebuggerGui, "Debugger");
    }

    private static readonly Action<Gui> EmptyGuiFrameCallback = _ => { };

    public bool IsDebuggerVisible() => DebuggerVisible;

    /// <summary>
    /// RemoveGui before AddGui leaves a single registration at DebuggerGuiInputZIndex even if the
    /// debugger Gui was already in the relay.
    /// </summary>
    public void ShowDebugger()
    {
        if (DebuggerVisible || !DebuggerEnabled)
            return;

        DebuggerVisible = true;
        Debugger.IsVisible = true;
        InputRelay.RemoveGui(DebuggerGui);
        InputRelay.AddGui(DebuggerGui, DebuggerGuiInputZIndex);
    }

    /// <summary>
    /// No DebuggerEnabled check is needed, because DebuggerVisible can only become true through
    /// ShowDebugger, which requires it.
    /// </summary>
    public void HideDebugger()
    {
        if (!DebuggerVisible)
            return;

        DebuggerVisible = false;
        Debugger.IsVisible = false;
        NeedsDebuggerFrameBufferClear = true;
        InputRelay.RemoveGui(DebuggerGui);
    }

    public void ToggleDebugger()
    {
        if (DebuggerVisible)
        {
            HideDebugger();
            return;
        }

        ShowDebugger();
    }

    public void PollEvents()
    {
        while (SDL.PollEvent(out var e))
        {
            HandleEvent(e);
        }
    }

    public void HandleEvent(in SDL.Event e)
    {
        // A zero event type means no device-ready event was registered, so event type 0 must not
        // match. The switch happens here only on the CPU path after the window has been shown;
        // otherwise Present performs it later.
        if (e.Type == (uint)SDL3Platform.DeviceReadyEventType && SDL3Platform.DeviceReadyEventType != 0)
        {
            if (CpuRenderer is not null && !PendingShow)
                SwitchToGpu();

            return;
        }

        // Events carrying another window's id are ignored, while events without a window id pass
        // through.
        var pivotWindowId = SDL.GetWindowID(WindowHandle);
        if (PgSdlInput.TryGetEventWindowId(e, out var eventWindowId) && eventWindowId != pivotWindowId)
            return;

        var eventType = (SDL.EventType)e.Type;
        if (eventType is SDL.EventType.Quit or SDL.EventType.WindowCloseRequested)
        {
            QuitRequested = true;
            // Let subscribers decide what to do, rather than the library violently shutting down on us forcefully...
            return;
        }

        // Events that cannot be converted are dropped. The F10 and F8 shortcuts are checked only
        // after enqueueing, so the GUIs also receive those keys.
        if (!PgSdlInput.TryEnqueueInputEvent(InputRelay, WindowHandle, e, out var pgInputEvent, UiScaleMultiplier))
            return;

        if (eventType != SDL.EventType.KeyDown)
            return;

        if (pgInputEvent.Key == Key.F10)
            ToggleDebugger();
        else if (pgInputEvent.Key == Key.F8)
            ToggleDirtyTileOverlay();
    }

    /// <summary>
    /// Holds this frame's callback; _invokeFrameOnGui caches a delegate to InvokeFrameOnGui on
    /// first use so later frames reuse it.
    /// </summary>
    private Action _frameOnGui;
    private Action<Gui> _invokeFrameOnGui;

    void InvokeFrameOnGui(Gui gui)
    {
        _frameOnGui?.Invoke();
    }

    public void RunFrame(Action onGui)
        => RunFrame(onGui, processUserGui: true);

    /// <summary>
    /// Input queued by HandleEvent is dispatched before any Gui processes the frame, so the frame
    /// sees that input.
    /// </summary>
    public void RunFrame(Action onGui, bool processUserGui)
    {
        _frameOnGui = onGui;
        SDL3Platform.ProcessPendingStyleSheetReload();
        InputRelay.DispatchEvents();

        // Runs on every frame while PendingShow is set, until PresentCpu reaches FinishShow.
        if (PendingShow)
            ShowCloaked();

        var (widthPixels, heightPixels) = GetSizePixels();
        // A zero-sized window, e.g. when minimized, skips the whole frame, including cursor and
        // text-input sync.
        if (widthPixels <= 0 || heightPixels <= 0)
            return;

        float displayScale = GetDisplayScale();
        float pgScale = displayScale * UiScaleMultiplier;
        var windowRect = new PgRect(
            0,
            0,
            widthPixels / pgScale,
            heightPixels / pgScale
        );
        // The scratch arena is released at the end of RunFrame, so arrays pushed into it are valid
        // for this frame only.
        using var scratch = ScratchArena.Get();

        if (!DebuggerEnabled)
        {
            if (processUserGui)
            {
                // The timestamp advances only when the user Gui is processed, so skipped frames
                // add their time to the next delta.
                double userDeltaTime = GetFrameDeltaTime();
                // Swapping first means LatestTarget refers to the buffer that is free to be
                // written this frame.
                UserFrameBuffer.SwapIfRendered();
                UserGui.ProcessFrame(new()
                {
                    Rect = windowRect,
                    FrameBuffer = UserFrameBuffer.LatestTarget,
                    DeltaTime = userDeltaTime,
                    Scratch = scratch,
                    OnGui = _invokeFrameOnGui ??= InvokeFrameOnGui,
                });
            }

            PgSdlCursors.Apply(InputRelay.GetCursor());
            PgSdlInput.SyncPlatformTextInputState(WindowHandle, InputRelay, displayScale, ref PlatformTextInputWasActive, UiScaleMultiplier);
            return;
        }

        Span<PgDebuggerGuiTarget> targetGuis =
        [
            new PgDebuggerGuiTarget
            {
                Gui = UserGui,
                Name = (TagId)"App",
            }
        ];
        Span<PgSampler> samplers =
        [
            UserGuiSampler,
            DebuggerGuiSampler,
            RendererSampler,
        ];
        // The debugger frame is created on every frame, visible or not; ShouldProcessGuiFrame then
        // decides whether the user Gui runs and can override its rect and delta time.
        var debuggerFrame = Debugger.CreateFrame(new PgDebuggerFrameArgs
        {
            Rect = windowRect,
            Scratch = scratch,
            TargetGuis = scratch.PushArray<PgDebuggerGuiTarget>(targetGuis),
            Samplers = scratch.PushArray<PgSampler>(samplers),
        });

        if (processUserGui)
        {
            double userDeltaTime = GetFrameDeltaTime();
            UserFrameBuffer.SwapIfRendered();
            if (debuggerFrame.ShouldProcessGuiFrame(UserGui, out var userGuiFrameOverrides))
            {
                var userFrameRect = userGuiFrameOverrides.HasRectOverride ? userGuiFrameOverrides.Rect : windowRect;
                var userFrameDeltaTime = userGuiFrameOverrides.HasDeltaTimeOverride
                    ? userGuiFrameOverrides.DeltaTime
                    : userDeltaTime;

                UserGui.ProcessFrame(new()
                {
                    Rect = userFrameRect,
                    FrameBuffer = UserFrameBuffer.LatestTarget,
                    DeltaTime = userFrameDeltaTime,
                    Scratch = scratch,
                    OnGui = _invokeFrameOnGui ??= InvokeFrameOnGui,
                });
            }
        }
        // Either ProcessDebuggerFrame or Complete is called, so the debugger frame is closed on
        // every path.
        if (DebuggerVisible || NeedsDebuggerFrameBufferClear)
        {
            DebuggerFrameBuffer.SwapIfRendered();
            var debuggerRequests = new PgDebuggerFrameRequests();
            debuggerFrame.ProcessDebuggerFrame(new ProcessDebuggerFrameArgs
            {
                DebuggerGui = DebuggerGui,
                DebuggerFrameBuffer = DebuggerFrameBuffer.LatestTarget,
                Resources = PlatformResources.AllResources.AsView(),
            }, ref debuggerRequests);
        }
        else
            debuggerFrame.Complete();

        PgSdlCursors.Apply(InputRelay.GetCursor());
        PgSdlInput.SyncPlatformTextInputState(WindowHandle, InputRelay, displayScale, ref PlatformTextInputWasActive, UiScaleMultiplier);
    }

    public void Present()
    {
        if (CpuRenderer is null)
            Present(Swapchain);
        else
        {
            PresentCpu();
            // A nonzero CreatedDevice means a GPU device exists to attach; the switch waits until
            // the cloaked first show has finished.
            if (!PendingShow && SDL3Platform.CreatedDevice != 0)
                SwitchToGpu();
        }
    }

    unsafe void PresentCpu()
    {
        // If there is no window surface, nothing is drawn this frame.
        var surfaceP = (SDL.Surface*)SDL.GetWindowSurface(WindowHandle);
        if (surfaceP == null)
            return;
        ref var surface = ref *surfaceP;
        // When Render returns false and the window is already shown, the surface update is
        // skipped; during the pending show the surface is updated regardless.
        if (!CpuRenderer.Render(UserFrameBuffer, surface.Width, surface.Height,
                GetDisplayScale() * UiScaleMultiplier, (byte*)surface.Pixels, surface.Pitch, log: true)
            && !PendingShow)
            return;
        SDL.UpdateWindowSurface(WindowHandle);
        if (PendingShow)
            FinishShow();
    }

    /// <summary>
    /// The window is mapped while cloaked and without activation; the hint is reset right after so
    /// later shows behave normally.
    /// </summary>
    void ShowCloaked()
    {
        SetCloaked(true);
        SDL.SetHint("SDL_WINDOW_ACTIVATE_WHEN_SHOWN", "0");
        SDL.ShowWindow(WindowHandle);
        SDL.ResetHint("SDL_WINDOW_ACTIVATE_WHEN_SHOWN");
    }

    /// <summary>
    /// Does nothing outside Windows; on Windows it reads the native HWND from SDL's window
    /// properties.
    /// </summary>
    void SetCloaked(bool cloaked)
    {
        if (!OperatingSystem.IsWindows())
            return;
        var hwnd = (IntPtr)SDL.GetPointerProperty(SDL.GetWindowProperties(WindowHandle),
            "SDL.window.win32.hwnd", 0);
        int v = cloaked ? 1 : 0;
        DwmSetWindowAttribute(hwnd, DWMWA_CLOAK, ref v, sizeof(int));
    }

    void FinishShow()
    {
        PendingShow = false;
        // The deadline is Frequency/10 ticks, i.e. 100 ms; the loop checks for WindowExposed about
        // every millisecond. HasEvent does not remove the event, so PollEvents still receives it.
        long deadline = System.Diagnostics.Stopwatch.GetTimestamp()
            + System.Diagnostics.Stopwatch.Frequency / 10;
        while (System.Diagnostics.Stopwatch.GetTimestamp() < deadline)
        {
            SDL.PumpEvents();
            if (SDL.HasEvent((uint)SDL.EventType.WindowExposed))
                break;
            Thread.Sleep(1);
        }
        SDL.UpdateWindowSurface(WindowHandle);
        SetCloaked(false);
        SDL.RaiseWindow(WindowHandle);
    }

    void SwitchToGpu()
    {
        SDL3Platform.AttachDevice(SDL3Platform.CreatedDevice);
        // The atlas is taken before the CPU renderer is disposed so the GPU renderer can reuse it.
        var atlas = CpuRenderer.Core.TakeFontAtlas();
        CpuRenderer.Dispose();
        CpuRenderer = null;
        Renderer = PgSdlRenderer.Create(atlas);
        Swapchain = Renderer.CreateSwapchainTarget(WindowHandle, WindowOptions);
        // The window surface is destroyed only after the first GPU present to the new swapchain.
        Present(Swapchain);
        SDL.DestroyWindowSurface(WindowHandle);
    }

    public void Present(PgSdlRenderTarget target)
    {
        if (!DebuggerEnabled)
        {
            var userFrameBuffer = UserFrameBuffer;
            Renderer.Render(target, new Span<FrameDataSwapBuffer>(ref userFrameBuffer),
                scale: GetDisplayScale() * UiScaleMultiplier,
                overflowScissorEdgePadding: default
            );
            return;
        }

        // The finally block guarantees EndSample and EndFrame run even if Render throws, keeping
        // the sampler's begin/end calls paired.
        RendererSampler.BeginFrame();
        RendererSampler.BeginSample("Render");

        try
        {
            if (DebuggerVisible || NeedsDebuggerFrameBufferClear)
            {
                // The user buffer is placed first and the debugger buffer second.
                InlineArray2<FrameDataSwapBuffer> frameBuffers = default;
                frameBuffers[0] = UserFrameBuffer;
                frameBuffers[1] = DebuggerFrameBuffer;
                bool rendered = Renderer.Render(target, frameBuffers,
                    scale: GetDisplayScale() * UiScaleMultiplier,
                    overflowScissorEdgePadding: default
                );
                // The flag clears once a render actually happened, or when the debugger buffer
                // shows no change, so the cleared debugger frame gets drawn before the debugger
                // stops being processed.
                if (NeedsDebuggerFrameBufferClear
                    && (rendered || !DebuggerFrameBuffer.ChangeDetected))
                {
                    NeedsDebuggerFrameBufferClear = false;
                }
            }
            else
            {
                var userFrameBuffer = UserFrameBuffer;
                Renderer.Render(target, new Span<FrameDataSwapBuffer>(ref userFrameBuffer),
                    scale: GetDisplayScale() * UiScaleMultiplier,
                    overflowScissorEdgePadding: default
                );
            }
        }
        finally
        {
            RendererSampler.EndSample();
            RendererSampler.EndFrame();
        }
    }

    public (int WidthPixels, int HeightPixels) GetSizePixels()
    {
        SDL.GetWindowSizeInPixels(WindowHandle, out int w, out int h);
        return (w, h);
    }

    public float GetDisplayScale() => PgSdlUtilities.GetWindowDisplayScale(WindowHandle);

    /// <summary>
    /// Does nothing on the CPU path, where Renderer is null; hiding the overlay also clears it.
    /// </summary>
    public void ToggleDirtyTileOverlay()
    {
        if (Renderer == null)
            return;

        Renderer.Overlay.IsVisible = !Renderer.Overlay.IsVisible;
        if (!Renderer.Overlay.IsVisible)
        {
            Renderer.Overlay.Clear();
        }
    }

    /// <summary>
    /// The first call returns 0 and only records the time, and non-positive deltas also give 0.
    /// E.g. with Frequency 10,000,000 and a delta of 166,667 ticks, it returns about 0.0167
    /// seconds.
    /// </summary>
    double GetFrameDeltaTime()
    {
        long currentTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        if (!HasLastFrameTimestamp)
        {
            HasLastFrameTimestamp = true;
            LastFrameTimestamp = currentTimestamp;
            return 0.0;
        }

        long deltaTicks = currentTimestamp - LastFrameTimestamp;
        LastFrameTimestamp = currentTimestamp;
        if (deltaTicks <= 0)
            return 0.0;

        return deltaTicks / (double)System.Diagnostics.Stopwatch.Frequency;
    }

    /// <summary>
    /// Renderers are released first. Samplers are disposed after the bindings that use them, the
    /// debugger allocator after the objects allocated from it, and UserGui only when the host
    /// created it.
    /// </summary>
    public void Dispose()
    {
        Swapchain?.Dispose();
        Renderer?.Dispose();
        CpuRenderer?.Dispose();

        if (!DebuggerEnabled)
        {
            InputRelay.Dispose();
            UserFrameBuffer.Dispose();
            if (OwnsUserGui)
                UserGui.Dispose();
            return;
        }

        DebuggerGuiSampling.Dispose();
        UserGuiSampling.Dispose();
        RendererSampler.Dispose();
        DebuggerGuiSampler.Dispose();
        UserGuiSampler.Dispose();
        Debugger.Dispose();

        InputRelay.Dispose();
        // Guarded by IsAllocated so DebuggerGui is disposed only when it is allocated.
        if (DebuggerGui.IsAllocated)
            DebuggerGui.Dispose();
        UserFrameBuffer.Dispose();
        DebuggerFrameBuffer.Dispose();

        DebuggerAllocator.Dispose();
        if (OwnsUserGui)
            UserGui.Dispose();
    }
}
