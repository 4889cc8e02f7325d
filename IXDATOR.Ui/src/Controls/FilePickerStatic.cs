/*
 * Shows a button that opens the native Windows open-file dialog and displays the name of the
 * chosen file. On interaction, the dialog runs on a thread-pool task through `PickFile`, and the
 * task is handed to a picker. On a later frame, `TryGetPicked` delivers the path, which is stored
 * in a result box kept across frames. `TryShowWindowsFilePicker` owns three unmanaged buffers and
 * frees them on every path out.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using IXDATOR.Ui.Host;
using RalnoNia;

namespace IXDATOR.Ui.Controls;

public static class FilePickerStatic
{
    /// <summary>
    /// These are Win32 OPENFILENAME flags: the path and the file must exist, use the Explorer-style
    /// dialog, and leave the process's current directory unchanged after the dialog closes.
    /// </summary>
    private const int OfnPathMustExist = 0x00000800;
    private const int OfnFileMustExist = 0x00001000;
    private const int OfnExplorer = 0x00080000;
    private const int OfnNoChangeDir = 0x00000008;

    public struct FilePickerResult
    {
        public string? FilePath;
    }

    /// <summary>
    /// A button which opens an os native file picker
    /// </summary>
    public static Control<FilePickerResult> FilePicker(this Gui gui)
    {
        // Kept across frames, so the picked file's name stays shown.
        ref var res = ref ManagedGui.Instance.GetObj<StrongBox<FilePickerResult>>().Value;
        var picker = gui.GetPicker<string>();
        var cell = gui.Node().MinWidth(200).Padding(9, 6).FlowX();
        Interactable interactable;

        using (cell.Enter())
        {
            var effect = gui.CurrentNode.GetInteractable();

            interactable = effect.MakeFocusable();
            if (interactable.OnInteract())
                picker.Open(PickFile());

            var eff = gui.DrawSdBackgroundRect(4);

            if (interactable.HasFocus())
                eff.Stroke(Colors.Blue, 2);
            else
                eff.Stroke(Colors.BorderGray, 1);

            gui.DrawText(res.FilePath == null ? "" : Path.GetFileName(res.FilePath));
            gui.Node().Width(Size.Expand());
            Icons.DrawIcon(gui, Icons.Folder, 14);
        }

        // The path arrives on some frame after the one that opened the dialog, so `Changed` is
        // true only on the frame the picked value is taken.
        var changed = false;
        if (picker.TryGetPicked(out var filePath))
        {
            res.FilePath = filePath;
            changed = true;
        }

        return new Control<FilePickerResult>
        {
            Value = res,
            Changed = changed,
            ValueInteractable = interactable,
            LayoutNode = cell
        };
    }

    /// <summary>
    /// GetOpenFileName blocks until the dialog closes, so running it on the thread pool keeps
    /// frames going. A cancel, an error or a blank path yields null.
    /// </summary>
    public static Task<string?> PickFile() => Task.Run(() =>
        TryShowWindowsFilePicker(out var filePath) ? filePath : null);

    [DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetOpenFileName(ref OpenFileName openFileName);

    /// <summary>
    /// Field order and types follow the Win32 OPENFILENAMEW layout, and `lStructSize` must be set
    /// to its marshalled size.
    /// </summary>
    private struct OpenFileName
    {
        public int lStructSize;
        public nint hwndOwner;
        public nint hInstance;
        public nint lpstrFilter;
        public nint lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public nint lpstrFile;
        public int nMaxFile;
        public nint lpstrFileTitle;
        public int nMaxFileTitle;
        public nint lpstrInitialDir;
        public nint lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public nint lpstrDefExt;
        public nint lCustData;
        public nint lpfnHook;
        public nint lpTemplateName;
        public nint pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }

    private static bool TryShowWindowsFilePicker(out string? filePath)
    {
        filePath = null;

        // 8192 bytes hold 4096 UTF-16 characters, which matches `nMaxFile` because that field
        // counts characters, not bytes.
        var fileBuffer = Marshal.AllocHGlobal(8192);
        // The filter is description and pattern pairs separated by nulls, with an extra null
        // marking the end of the list.
        var filter = Marshal.StringToHGlobalUni("All files\0*.*\0\0");
        var title = Marshal.StringToHGlobalUni("Choose file");

        try
        {
            // The buffer is zeroed so it starts as an empty string; any text already in it would
            // be taken by the dialog as the initial file name.
            Marshal.Copy(new byte[8192], 0, fileBuffer, 8192);

            var ofn = new OpenFileName
            {
                lStructSize = Marshal.SizeOf<OpenFileName>(),
                lpstrFilter = filter,
                lpstrFile = fileBuffer,
                nMaxFile = 4096,
                lpstrTitle = title,
                Flags = OfnFileMustExist | OfnPathMustExist | OfnExplorer | OfnNoChangeDir
            };

            // False covers both a cancelled dialog and a failure.
            if (!GetOpenFileName(ref ofn))
                return false;

            filePath = Marshal.PtrToStringUni(ofn.lpstrFile);
            return !string.IsNullOrWhiteSpace(filePath);
        }
        finally
        {
            Marshal.FreeHGlobal(title);
            Marshal.FreeHGlobal(filter);
            Marshal.FreeHGlobal(fileBuffer);
        }
    }
}
