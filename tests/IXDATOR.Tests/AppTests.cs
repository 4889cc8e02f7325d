using IXDATOR.Client.Diagnostics;
using RalnoNia;
using Xunit;

namespace IXDATOR.Tests;

/// <summary>The program's jobs, run from its start as a person would: through the screens.</summary>
public class AppTests
{
    [Fact]
    public void AWrongPasswordIsShownAndTheRightOneOpensTheProjectsOverview()
    {
        using var app = new AppHarness();
        Task.Run(() => app.Server.SignUp("anna")).GetAwaiter().GetResult();
        app.Frames(2);

        app.SignIn("anna", "wrong");
        app.Until(() => app.App.Directory.Token == null && UiQuery.Find(app.Test.Gui, "password").Count > 1, "the error");

        app.SignIn("", "anna-pw");
        app.Until(() => app.App.Directory.Token != null, "the sign-in");
        app.Find("Projects");
    }

    [Fact]
    public void ANewProjectMadeInTheWizardOpensIntoItsWorkspace()
    {
        using var app = new AppHarness();
        app.SignedIn();
        app.Click("New Project");
        // The step's body is as wide as its field: the label on one line, the input within the body.
        var field = app.FindExact("Name").Parent!;
        Assert.InRange(field.Children[0].Rect.Width, 20, field.Rect.Width);
        Assert.True(field.Children[0].Rect.Height < 20);
        Assert.Equal(field.Rect.Width, field.Children[1].Rect.Width, 3);
        Assert.Equal(field.Parent!.Rect.Width, field.Rect.Width + 20, 3);
        app.TypeInto("Name", "Garden");
        app.Click("Next");
        app.Click("Create project");
        app.Click("Garden");
        app.Until(() => app.App.Project?.IsLoaded == true, "the project to load");
        Assert.Equal("Garden", app.App.Project!.Project.Name);
        Assert.Null(app.Restarted);
        app.Find("Bookmarks");
        Assert.Equal("", app.Errors.ToString());
    }
}
