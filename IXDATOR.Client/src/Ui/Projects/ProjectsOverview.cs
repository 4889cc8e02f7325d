/*
 * Draws the full-page project list. A header row holds a back link, which clears
 * ShowProjectsOverview, and the user avatar. Below it, a rounded island contains a "Projects"
 * title, a New Project button that opens NewProjWizard as a popup wizard, and a wrapping grid with
 * one card per entry in app.Directory.Projects. Clicking a card calls app.OpenProject for that
 * project.
 */
using IXDATOR.Client.App;
using IXDATOR.Ui.Controls;
using IXDATOR.Client.Ui.Chrome;
using RalnoNia;
using IXDATOR.Client.Ui.Shared;
using IXDATOR.Ui;
using IXDATOR.Ui.Host;

namespace IXDATOR.Client.Ui.Projects;

class ProjectsOverview
{
    public void Draw(Gui gui, ClientApp app)
    {
        using(gui.Node(Size.Expand()).Padding(10).PaddingTop(0).Enter())
        {
            using(gui.Node().FlowX().Height(40).Width(Size.Expand()).ContentAlignY(0.5f).Enter())
            {
                // The whole back-link node, including its icon, text and padding, reacts to hover
                // and click.
                using(gui.Node().FlowX().Height(30).PaddingX(5).Gap(7).ContentAlignY(0.5f).Enter())
                {
                    var i = gui.CurrentNode.GetInteractable();
                    if (i.OnClick())
                    {
                        app.ShowProjectsOverview = false;
                    }

                    if (i.OnHover())
                    {
                        gui.DrawSdBackgroundRect(5).SolidColor(Colors.Gray12);
                    }

                    Icons.DrawIcon(gui, Icons.ArrowLeft, 16);
                    gui.SetTextColor(Colors.Gray4);
                    gui.SetTextSize(13);
                    gui.DrawText("Back to Issue Tracker");
                }
                // This empty expanding node takes up the free width and pushes the avatar to the
                // right edge of the header.
                gui.Node().Width(Size.Expand());
                MainChrome.DrawUserAvatar(gui, app);
            }
            using(gui.Node(Size.Expand()).Padding(30).Gap(10).Enter())
            {
                // The island shape is sized from the current node's rect and moved to that rect's
                // center, so it covers the padded content area behind the title and the cards.
                var shape = SdShape.RectangleRounded(gui.CurrentNode.Rect.Size, 5).Move(gui.CurrentNode.Rect.Center);
                UiIslandDrawing.DrawUiIsland(gui, shape);
                using(gui.Node().FlowX().Width(Size.Expand()).Enter())
                {
                    using(gui.Node().Enter())
                    {
                        gui.SetTextSize(20);
                        gui.SetTextFont(Fonts.FontSemiBold);
                        gui.DrawText("Projects");
                    }
                    // A spacer again, so the New Project button sits at the right end of the title
                    // row.
                    gui.Node().Width(Size.Expand());

                    if(gui.Button("New Project", icon: Icons.Plus))
                    {
                        gui.OpenPopupWizard(new NewProjWizard(app), "New project");
                    }
                }
                // Wrap lets the fixed-width cards continue on a new row once a row is full.
                using(gui.Node(Size.Expand()).FlowX().Gap(10).Wrap().Enter())
                {
                    foreach (var project in app.Directory.Projects)
                    {
                        DrawProjectCard(gui, app, project);
                    }
                }
            }
        }
    }

    private void DrawProjectCard(Gui gui, ClientApp app, IXDATOR.Core.Rpc.ProjectInfo project)
    {
        // Each card has a fixed width of 300, so the number of cards per row depends on the
        // available width.
        using(gui.Node().Width(300).Padding(10).Gap(10).Enter())
        {
            var i = gui.CurrentNode.GetInteractable();

            // The border gets lighter on hover, Gray8 instead of Gray11, which acts as the hover
            // feedback together with the pointer cursor.
            gui.DrawSdBackgroundRect(10)
                .Stroke(i.OnHover() ? Colors.Gray8 : Colors.Gray11);

            if (i.OnHover())
            {
                gui.SetCursor(PgCursor.Pointer);
            }

            if (i.OnClick())
            {
                app.OpenProject(project);
            }

            using(gui.Node().FlowX().Gap(10).Enter())
            {
                // A 30 by 30 blue rounded square is drawn to the left of the project name.
                using(gui.Node(30, 30).Enter())
                {
                    gui.DrawSdBackgroundRect(5).SolidColor(Colors.Blue11);
                }
                gui.SetTextFont(Fonts.FontMedium);
                gui.SetTextSize(13);
                gui.DrawText(project.Name);
            }
        }
    }
}
