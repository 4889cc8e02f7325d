/*
 * Runs an IWizard in a centered popup overlay whose callback rebuilds the whole layout every
 * frame. The footer button areas are made first. The wizard then draws its body and counts its
 * steps through a fresh Wizard value. The header, showing the title and step count, is filled
 * last. The opened flag and the current step live in the closure, so they persist across frames.
 */
using System.Numerics;

using RalnoNia;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;

namespace IXDATOR.Ui;

public static class Ext
{
    /// <summary>
    /// Opens a centered popup overlay that runs <paramref name="wizard"/> step by step, with a title bar and a
    /// footer for its buttons.
    /// </summary>
    public static void OpenPopupWizard(this Gui gui, IWizard wizard, string name)
    {
        bool opened = false;
        int currentStep = 0;
        ManagedGui.Instance.Overlays.Open(g =>
        {
            Popup popup = g.GetPopup();
            if (!opened)
            {
                popup.Open();
                opened = true;
            }
            g.SetZIndex(ZIndexes.PopUp);
            g.BlockInputBehindPopup();
            using (popup.Enter(PopupPlacement.Center()))
            using (g.Node().MinWidth(500).Enter())
            {
                g.DrawPopupBackgroundBorderAndShadow(g.CurrentNode);
                var header = g.Node();
                var body = g.Node();
                // A fresh value each frame: stepCounter starts at 0 and nextStep equals
                // currentStep, so the step only changes when a button sets nextStep.
                Wizard w = new() { currentStep = currentStep, nextStep = currentStep, Gui = g };
                // The footer is built before the body so that wizard.Draw can put buttons into
                // FooterLeft and FooterRight.
                using (g.Node().Width(Size.Expand()).Padding(10).FlowX().Enter())
                {
                    g.DrawRect(g.CurrentNode.Rect.TopCenter, g.CurrentNode.Rect.Width, 1, Colors.Gray12);
                    w.FooterLeft = g.Node().FlowX().Gap(5);
                    g.Node().Width(Size.Expand());
                    w.FooterRight = g.Node().FlowX().Gap(5);
                }
                using (body.Padding(10).Enter())
                {
                    wizard.Draw(g, ref w);
                }
                // The header content comes after the body because stepCounter is only known once
                // wizard.Draw has called Step for every step.
                using (header.Padding(10).ContentAlignY(0.5f).Width(Size.Expand()).Gap(10).FlowX().Enter())
                {
                    g.DrawRect(g.CurrentNode.Rect.BottomCenter, g.CurrentNode.Rect.Width, 1, Colors.Gray12);
                    using (g.EnterStateScope())
                    {
                        g.SetTextFont(Fonts.FontSemiBold);
                        g.SetTextSize(16);
                        g.DrawText(name);
                    }
                    using (g.EnterStateScope())
                    {
                        g.SetTextColor(Colors.Gray8);
                        g.DrawText($"Step {w.currentStep + 1} of {w.stepCounter}");
                    }
                    g.Node().Width(Size.Expand());
                    if (g.IconButton(Icons.Cross))
                        w.Close = true;
                }
                if (w.Close)
                    popup.Close();
                // Keeps the step within the counted steps. With 3 steps, Next on index 2 gives 3,
                // which is clamped to 2, and Back on index 0 gives -1, which becomes 0.
                currentStep = Math.Clamp(w.nextStep, 0, Math.Max(0, w.stepCounter - 1));
            }
            return popup.IsOpen();
        });
    }
}
public interface IWizard
{
    void Draw(Gui gui, ref Wizard wizard);
}
/// <summary>
/// Linear step flow: each step draws inside <c>if (wizard.Step()) { ... }</c>; buttons go into
/// <see cref="FooterLeft"/> or <see cref="FooterRight"/>.
/// </summary>
public ref struct Wizard
{
    public int stepCounter;
    public int currentStep;
    public int nextStep;
    public LayoutNode FooterLeft;
    public LayoutNode FooterRight;
    public Gui Gui;
    public bool Close;
    /// <summary>
    /// Returns true for exactly one call per frame, the one whose running count equals currentStep.
    /// With currentStep 1, the first call returns false and the second returns true.
    /// </summary>
    public bool Step()
        => stepCounter++ == currentStep;
    public void CancelButton()
    {
        if (Gui.Button("Cancel"))
            Close = true;
    }
    public void NextButton()
    {
        if (Gui.Button("Next", primary: true))
            nextStep = currentStep + 1;
    }
    public void BackButton()
    {
        if (Gui.Button("Back"))
            nextStep = currentStep - 1;
    }
}
