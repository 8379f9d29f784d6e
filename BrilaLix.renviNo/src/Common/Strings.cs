/*
 * Shared registry path, names and relative URLs for the installer and the frontend, plus the cloud
 * host, which is looked up in the registry on every read.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace BrilaLix.renviNo.Common
{
    public static class Strings
    {
        public const string RegBasePath = @"Software\BrilaLix";
        public static string BrivonorUserDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrilaLix", "UserData");

        public const string AppInstallUrl = "installapp";
        public const string GAUserAccountInstaller = "BrilaLixInstaller";
        public const string GAUserAccountSuggestedApps = "BrilaLixSuggestedApps";
        public const string ThinInstallerLockName = "BrilaLixThinInstallerLock";
        public const string ThinInstallerTitle = "BrilaLix App Player Installer";
        /// <summary>
        /// Relative paths are appended to CloudHost by plain concatenation, so a Host ending in '/'
        /// would give a doubled slash.
        /// </summary>
        public const string PaneContentsUrl = "/api/panecontents";
        public const string AppStatsUrl = "/stats/appstats";

        /// <summary>
        /// The registry value Host under RegBasePath points the cloud calls at another server.
        /// </summary>
        public static string CloudHost
        {
            get
            {
                string host;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegBasePath))
                    host = key == null ? null : (string)key.GetValue("Host");
                // A missing key, a missing Host and an empty one all fall back to the built-in
                // host; since nothing is cached, a new Host applies on the next call.
                return string.IsNullOrEmpty(host) ? "https://cloud.brilalix.com" : host;
            }
        }
    }
}
