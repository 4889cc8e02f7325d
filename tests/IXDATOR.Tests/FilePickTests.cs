/*
 * Each test drives the app harness through a job that starts with the file dialog and checks the
 * result in the UI, the base session or the server's blob store. A test first names a file from
 * the Data folder in the test output, then clicks the control that opens the dialog, so the name
 * must be set before that click. Picking again replaces the previous answer, which lets one test
 * try a malformed file and then a good one through the same control.
 */
using System.Runtime.InteropServices;
using File = IXDATOR.BaseModel.Entities.File;
using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.Values;
using IXDATOR.Ui.Host;
using RalnoNia;
using Xunit;

namespace IXDATOR.Tests;

partial class AppHarness
{
    /// <summary>
    /// This goes through libc's setenv so the native process environment changes; overwrite 1
    /// replaces any earlier pick within the same test.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    static extern int SetEnv(string name, string value, int overwrite);

    /// <summary>
    /// Resolved against the test assembly's directory, so the data files are found whatever the
    /// working directory is.
    /// </summary>
    public static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    /// <summary>Names the file that the stand-in file dialog (stubs/comdlg32.c) answers with, in the native environment it reads.</summary>
    public static void WillPick(string name) => SetEnv("PICK_FILE", DataFile(name), 1);
}

/// <summary>The jobs that start by picking a file, with the stand-in file dialog answering.</summary>
public class FilePickTests
{
    [Fact]
    public void AnImportedDumpIsListedSavedAndFoundAndABadFieldShowsItsIssue()
    {
        using var app = new AppHarness();
        app.FreshWorkspace();
        app.OpenFromPalette("Import JSON dump");
        // The picker sits above the panel's buttons.
        var picker = app.FindExact("Preview").Parent!.Parent!.Parent!.Children[0].Rect;
        // The malformed dump must show its issue with the entity and field path while its name
        // stays listed.
        AppHarness.WillPick("bad-dump.json");
        app.Click(picker);
        app.Find("BaseModel.RootEntity:BaseModel.CreatedAt Could not read the value");
        app.FindExact("bad-dump.json");
        // The good dump goes through the same picker rectangle, and one of its records then
        // appears.
        AppHarness.WillPick("dump.json");
        app.Click(picker);
        app.Find("Seed trays");
        // A search result found after saving shows the imported objects were persisted and can be
        // searched.
        app.Click(app.FindExact("Save").Rect);
        app.SearchObjects("Compost");
        app.Find("1 result");
        // No error is logged even after the malformed dump, whose issue appears only in the panel.
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void AnUploadedFileReachesTheBlobStoreAndIsLinkedInTheList()
    {
        using var app = new AppHarness();
        var state = app.FreshWorkspace();
        var folder = app.SavedFolder("Seeds");
        app.OpenFromPalette("ixdator://obj/" + folder);
        AppHarness.WillPick("leaf.png");
        // Right-clicking the children tree opens the menu that holds the upload entry.
        app.RightClick(app.ChildrenTree().Rect);
        app.Click("Upload file");
        app.Find("leaf.png");
        app.PressHolding(Key.LeftControl, Key.S);
        app.SavedFieldEdits(state);

        var s = state.BaseSession;
        // Assert.Single requires the folder to hold exactly one child after saving, and that child
        // must resolve to a File.
        var file = s.GetObjFromGuid<File>(Assert.Single(s.GetAsoValues(folder, Folder.Fields.Children, s.Arena).ToArray()))!.Value;
        Assert.Equal("leaf.png", file.Name);
        // The blob key is the file's content guid; GetBlob returns a task, so Until polls the app
        // until it completes.
        var stored = state.ServerProcedures.GetBlob("blobs", file.Content.Guid.ToString());
        app.Until(() => stored.IsCompleted, "the blob");
        Assert.Equal(System.IO.File.ReadAllBytes(AppHarness.DataFile("leaf.png")), stored.Result.Data);
        Assert.Equal("", app.Errors.ToString());
    }

    [Fact]
    public void APickedImageIsUploadedAndTheFieldKeepsItsHandle()
    {
        using var app = new AppHarness();
        var state = app.OpenedProject();
        var obj = app.ObjectWithFields(state, "Plant", ("Photo", "BaseModel.Image", null, null));
        AppHarness.WillPick("leaf.png");
        app.ClickField("Photo");
        var photo = state.BaseSession.GetObjFromGuid<RootEntity>(obj)!.Value.GetEntityDefinition().GetAllFields().First(f => f.Name == "Photo").Id;
        // The upload finishes asynchronously, so the test waits for the field's handle before
        // saving.
        app.Until(() => !BuiltInValueAccessors.GetImageHandleValue(state.BaseSession, obj, photo).IsMissing(), "the image handle");
        app.PressHolding(Key.LeftControl, Key.S);
        app.SavedFieldEdits(state);

        var handle = BuiltInValueAccessors.GetImageHandleValue(state.BaseSession, obj, photo);
        // Images are stored under the handle guid with a "+FullResolution" suffix in the images
        // store.
        var stored = state.ServerProcedures.GetBlob("images", handle.Guid + "+FullResolution");
        app.Until(() => stored.IsCompleted, "the image");
        Assert.Equal(System.IO.File.ReadAllBytes(AppHarness.DataFile("leaf.png")), stored.Result.Data);
        // The control draws the image from its handle: read back and decoded.
        app.Until(() => !ClientData.ImageService.GetTexture(handle).IsLoading, "the image to load");
        // The decoded texture is 2 pixels wide, the width of leaf.png.
        Assert.Equal(2, ClientData.ImageService.GetTexture(handle).PgTexture.Width);
        Assert.Equal("", app.Errors.ToString());
    }
}
