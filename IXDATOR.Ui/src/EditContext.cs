/*
 * Holds per-edit flags; HasChanged sets HasChanges, and nothing in this class clears it.
 */
namespace IXDATOR.Ui;

public class EditContext
{
    public bool HasChanges;
    public bool StartFocused;

    public void HasChanged()
    {
        HasChanges = true;
    }
}
