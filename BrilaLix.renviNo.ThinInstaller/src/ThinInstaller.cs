/*
 * Starts the installer. It sets up logging and crash handlers, then exits early if another
 * instance holds the named lock or the registry shows the runtime is already present. Otherwise it
 * reads one command-line argument into static flags and runs the installer form. Init must run
 * first so that the log and the handlers exist before any later step can fail.
 * AbortIfAlreadyInstalled may relaunch a runtime that was marked uninstalled instead of installing
 * again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using BrilaLix.renviNo.Common;
using Microsoft.Win32;
using BrilaLix.renviNo.Common.Interop;


namespace BrilaLix.renviNo.ThinInstaller
{
    static class ThinInstaller
    {

        public static string s_CommonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// Every analytics event sent here uses this as its first argument, so each event carries
        /// the installer version.
        /// </summary>
        public static string s_ProgramName = string.Format("ThinInstaller_{0}", ThinInstallerUi.VERSION);
        /// <summary>
        /// Filled in by Utils.IsAlreadyRunning. Keeping the reference in a static field keeps the
        /// mutex object reachable for the whole life of the process.
        /// </summary>
        public static Mutex s_ThinInstallerLock;
        public static bool s_SpawnApps = false;
        public static bool s_NoFE = false;
        public static string s_CustomImageUrl = null;
        /// <summary>
        /// Width and height stay 0 unless a spawnapps argument supplies them.
        /// </summary>
        public static int s_GuestWidth = 0;
        public static int s_GuestHeight = 0;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Allows up to ten HTTP connections per host at once instead of the framework default
            // of two.
            ServicePointManager.DefaultConnectionLimit = 10;
            Init();

            //If already running, just bring existing installer to the foreground and exit this one
            if (Utils.IsAlreadyRunning(Strings.ThinInstallerLockName, out s_ThinInstallerLock))
            {
                Logger.Info(Process.GetCurrentProcess().ProcessName + " already running");
                // Exit code 0 means a second launch counts as success after it hands focus to the
                // running window.
                BringToFront();
                Environment.Exit(0);
            }

            // Runs before the "Started" event, so a machine that already has the runtime exits
            // without sending it.
            AbortIfAlreadyInstalled();


            GoogleAnalytics.TrackEventAsync(s_ProgramName, new Common.GoogleAnalytics.Event("Started", "", "", 1), Strings.GAUserAccountInstaller); 

            // Only args[0] is read; any further arguments are ignored.
            bool silent = false;
            if (args.Length > 0)
            {
                string arg = args[0];
                Logger.Info("arg = " + arg);
                // An argument made of the same text twice is folded to one copy. For example,
                // "silentsilent" has length 12, both halves are "silent", so arg becomes "silent".
                // An odd length such as "nofe1" is left as it is.
                if (arg.Length % 2 == 0)
                {
                    string first = arg.Substring(0, arg.Length / 2);
                    string last = arg.Substring(arg.Length / 2, arg.Length / 2);
                    if (first == last)
                    {
                        arg = first;
                        Logger.Info("arg after splitting = " + arg);
                    }
                }
                // These checks ignore case and are not chained with else, but each needs an exact
                // match, so only one of these names can apply. "softgl" also turns off the GL
                // check.
                if (string.Compare(arg, "webplugin", true) == 0)
                {
                    ThinInstallerUi.s_WebPlugin = true;
                }
                if (string.Compare(arg, "noglcheck", true) == 0)
                {
                    ThinInstallerUi.s_GlCheck = false;
                }
                if (string.Compare(arg, "softgl", true) == 0)
                {
                    ThinInstallerUi.s_GlCheck = false;
                    ThinInstallerUi.s_SoftGl = true;
                }
                if (string.Compare(arg, "silent", true) == 0)
                {
                    silent = true;
                }
                if (string.Compare(arg, "nofe", true) == 0)
                {
                    s_NoFE = true;
                }
                if (arg.StartsWith("url"))
                {
                    s_CustomImageUrl = arg.Substring(arg.IndexOf(":") + 1);
                }
                // Example: "spawnapps;;nofe;;width:1280;;height:720" splits into "spawnapps",
                // "nofe", "width:1280" and "height:720". The first part matches no branch, and
                // width and height become 1280 and 720.
                if (arg.StartsWith("spawnapps;;"))
                {
                    s_SpawnApps = true;
                    string[] parts = arg.Split(new string[] { ";;" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string part in parts)
                    {
                        if (part == "nofe")
                        {
                            s_NoFE = true;
                        }
                        if (part.StartsWith("url"))
                        {
                            s_CustomImageUrl = part.Substring(part.IndexOf(":") + 1);
                        }
                        if (part.StartsWith("width"))
                        {
                            // A value that is not a number makes Convert.ToInt32 throw a
                            // FormatException. Init's handlers catch it, log it, show a message
                            // and exit with code 1.
                            s_GuestWidth = Convert.ToInt32(part.Substring(part.IndexOf(":") + 1));
                        }
                        if (part.StartsWith("height"))
                        {
                            s_GuestHeight = Convert.ToInt32(part.Substring(part.IndexOf(":") + 1));
                        }
                    }
                }
            }

            // Both calls must come before the first window is created.
            // SetCompatibleTextRenderingDefault throws if called after that.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the form closes. The silent flag parsed above is passed straight into
            // the form.
            Application.Run(new ThinInstallerUi(ThinInstallerUi.InstallType.SPLIT, silent, "BrilaLix"));
        }

        #region this region is used to check previous runtime installedness
        private static void AbortIfAlreadyInstalled()
        {
            try
            {
                // CreateSubKey opens the key, or creates it if missing, under HKLM. Any failure in
                // this method falls to the catch below, and installation then goes ahead.
                RegistryKey rootKey = Registry.LocalMachine.CreateSubKey(Strings.RegBasePath);
                string installType = (string)rootKey.GetValue("InstallType");
                // On a machine marked "uninstalled", the marker is reset to "split" and
                // HD-Quit.exe runs to completion first. Then HD-Agent.exe and HD-Frontend.exe are
                // started, the uninstall entry is recreated, and the process exits without
                // installing.
                if (string.Compare(installType, "uninstalled", true) == 0)
                {
                    Logger.Info("Runtime was uninstalled and is being installed again");
                    rootKey.SetValue("InstallType", "split");
                    // If InstallDir is missing, Path.Combine throws ArgumentNullException. The
                    // catch below handles it, and the install continues.
                    string installDir = (string)rootKey.GetValue("InstallDir");
                    string filePath = Path.Combine(installDir, "HD-Quit.exe");
                    Process proc = new Process();
                    proc.StartInfo.FileName = filePath;
                    proc.Start();
                    proc.WaitForExit();
    
                    filePath = Path.Combine(installDir, "HD-Agent.exe");
                    proc = new Process();
                    proc.StartInfo.FileName = filePath;
                    proc.Start();
    
                    filePath = Path.Combine(installDir, "HD-Frontend.exe");
                    proc = new Process();
                    proc.StartInfo.FileName = filePath;
                    proc.StartInfo.Arguments = "Android";
                    proc.Start();
                    ThinInstallerUi.CreateRuntimeUninstallEntry();
                    Environment.Exit(0);
                }
                else if ((string.Compare(installType, "split", true) == 0) && Utils.IsBrilaLixInstalled())
                {
                    MessageBox.Show("BrilaLix App Player download is in progress.", "BrilaLix is already installed.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Environment.Exit(0);
                }
                // Defaults to an empty string, so a missing value skips the version comparison.
                string existingVersion = (string)rootKey.GetValue("Version", "");
                if (!String.IsNullOrEmpty(existingVersion))
                {
                    string modifiedExistingVersion = existingVersion.Substring(0, existingVersion.LastIndexOf('.')) + ".0";
                    string modifiedNewVersion = ThinInstallerUi.VERSION.Substring(0, ThinInstallerUi.VERSION.LastIndexOf('.')) + ".0";
                    Version installedVersion = new Version(modifiedExistingVersion);
                    Version newVersion = new Version(modifiedNewVersion);
                    Logger.Info("Installed Version: {0}, new version: {1}", existingVersion, ThinInstallerUi.VERSION);

                    // If the new installer is the same version or older, ignoring revision, the
                    // OEM setting is updated, all features are enabled and the program exits with
                    // code 0.
                    if (newVersion <= installedVersion)
                    {
                        Logger.Info("IMP: version: {0} is already installed. Skipping installation..", existingVersion);
                        Utils.UpdateOEM("BrilaLix");
                        Features.EnableAllFeatures();
                        MessageBox.Show("BrilaLix is already installed on this machine.",
                            "BrilaLix is already installed.",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        Environment.Exit(0);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so a failed check never stops the install.
                Logger.Error("Failed to check for version. err: " + ex.ToString());
            }
        }
        #endregion

        #region helper functions
        /// <summary>
        /// ThreadException together with CatchException mode sends exceptions on the UI thread to
        /// the first handler. The AppDomain handler covers other threads. Both log the error, show
        /// it, send a "Failed" event and exit with code 1.
        /// </summary>
        static void Init()
        {
            Logger.InitUserLog();
            Logger.Info("CLR version {0}", Environment.Version);

            //Catch all unhandled exceptions in windows forms
            Application.ThreadException += new ThreadExceptionEventHandler((object obj, ThreadExceptionEventArgs evt) =>
            {
                Logger.Error("Unhandled Thread Exception:");
                Logger.Error(evt.Exception.ToString());
                MessageBox.Show("Failed to install BrilaLix. error: " + evt.Exception.Message);
                GoogleAnalytics.TrackEventAsync(s_ProgramName, new Common.GoogleAnalytics.Event("Failed", "UnhandledException", evt.Exception.Message, 1), Strings.GAUserAccountInstaller); 
                Environment.Exit(1);
            });
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            //Catch all unhandled exceptions in all threads
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler((object obj, UnhandledExceptionEventArgs evt) =>
            {
                Logger.Error("Unhandled Application Exception:");
                Logger.Error(evt.ExceptionObject.ToString());
                MessageBox.Show("Failed to install BrilaLix. error: " + ((Exception)evt.ExceptionObject).Message);
                GoogleAnalytics.TrackEventAsync(s_ProgramName, new Common.GoogleAnalytics.Event("Failed", "UnhandledException", ((Exception)evt.ExceptionObject).Message, 1), Strings.GAUserAccountInstaller); 
                Environment.Exit(1);
            });
        }

        static bool VersionsDifferentRevisionOnly(Version installedVersion, Version newVersion)
        {
            return (installedVersion.Major == newVersion.Major &&
                installedVersion.Minor == newVersion.Minor &&
                installedVersion.Build == newVersion.Build &&
                installedVersion.Revision != newVersion.Revision);
        }

        /// <summary>
        /// Looks up the running installer's window by its title. It passes the negation of
        /// exactMatch, which is false. If the call throws, the error is logged and IntPtr.Zero is
        /// returned.
        /// </summary>
        static IntPtr BringToFront()
        {
            IntPtr handle = IntPtr.Zero;
            string title = Strings.ThinInstallerTitle;
            bool exactMatch = true;

            try
            {
                handle = Window.BringWindowToFront(title, !exactMatch);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Cannot bring existing {0} window with title <{1}> to the foreground",
                    Process.GetCurrentProcess().ProcessName, title));
                Logger.Error(ex.ToString());
            }

            return handle;
        }
        #endregion
    }
}
