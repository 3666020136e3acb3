using System;
using System.Runtime.InteropServices;

namespace Dornelia
{
    /// <summary>Aufrufe in Windows-DLLs. Wo es sie nicht gibt (Mono), bleibt alles beim Alten.</summary>
    internal static class NativeMethods
    {
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr LoadLibrary(string name);

        [DllImport("user32.dll")]
        internal static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>Dunkle Titelleiste (DWM, ab Windows 10 1809); ohne dwmapi.dll geschieht nichts.</summary>
        public static void SetDarkTitle(IntPtr hwnd, bool dark)
        {
            int on = dark ? 1 : 0;
            try
            {
                // Attribute 20 since Windows 10 20H1, 19 before it.
                if (DwmSetWindowAttribute(hwnd, 20, ref on, 4) != 0) DwmSetWindowAttribute(hwnd, 19, ref on, 4);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }
}
