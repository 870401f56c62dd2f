using System;
using System.Runtime.InteropServices;

namespace SolvaLio.VideoHelper
{
    /// <summary>
    /// Desktop Window Manager calls. Callers wrap them in try/catch, since dwmapi.dll or the
    /// attribute may be missing on older Windows.
    /// </summary>
    internal static class Dwm
    {
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    }
}
