using System.Runtime.InteropServices;

namespace DalsaRen.Tabletop.Authoring
{
    /// <summary>
    /// Asks for a file through the Windows common open/save dialog. Returns the chosen path, or
    /// null when the dialog is canceled.
    /// </summary>
    public sealed class WindowsSceneFilePicker
    {
        /// <summary>
        /// Flags: open needs an existing file, save asks before overwriting; neither changes the
        /// working directory. The default extension is added to a typed name that has none.
        /// </summary>
        public string Select(string directory, bool save, string extension)
        {
            var dialog = new OpenFileName { lpstrFilter = "*" + extension + "\0*" + extension + "\0\0", lpstrFile = new string('\0', 1024), nMaxFile = 1024, lpstrInitialDir = directory, lpstrTitle = save ? "Save" : "Open", lpstrDefExt = extension.TrimStart('.'), Flags = 0x8 | 0x800 | (save ? 0x2 : 0x1000) };
            return (save ? ComDlg32.GetSaveFileName(dialog) : ComDlg32.GetOpenFileName(dialog)) ? dialog.lpstrFile : null;
        }
    }

    /// <summary>
    /// The OPENFILENAMEW structure the comdlg32 dialog calls read and fill.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal sealed class OpenFileName
    {
        public int lStructSize = Marshal.SizeOf<OpenFileName>();
        public System.IntPtr hwndOwner, hInstance;
        public string lpstrFilter, lpstrCustomFilter; public int nMaxCustFilter, nFilterIndex;
        public string lpstrFile; public int nMaxFile;
        public string lpstrFileTitle; public int nMaxFileTitle;
        public string lpstrInitialDir, lpstrTitle; public int Flags; public short nFileOffset, nFileExtension;
        public string lpstrDefExt; public System.IntPtr lCustData, lpfnHook; public string lpTemplateName;
        public System.IntPtr pvReserved; public int dwReserved, FlagsEx;
    }
}
