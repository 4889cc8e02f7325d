using RalnoNia;

namespace IXDATOR.Ui.Host;

/// <summary>
/// A single app-level overlay: while <see cref="IsOpen"/> is true, <see cref="DrawFunc"/> is
/// drawn every frame; it closes when the draw returns false or on <see cref="Close"/>, and is
/// removed on the next <see cref="Overlays.Draw"/>, which also supports stacking multiple
/// instances of the same kind of dialog like VS Code does.
/// </summary>
public sealed class Overlay
{
    public bool IsOpen { get; private set; } = true;

    internal readonly int Id;
    internal readonly Func<Gui, bool> DrawFunc;

    internal Overlay(int id, Func<Gui, bool> draw)
    {
        Id = id;
        DrawFunc = draw;
    }

    /// <summary>Closes it - no longer drawn and swept out by the next <see cref="Overlays.Draw"/>
    /// (each Open call returns its own Overlay, independent from the others).</summary>
    public void Close() => IsOpen = false;
}

/// <summary>
/// App-level overlays: floating dialogs that sit above everything and must never be removed
/// by another UI frame - this class owns its own dedicated state-scope/data-scope per overlay
/// instead of piggybacking on the tree-walk's enter/exit cycle.
/// </summary>
public sealed class Overlays
{
    private readonly List<Overlay> _overlays = [];
    private int _nextId;

    /// <summary>
    /// Opens a new overlay - it keeps drawing every frame until its draw returns false or
    /// <see cref="Overlay.Close"/> is called.
    /// Each call is independent - multiple at once is fine (e.g. VS Code-style stacked dialogs).
    /// </summary>
    public Overlay Open(Func<Gui, bool> draw)
    {
        var overlay = new Overlay(_nextId++, draw);
        _overlays.Add(overlay);
        return overlay;
    }

    /// <summary>
    /// Sweeps out the closed overlays, then draws every still-open overlay in its own
    /// dedicated data scope and state scope.
    /// </summary>
    public void Draw(Gui gui)
    {
        _overlays.RemoveAll(static overlay => !overlay.IsOpen);
        using var _0 = gui.EnterDataScope("overlays");

        for (int i = 0; i < _overlays.Count; i++)
        {
            var overlay = _overlays[i];
            if (!overlay.IsOpen)
                continue;

            gui.SetDataScope((TagId)overlay.Id);
            using var _ = gui.EnterStateScope();
            if (!overlay.DrawFunc(gui))
                overlay.Close();
        }
    }
}
