/*
 * Win32 window calls that the preferences window needs.
 */
using System;
using System.Runtime.InteropServices;

namespace Dorvefen.Printing.LLCFEPrinterExtension.Helpers
{
    public static class WindowHelper
    {
        /// <summary>
        /// Brings the given window to the foreground, such as the application that opened the
        /// preferences.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
