// Stand-in for comdlg32.dll, the Windows common open/save dialog (GetOpenFileName / GetSaveFileName).
// Compiled into DalsaRen.Tabletop on systems other than Windows in place of src/DalsaRen.Tabletop/Authoring/ComDlg32.cs:
// it asks for the path on the console; an empty line cancels.
using System;
using System.IO;

namespace DalsaRen.Tabletop.Authoring
{
    internal static class ComDlg32
    {
        public static bool GetOpenFileName(OpenFileName dialog) { return Ask(dialog, false); }
        public static bool GetSaveFileName(OpenFileName dialog) { return Ask(dialog, true); }
        /// <summary>
        /// As the dialog does, a relative name is taken from the initial directory and a save
        /// without an extension gets the default one.
        /// </summary>
        private static bool Ask(OpenFileName dialog, bool save)
        {
            Console.WriteLine(dialog.lpstrTitle + " file (" + dialog.lpstrDefExt + ") in " + dialog.lpstrInitialDir + ": type a path, or an empty line to cancel");
            var line = Console.ReadLine(); if (string.IsNullOrWhiteSpace(line)) return false;
            var path = Path.GetFullPath(Path.Combine(dialog.lpstrInitialDir, line.Trim()));
            dialog.lpstrFile = save && Path.GetExtension(path).Length == 0 ? path + "." + dialog.lpstrDefExt : path; return true;
        }
    }
}
