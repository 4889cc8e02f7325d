/*
 * Lets the user pick a JSON dump file, imports it into a fresh database session and lists the root
 * entities the import changed, ready to save. Each time the picker's value changes, the previous
 * session is disposed and either replaced by a new import or cleared. Errors collected while
 * reading and importing are merged with the importer's own issues into one list, which is drawn
 * every frame. Save hands the session to the saver and closes this popup only when saving
 * succeeds.
 */
using IXDATOR.Client.Ui.Shared;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;

namespace IXDATOR.Client.Ui.Panels;

internal class ImportDumpPanel : IPanel, IDisposable
{
    public ImportDumpPanel(ClientState clientState)
    {
        _clientState = clientState;
    }

    public void DrawGui(Gui gui, bool focused)
    {
        var filePickerOutput = FilePickerStatic.FilePicker(gui);
        if (filePickerOutput.Changed)
        {
            // An earlier import's session is released before a new pick, so changes from two files
            // never end up in one session.
            _dbSession?.Dispose();
            if (filePickerOutput.Value.FilePath != null)
            {
                _dbSession = new DbSession(_clientState.BaseSession.DbEnvironment, _clientState.UserId);
                // Errors raised while reading and importing are gathered by this scope and merged
                // below with the importer's issues.
                var scope = Errors.EnterErrorScope();
                var content = ReadAllText(filePickerOutput.Value.FilePath);
                // When the file cannot be read, no import runs and there are no import issues;
                // only what the scope collected is shown.
                var importIssues = content != null
                    ? JsonDump.Import(_dbSession, content).Issues.Select(x => x.ToString())
                    : [];

                _errors = scope.CollectErrors().Concat(importIssues).ToArray();
            }
            else
            {
                _dbSession = null;
                _errors = null;
            }
        }

        if (GuiControls.Button(gui, "Preview"))
        {
        }

        gui.DrawErrors(_errors);

        if (_dbSession != null)
        {
            foreach (var objId in _dbSession.EnumerateChangedObjs())
            {
                var obj = _dbSession.GetObjFromGuid<BaseModel.Entities.RootEntity>(objId).OrThrow();
                gui.DrawText(obj.DisplayName);
            }
        }

        // Disabled until a file has been imported; the callback closes the popup only on success,
        // so a failed save keeps the import open.
        if (GuiControls.Button(gui, "Save", primary: true, disabled: _dbSession == null))
        {
            Session.Saver.StartSave(_dbSession!, _clientState, isSuccess =>
            {
                if (!isSuccess) return;
                _clientState.Popups.Close(this);
            });
        }
    }

    /// <summary>
    /// Returns the file's text, or null after logging when the path does not exist or reading
    /// throws.
    /// </summary>
    private static string? ReadAllText(string path)
    {
        if (!Path.Exists(path))
        {
            Logging.Log(LogFlags.Error, "File doesn't exist");
            return null;
        }

        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception e)
        {
            Logging.LogException(e);
        }

        return null;
    }

    public string GetTitle()
    {
        return "Import Dump";
    }

    public string GetUri()
    {
        return "ixdator://import";
    }

    /// <summary>
    /// Matches the import URI case-insensitively; any other URI returns null so the caller can try
    /// the next panel kind.
    /// </summary>
    public static IPanel? ConstructFromUri(string uri, ClientState clientState)
    {
        if (uri.Equals("ixdator://import", StringComparison.OrdinalIgnoreCase))
            return new ImportDumpPanel(clientState);
        return null;
    }

    private ClientState _clientState;
    private DbSession? _dbSession;
    private string[]? _errors;

    /// <summary>
    /// Releases the last import's session, if there is one.
    /// </summary>
    public void Dispose()
    {
        _dbSession?.Dispose();
    }
}
