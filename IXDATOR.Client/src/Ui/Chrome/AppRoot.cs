using IXDATOR.Client.App;
using IXDATOR.Client.Commands;
using IXDATOR.Client.Ui.Projects;
using IXDATOR.Core.Rpc;
using IXDATOR.Data;
using IXDATOR.Data.PerfTrace;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;
using System.Numerics;
using GuiRoot = IXDATOR.Client.Ui.Chrome.GuiRoot;
namespace IXDATOR.Client.Ui.Chrome;

/// <summary>Host-owned root: the canvas, connecting flow, and managed popup overlays.</summary>
internal static class AppRoot
{
    /// <summary>The projects overview shown instead of a project's workspace.</summary>
    static readonly ProjectsOverview ProjectsOverview = new();

    /// <summary>The bindings used before a project with saved settings is open.</summary>
    static readonly ShortcutBindings DefaultShortcuts = new();

    public static void OnGui(Gui gui, ClientApp app)
    {
        using var _trace = Systrace.BeginEvent("AppRoot.OnGui");
        // Without an open project the app shows the account's project list.
        if (app.Project == null) app.ShowProjectsOverview = true;
        ShortcutBindings shortcuts = app.Project?.Shortcuts ?? DefaultShortcuts;
        shortcuts.BeginPass();
        gui.DrawSdBackgroundRect().SolidColor(PgColor.White);
        gui.SetTextColor(PgColor.Black);
        gui.SetTextSize(13);
        gui.SetTextFont(IXDATOR.Ui.Fonts.FontRegular);

        using (gui.Node(Size.Expand()).Enter())
        {
            // Gui state is tree-ordered: the canvas wraps the whole UI.
            LayoutNode canvasNode = gui.CurrentNode;
            using (Systrace.BeginEvent("ApplyDebugCanvas")) ApplyDebugCanvas(gui, app, shortcuts, canvasNode);
            gui.State.BaseState = gui.State.GetState();
            GuiRoot.ManagedGui.ContextMenu.Draw(gui);
            GuiRoot.ManagedGui.Overlays.Draw(gui);

            if (!app.ShowProjectsOverview) GuiRoot.OnGui(gui, app.Project!);
            else using (gui.Node(Size.Expand()).Enter())
                {
                    if (app.Directory.Token == null) { app.ProjectsRequested = false; using (Systrace.BeginEvent("LoginScreen.Draw")) LoginScreen.Draw(gui, app.Directory); }
                    else
                    {
                        using (Systrace.BeginEvent("LoadProjects")) LoadProjects(gui, app);
                        using (Systrace.BeginEvent("ProjectsOverview.Draw")) ProjectsOverview.Draw(gui, app);
                    }
                }

            using (Systrace.BeginEvent("DrawCanvasGrid")) RootCanvas.DrawLogarithmicCanvasGrid(gui, canvasNode.Rect, Vector2.Zero);
        }

        GuiRoot.ManagedGui.ResetPass();
    }

    /// <summary>Wraps the whole UI in a zoomable, pannable canvas.</summary>
    private static void ApplyDebugCanvas(Gui gui, ClientApp app, ShortcutBindings shortcuts, LayoutNode canvasNode)
    {
        ref CanvasTransform canvasTransform = ref RootCanvas.CreateCanvasTransform(gui, canvasNode.Rect);
        Interactable inputArea = gui.GetInteractable(canvasNode, TagId.FromString("canvas")).IgnorePropagation().PassThroughPropagation();

        // Modifier keys are read from the window's input, gestures from the pass-through canvas area.
        // Ctrl+scroll changes the UI scale; Shift+scroll zooms the canvas.
        if (gui.Input.OnKeyHold(Key.LeftControl) && inputArea.OnScrollY(out float uiScaleDelta))
            app.UiScaleMultiplier = Math.Clamp(app.UiScaleMultiplier + uiScaleDelta * 0.1f, 0.1f, 10f);

        if (gui.Input.OnKeyHold(Key.LeftShift) && inputArea.OnScrollY(out float scrollDelta))
            canvasTransform.Zoom(1f + Math.Clamp(scrollDelta, -1f, 1f) * 0.2f, gui.Input.MousePosition, canvasNode.Rect);

        if (gui.Input.OnKeyHold(Key.LeftShift) && inputArea.OnDrag(out var mainDrag))
            canvasTransform.Pan(mainDrag.DragDelta);

        if (shortcuts.IsInvoked(gui, ShortcutActions.ResetZoom))
        {
            app.UiScaleMultiplier = 1f;
            canvasTransform.Reset();
        }

        if (gui.Input.OnKeyHold(Key.LeftShift) && inputArea.OnDrag(out var rotateDrag, MouseButtons.Right))
            canvasTransform.Tilt(rotateDrag.DragDelta);

        // Everything inside the host GUI is clipped to the canvas bounds.
        gui.SetClipRect(canvasNode.Rect);
        gui.SetTransform(canvasTransform.Current, multiplyInCurrentTransform: false);
    }

    /// <summary>Requests the project list once and opens the start project when the list arrives.</summary>
    private static void LoadProjects(Gui gui, ClientApp app)
    {
        Picker<DirectoryResult<ProjectInfo[]>> picker = gui.GetPicker<DirectoryResult<ProjectInfo[]>>();
        if (!app.ProjectsRequested)
        {
            app.ProjectsRequested = true;
            picker.Open(app.TakeProjectsRequest());
        }
        if (!picker.TryGetPicked(out DirectoryResult<ProjectInfo[]> projects)
            || projects.Status != DirectoryStatus.Ok) return;
        if (app.StartProject is Guid start)
        {
            app.StartProject = null;
            ProjectInfo? project = projects.Value.FirstOrDefault(project => project.Id == start);
            if (project != null) app.OpenProject(project);
        }
    }
}
