using System.Runtime.InteropServices;

namespace DalsaRen.Tabletop.Authoring
{
    /// <summary>
    /// The Windows common dialog calls. Other systems compile stubs/comdlg32 in place of this file.
    /// </summary>
    internal static class ComDlg32
    {
        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)] public static extern bool GetOpenFileName([In, Out] OpenFileName dialog);
        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)] public static extern bool GetSaveFileName([In, Out] OpenFileName dialog);
    }
}
