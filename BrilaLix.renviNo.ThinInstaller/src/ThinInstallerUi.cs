/*
 * Downloads the runtime package and installs it behind a small progress window. When the form is
 * shown, Install fetches the zip from a custom URL or the cloud host and extracts it into the
 * install folder. It then records the install and the static option flags under the base registry
 * key, adds an uninstall entry and, unless ThinInstaller.s_NoFE is set, starts HD-Agent.exe and
 * HD-Frontend.exe. A failure is thrown out of Install and skips every later step.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using BrilaLix.renviNo.Common;
using Microsoft.Win32;

namespace BrilaLix.renviNo.ThinInstaller
{
    public class ThinInstallerUi : Form
    {
        public enum InstallType
        {
            SPLIT
        }

        /// <summary>
        /// Read only when Install stores them as DWORD 1 or 0; a plain install stores WebPlugin 0,
        /// GlCheck 1 and SoftGl 0.
        /// </summary>
        public static bool s_WebPlugin = false;
        public static bool s_GlCheck = true;
        public static bool s_SoftGl = false;

        internal const string VERSION = "0.7.18.921";
        const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrilaLix";

        InstallType m_InstallType;
        string m_Oem;
        string m_InstallDir = Path.Combine(ThinInstaller.s_CommonAppData, "BrilaLix");
        string m_RuntimeZip = Path.Combine(Path.GetTempPath(), "BrilaLixRuntime.zip");
        Label m_StatusLbl = new Label();
        ProgressBar m_ProgressBar = new ProgressBar();

        /// <summary>
        /// Only called when the path separator is '/', and P/Invoke binds on first call, so Windows
        /// never needs libc.
        /// </summary>
        [DllImport("libc")]
        static extern int chmod(string path, int mode);

        public ThinInstallerUi(InstallType installType, bool silent, string oem)
        {
            m_InstallType = installType;
            m_Oem = oem;

            Text = Strings.ThinInstallerTitle;
            ClientSize = new Size(400, 90);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            m_StatusLbl.Location = new Point(10, 15);
            m_StatusLbl.Size = new Size(380, 20);
            m_StatusLbl.Text = "Downloading BrilaLix...";
            m_ProgressBar.Location = new Point(10, 45);
            m_ProgressBar.Size = new Size(380, 25);
            Controls.Add(m_StatusLbl);
            Controls.Add(m_ProgressBar);
            if (silent)
            {
                // The form is still shown, only minimized, so Shown fires and the install runs
                // without a visible window.
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
            }

            // A failure is not caught here: it goes on to the handlers that ThinInstaller.Init sets.
            Shown += (sender, e) => Install();
        }

        void Install()
        {
            string url = ThinInstaller.s_CustomImageUrl ?? Strings.CloudHost + "/downloads/BrilaLixRuntime.zip";
            Logger.Info("Downloading runtime from {0}", url);
            WebClient client = new WebClient();
            // WebClient posts its events back to this UI thread, so these handlers run only while
            // the loop below pumps messages.
            client.DownloadProgressChanged += (sender, e) => m_ProgressBar.Value = e.ProgressPercentage;
            AsyncCompletedEventArgs result = null;
            client.DownloadFileCompleted += (sender, e) => result = e;
            client.DownloadFileAsync(new Uri(url), m_RuntimeZip);
            // Without DoEvents the completion would never arrive and this loop would not end.
            while (result == null)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            client.Dispose();
            if (result.Error != null)
                throw result.Error;

            m_StatusLbl.Text = "Installing BrilaLix...";
            m_ProgressBar.Value = 100;
            Logger.Info("Extracting runtime into {0}", m_InstallDir);
            using (ZipArchive zip = ZipFile.OpenRead(m_RuntimeZip))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string path = Path.Combine(m_InstallDir, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // A directory entry such as "lib/" has an empty Name: its folder was made
                    // above and there is nothing to extract.
                    if (entry.Name == "")
                        continue;
                    entry.ExtractToFile(path, true);
                    // Off Windows the zip keeps each file's mode, the program bits among them.
                    if (Path.DirectorySeparatorChar == '/' && (entry.ExternalAttributes >> 16) != 0)
                        chmod(path, (entry.ExternalAttributes >> 16) & 0xFFF);
                }
            }

            RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.RegBasePath);
            key.SetValue("InstallDir", m_InstallDir);
            key.SetValue("Version", VERSION);
            key.SetValue("InstallType", m_InstallType.ToString().ToLower());
            Utils.UpdateOEM(m_Oem);
            SetFlag(key, "WebPlugin", s_WebPlugin);
            SetFlag(key, "GlCheck", s_GlCheck);
            SetFlag(key, "SoftGl", s_SoftGl);
            SetFlag(key, "SpawnApps", ThinInstaller.s_SpawnApps);
            // Width and height are written only when nonzero, so an earlier value stays in place
            // when none is given.
            if (ThinInstaller.s_GuestWidth != 0)
                key.SetValue("GuestWidth", ThinInstaller.s_GuestWidth, RegistryValueKind.DWord);
            if (ThinInstaller.s_GuestHeight != 0)
                key.SetValue("GuestHeight", ThinInstaller.s_GuestHeight, RegistryValueKind.DWord);
            // Reads InstallDir back from the registry, so it must come after the SetValue above.
            CreateRuntimeUninstallEntry();

            if (!ThinInstaller.s_NoFE)
            {
                Process.Start(Path.Combine(m_InstallDir, "HD-Agent.exe"));
                Process.Start(Path.Combine(m_InstallDir, "HD-Frontend.exe"), "Android");
            }
            Logger.Info("Installed BrilaLix {0}", VERSION);
            Close();
        }

        static void SetFlag(RegistryKey key, string name, bool on)
        {
            key.SetValue(name, on ? 1 : 0, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Takes the folder from the registered InstallDir rather than from a form, so it can
        /// register an install made earlier; with no InstallDir, SetValue gets null and throws
        /// ArgumentNullException.
        /// </summary>
        public static void CreateRuntimeUninstallEntry()
        {
            string installDir = (string)Registry.LocalMachine.CreateSubKey(Strings.RegBasePath).GetValue("InstallDir");
            RegistryKey key = Registry.LocalMachine.CreateSubKey(UNINSTALL_KEY);
            key.SetValue("DisplayName", "BrilaLix App Player");
            key.SetValue("DisplayVersion", VERSION);
            key.SetValue("Publisher", "BrilaLix");
            key.SetValue("InstallLocation", installDir);
        }
    }
}
