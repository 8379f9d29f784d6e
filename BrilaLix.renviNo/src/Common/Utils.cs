/*
 * Helpers for a named single-instance mutex, the install and OEM values under the base registry
 * key, and the system font name.
 */
using System.Drawing;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace BrilaLix.renviNo.Common
{
    public static class Utils
    {
        public static bool IsAlreadyRunning(string name, out Mutex lck)
        {
            bool created;
            // Ownership goes to the caller only when this call creates the mutex; either way lck
            // returns the handle.
            lck = new Mutex(true, name, out created);
            return !created;
        }

        public static bool IsBrilaLixInstalled()
        {
            string installDir;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath))
                installDir = key == null ? null : (string)key.GetValue("InstallDir");
            // Counted as installed only when InstallDir is registered and HD-Frontend.exe exists
            // there.
            return installDir != null && File.Exists(Path.Combine(installDir, "HD-Frontend.exe"));
        }

        public static void UpdateOEM(string oem)
        {
            Registry.LocalMachine.CreateSubKey(Strings.RegBasePath).SetValue("OEM", oem);
        }

        public static string GetSystemFontName()
        {
            return SystemFonts.DefaultFont.Name;
        }
    }
}
