/*
 * Runs the frontend's main window. Main starts the per-process log and the message loop. When the
 * window is first shown, the right pane is set up for the client height, and a background thread
 * fetches the pane contents from the cloud as JSON and passes its "apps" and "ads" members to
 * PaneNotifications.ShowPane. Closing the window calls FiniPane, and the static fields hold the
 * window and the pane's controls for PaneNotifications and the tests.
 */
using System;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using CodeTitans.JSon;
using BrilaLix.renviNo.Common;

namespace BrilaLix.renviNo.Frontend
{
    public class Console : Form
    {
        public static Console s_Console;
        public static Panel s_RightPane;
        public static int s_PaneWidth = 150;

        public static Label s_CurrentAppLbl;
        public static PictureBox[] s_SuggestedAppPBox;
        public static Label[] s_SuggestedAppLbl;
        public static Label[] s_SponsoredMsgLbl;
        public static Label s_SponsoredMsgTitleLbl;

        [STAThread]
        public static void Main(string[] args)
        {
            Logger.InitUserLog();
            // The first argument names the VM; with none, an empty name is logged.
            Logger.Info("Starting frontend for VM {0}", args.Length > 0 ? args[0] : "");
            Application.EnableVisualStyles();
            Application.Run(new Console());
        }

        public Console()
        {
            s_Console = this;
            Text = "BrilaLix App Player";
            ClientSize = new Size(800, 600);

            s_RightPane = new Panel();
            s_RightPane.BackColor = Color.Black;
            s_RightPane.Dock = DockStyle.Right;
            s_RightPane.Width = s_PaneWidth;
            s_RightPane.Visible = false;

            Shown += (sender, e) =>
            {
                // InitPane runs before the thread starts, so the pane exists before ShowPane can
                // be reached.
                PaneNotifications.InitPane(ClientSize.Height);
                Thread thread = new Thread(LoadPaneContents);
                thread.IsBackground = true;
                thread.Start();
            };
            FormClosed += (sender, e) => PaneNotifications.FiniPane();
        }

        static void LoadPaneContents()
        {
            try
            {
                string text;
                using (WebClient client = new WebClient())
                    text = client.DownloadString(Strings.CloudHost + Strings.PaneContentsUrl);
                IJSonObject json = new JSonReader().ReadAsJSonObject(text);
                PaneNotifications.ShowPane(json["apps"], json["ads"]);
            }
            catch (Exception ex)
            {
                // Any download or parse failure is logged with the full exception, and ShowPane is
                // not called.
                Logger.Error("Failed to get pane contents. err: " + ex.ToString());
            }
        }
    }
}
