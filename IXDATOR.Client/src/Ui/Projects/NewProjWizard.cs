/*
 * A two-step popup wizard that asks for a project name and then creates the project in the
 * background, closing as soon as the request has been started.
 */
using IXDATOR.Client.App;
using IXDATOR.Core.Rpc;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;

namespace IXDATOR.Client.Ui.Projects;

class NewProjWizard(ClientApp app) : IWizard
{
    /// <summary>
    /// The field lives as long as the wizard, so the typed name survives redraws and going Back
    /// from the second step.
    /// </summary>
    string name = "";
    public void Draw(Gui gui, ref Wizard wizard)
    {
        if(wizard.Step())
        {
            name = gui.DrawLabeledInput("Name", name);
            using(wizard.FooterRight.Enter())
            {
                wizard.CancelButton();
                wizard.NextButton();
            }
        }
        if(wizard.Step())
        {
            // The second step shows only this heading before the create button.
            gui.DrawText("Invite members");
            using(wizard.FooterLeft.Enter())
            {
                wizard.BackButton();
            }
            using(wizard.FooterRight.Enter())
            {
                if(gui.Button("Create project"))
                {
                    // The creation runs through RunAsync and is not awaited. The wizard closes at
                    // once, and the name is passed without any check here, including when it is
                    // empty.
                    ClientData.RunAsync(() => app.Directory.CreateProject(name));
                    wizard.Close = true;
                }
            }
        }
    }
}
