using IXDATOR.Client;
using IXDATOR.Client.Commands;
using IXDATOR.Data.Model;
using Xunit;

namespace IXDATOR.Tests;

public class ModelGraphTests
{
    [Fact]
    public void AnEntityAddedOnTheModelGraphIsUndoneRedoneAndSavedToTheServer()
    {
        // The tabs an earlier run left in the layout file beside the program are not this test's.
        File.Delete("uiState.json");
        using var app = new AppHarness();
        var anna = Task.Run(() => app.Server.SignUp("anna")).GetAwaiter().GetResult();
        var project = Task.Run(() => app.Server.CreateProject(anna.Token, "Plan")).GetAwaiter().GetResult();
        app.Frames(2);
        app.SignIn("anna", "anna-pw");
        app.Until(() => app.App.Directory.Token != null, "the sign-in");
        ClientState state = app.App.OpenProject(project);
        app.Until(() => state.IsLoaded, "the project");

        Command.Commands.Single(c => c.Id.Span.SequenceEqual("Model Graph")).Execute(state);
        app.Click("New entity");
        Model Active() => state.ModelDraft.Collection.GetModel(state.ActiveModelKey!);
        Assert.Contains(Active().TypeDefinitions, e => e.Name == "New entity");

        app.Click("Undo");
        Assert.DoesNotContain(Active().TypeDefinitions, e => e.Name == "New entity");
        app.Click("Redo");
        app.Click("Save");
        app.Until(() => !state.ModelDraft.IsDirty
            && state.BaseSession.ModelCollection.GetModel(state.ActiveModelKey!).TypeDefinitions.Any(e => e.Name == "New entity"), "the saved model");
        var stored = state.ServerProcedures.GetModel();
        app.Until(() => stored.IsCompleted, "the server's model");
        Assert.Contains(stored.Result.Documents, document => document.Contains("\"New entity\""));
    }
}
