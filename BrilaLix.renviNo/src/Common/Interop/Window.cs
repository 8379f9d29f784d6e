/*
 * Finds a top-level window by exact title, or by the first process whose main window title
 * contains the text, then restores it and brings it to the foreground.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BrilaLix.renviNo.Common.Interop
{
    public static class Window
    {
        const int SW_RESTORE = 9;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hwnd, int cmdShow);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hwnd);

        /// <summary>
        /// Returns the handle of the window brought to the front, IntPtr.Zero when there is none.
        /// </summary>
        public static IntPtr BringWindowToFront(string name, bool partialMatch)
        {
            IntPtr handle = IntPtr.Zero;
            // An exact title goes to FindWindow with no class name, matching a window of any
            // class.
            if (!partialMatch)
                handle = FindWindow(null, name);
            else
                foreach (Process proc in Process.GetProcesses())
                    if (proc.MainWindowTitle.Contains(name))
                    {
                        // The match is case-sensitive and the first hit stops the search, even
                        // when its handle is IntPtr.Zero; an empty name matches the first process
                        // listed.
                        handle = proc.MainWindowHandle;
                        break;
                    }

            if (handle != IntPtr.Zero)
            {
                ShowWindow(handle, SW_RESTORE);
                SetForegroundWindow(handle);
            }
            return handle;
        }
    }
}
