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
        app.OpenedProject("Garden");
        Assert.Equal("Garden", app.App.Project!.Project.Name);
        Assert.Null(app.Restarted);
        app.Find("Bookmarks");
        Assert.Equal("", app.Errors.ToString());
    }
}
