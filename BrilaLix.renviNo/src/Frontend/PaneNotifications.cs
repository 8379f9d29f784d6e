/*
 * Builds and fills a right-hand pane on the shared console form that shows up to eight suggested
 * app icons with names and up to three sponsored text lines. InitPane creates the fixed set of
 * hidden controls once, under a lock. ShowPane must come after it: it stores the JSON data,
 * downloads each icon into a freshly recreated folder and sets the texts, then queues
 * ShowRightPane on the pane's UI thread to reveal the filled slots with a slide animation.
 * Clicking an icon or its label maps the control's name back to a JSON index and posts that app's
 * package name to a local HTTP service, then sends analytics and stats.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows.Forms;
using Microsoft.Win32;
using CodeTitans.JSon;

using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Common.HTTP;


namespace BrilaLix.renviNo.Frontend
{
	public class PaneNotifications
	{
		/* for AnimateWindow function */
        private const Int32 AW_HOR_POSITIVE = 0x00000001;
        private const Int32 AW_HOR_NEGATIVE = 0x00000002;
        private const Int32 AW_VER_POSITIVE = 0x00000004;
        private const Int32 AW_CENTER       = 0x00000010;
		private const Int32 AW_HIDE         = 0x00010000;
		private const Int32 AW_ACTIVATE     = 0x00020000;
		private const Int32 AW_SLIDE        = 0x00040000;
		private const Int32 AW_BLEND        = 0x00080000;

		/// <summary>
		/// Left margin for labels; it is also part of the width limit for app names in ShowPane.
		/// </summary>
		private const int LEFT_OFFSET      = 5;
		/// <summary>
		/// Distance from the pane bottom to the lowest ad label's top; each further ad sits 30
		/// pixels higher.
		/// </summary>
		private const int TOP_OFFSET       = 50;

		/// <summary>
		/// Fixed slot counts: entries beyond these in the apps or ads JSON are ignored.
		/// </summary>
		private const int NUM_APPS   = 8;
		private const int NUM_ADS    = 3;

        /// <summary>
        /// Win32 call that animates a window being shown or hidden over dwTime milliseconds.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool AnimateWindow(
            IntPtr hwnd, int dwTime, int dwFlags);

		/// <summary>
		/// Only clears the flag that limits InitPane to one run; the controls it created are not
		/// touched.
		/// </summary>
		public static void FiniPane()
		{
			lock(s_PaneLock)
			{
				s_IsPaneInited = false;
			}
		}

		/// <summary>
		/// Parameterless delegate used to run HideRightPane and ShowRightPane on the pane's UI
		/// thread through BeginInvoke.
		/// </summary>
		public delegate void InvokeDelegate();

		/// <summary>
		/// Creates every control hidden. The lock serialises this with FiniPane, and a second call
		/// before FiniPane only logs an error.
		/// </summary>
		public static void InitPane(int paneHeight)
		{
			lock(s_PaneLock)
			{
				if (s_IsPaneInited)
				{
					Logger.Error("InitPane called again after initiazling it once");
					return;
				}

				Logger.Info("Initializing right column with height: {0}", paneHeight);

				s_PaneHeight = paneHeight;

				Console.s_Console.Controls.Add(Console.s_RightPane);

				Console.s_CurrentAppLbl = new Label();
				Console.s_CurrentAppLbl.BackColor = Color.Black;
				Console.s_CurrentAppLbl.ForeColor = Color.White;
				Console.s_CurrentAppLbl.Location = new Point(LEFT_OFFSET, 40);
				Console.s_CurrentAppLbl.Size = new Size(s_PaneWidth-10, 40);
				Console.s_CurrentAppLbl.Text = "Suggested Apps";
				Console.s_CurrentAppLbl.Font = new Font(s_FontName, 8, FontStyle.Regular, GraphicsUnit.Point, 0);
				Console.s_CurrentAppLbl.Visible = false;

				Console.s_SuggestedAppPBox = new PictureBox[NUM_APPS];
				Console.s_SuggestedAppLbl  = new Label[NUM_APPS];

				// The heading ends at 40+40=80, so icons start at 90, and each later one is 65
				// lower: 90, 155, 220 and so on.
				int APP_TOP = Console.s_CurrentAppLbl.Bottom + 10;

				for (int i = 0; i < NUM_APPS; i++)
				{
					/* create picture box for the app */
					Console.s_SuggestedAppPBox[i] = new PictureBox();
					// SendAppClickResp reads this "<index>_app" name to find the JSON entry for a
					// clicked icon or label.
					Console.s_SuggestedAppPBox[i].Name = string.Format("{0}_app", i);
					// Centres the 48-pixel icon horizontally in the pane.
					Console.s_SuggestedAppPBox[i].Location = new Point((s_PaneWidth-48)/2, APP_TOP);
					Console.s_SuggestedAppPBox[i].Size = new Size(48, 48);
					Console.s_SuggestedAppPBox[i].BackgroundImageLayout = ImageLayout.Stretch;
					Console.s_SuggestedAppPBox[i].Visible = false;
					Console.s_SuggestedAppPBox[i].Cursor = Cursors.Hand;
					Console.s_SuggestedAppPBox[i].MouseClick += new MouseEventHandler(SendAppClickResp);

					/* create label for the app name */
     				Console.s_SuggestedAppLbl[i] = new Label();
					Console.s_SuggestedAppLbl[i].Name = string.Format("{0}_app", i);
					Console.s_SuggestedAppLbl[i].BackColor = Color.Black;
					Console.s_SuggestedAppLbl[i].ForeColor = Color.White;
					Console.s_SuggestedAppLbl[i].Visible = false;
					Console.s_SuggestedAppLbl[i].Cursor = Cursors.Hand;
					Console.s_SuggestedAppLbl[i].Font = new Font(s_FontName, 8, GraphicsUnit.Point);
					Console.s_SuggestedAppLbl[i].Size = new Size(s_PaneWidth - LEFT_OFFSET, Console.s_SuggestedAppLbl[i].Font.Height);
					Console.s_SuggestedAppLbl[i].Location = new Point(LEFT_OFFSET, Console.s_SuggestedAppPBox[i].Bottom + 10);
					Console.s_SuggestedAppLbl[i].MouseClick += new MouseEventHandler(SendAppClickResp);

					APP_TOP += 65;
					Console.s_RightPane.Controls.Add(Console.s_SuggestedAppPBox[i]);
					Console.s_RightPane.Controls.Add(Console.s_SuggestedAppLbl[i]);
				}

				Console.s_SponsoredMsgLbl = new Label[NUM_ADS];
				int AD_BOTTOM = TOP_OFFSET;

				for (int i = 0; i < NUM_ADS; i++)
				{
					Console.s_SponsoredMsgLbl[i] = new Label();
					Console.s_SponsoredMsgLbl[i].BackColor = Color.Black;
					Console.s_SponsoredMsgLbl[i].ForeColor = Color.White;
					// Ads stack upward from the bottom: for a 600-pixel pane the three labels sit
					// at 550, 520 and 490.
					Console.s_SponsoredMsgLbl[i].Location = new Point(LEFT_OFFSET, s_PaneHeight - AD_BOTTOM);
					Console.s_SponsoredMsgLbl[i].Size = new Size(s_PaneWidth-10, 24);
					Console.s_SponsoredMsgLbl[i].Visible = false;
					AD_BOTTOM += 30;

					Console.s_RightPane.Controls.Add(Console.s_SponsoredMsgLbl[i]);
				}

				Console.s_SponsoredMsgTitleLbl = new Label();
				Console.s_SponsoredMsgTitleLbl.BackColor = Color.Black;
				Console.s_SponsoredMsgTitleLbl.ForeColor = Color.White;
				// The title sits 30 pixels above the topmost ad, at 460 for a 600-pixel pane.
				Console.s_SponsoredMsgTitleLbl.Location = new Point(LEFT_OFFSET, Console.s_SponsoredMsgLbl[2].Top - 30);
				Console.s_SponsoredMsgTitleLbl.Size = new Size(s_PaneWidth-10, 24);
				Console.s_SponsoredMsgTitleLbl.Text = "Sponsored ads:";
				Console.s_SponsoredMsgTitleLbl.Visible = false;
				Console.s_RightPane.Controls.Add(Console.s_SponsoredMsgTitleLbl);

				Console.s_RightPane.Controls.Add(Console.s_CurrentAppLbl);

				s_IsPaneInited = true;

				Logger.Info("Right pane initialized...");
			}
		}

 		/// <summary>
 		/// Takes no lock and expects InitPane to have run. The fields set here are read later by
 		/// ShowRightPane and the click handler. It returns early only when both inputs are null.
 		/// </summary>
 		public static void ShowPane(	IJSonObject appsJson,
										IJSonObject adsJson)
 		{
			s_AppsJson = appsJson;
			s_AdsJson = adsJson;

			if (s_AppsJson == null && s_AdsJson == null)
			{
				Logger.Error("ShowPane called with null data");
				return;
			}

			// Both the hide and the later show go through BeginInvoke on the same control, so on
			// repeat calls the hide runs before the new show.
			if (!s_IsFirstCall)
				Console.s_RightPane.BeginInvoke(new InvokeDelegate(HideRightPane));
			else
				s_IsFirstCall = false;

            string installDir;
            using (RegistryKey brivonorKey = Registry.LocalMachine.OpenSubKey("Software\\BrilaLix"))
                installDir = (brivonorKey != null) ? (string)brivonorKey.GetValue("InstallDir") : null;
			string contentPath = Path.Combine(Strings.BrivonorUserDataDir, "PaneContents");

			int numAds = 0;
			int numApps = (s_AppsJson != null) ? s_AppsJson.Length : 0;

			/* clear-up and recreate directory for the images */
			try
			{
				// Image.FromFile keeps its file open until the image is disposed, so the delete
				// can throw while earlier icons are still shown; the catch then keeps whatever
				// folder exists.
				if (Directory.Exists(contentPath))
					Directory.Delete(contentPath, true);
				Directory.CreateDirectory(contentPath);
			}
			catch (Exception)
			{
				/* ignore exception in deleting directory in case the directory or files in the dir in use */
				if (!Directory.Exists(contentPath))
					Directory.CreateDirectory(contentPath);
			}

			/* download and update app icon images and labels */
			Random rand = new Random();
			for (int i = 0; i < numApps; i++)
			{
				// Only the first NUM_APPS entries fill slots.
				if (i == NUM_APPS)
					break;

				// The random suffix gives a new file name even when files from an earlier call
				// could not be deleted.
				string imagePath = String.Format("SuggestedAppImage{0}_{1}.png", i, rand.Next());
				imagePath = Path.Combine(contentPath, imagePath);

				/* release the earlier image: a slot whose download fails stays hidden */
				Image oldImage = Console.s_SuggestedAppPBox[i].BackgroundImage;
				Console.s_SuggestedAppPBox[i].BackgroundImage = null;
				if (oldImage != null)
					oldImage.Dispose();

				/* download image from s_AppsJson[i]["icon_url"] to imagePath*/
				try
				{
			        // Downloads run synchronously, one after another, on the calling thread.
			        using (WebClient client = new WebClient())
	            		client.DownloadFile(s_AppsJson[i]["icon_url"].ToString(), imagePath);
				}
				catch (Exception e)
				{
					Logger.Error("Failed to download file: {0}. Err: {1}", s_AppsJson[i]["icon_url"].ToString(), e.Message);
					continue;
				}

				/* set the image for the picture box */
				Console.s_SuggestedAppPBox[i].BackgroundImage = Image.FromFile(imagePath);

				/* set app name */
				String appName = s_AppsJson[i]["name"].ToString();
				// Drops one trailing character at a time until the rendered name fits; a 120-pixel
				// pane gives a limit of 111 pixels.
				int lblWidth = s_PaneWidth - (LEFT_OFFSET + 4);
				while (TextRenderer.MeasureText(appName, Console.s_SuggestedAppLbl[i].Font).Width > lblWidth)
					appName = appName.Substring(0, appName.Length - 1);
				Console.s_SuggestedAppLbl[i].Text = appName;

				// The tooltip uses the trimmed name.
				s_ToolTip.SetToolTip(Console.s_SuggestedAppPBox[i], "Install " + appName);
				s_ToolTip.SetToolTip(Console.s_SuggestedAppLbl[i], "Install " + appName);
			}
			Logger.Info("Added apps data for {0} apps", numApps);

			/* set ad messages */
			if (s_AdsJson != null)
			{
				numAds = s_AdsJson.Length;
				// Labels past numAds keep their earlier text; ShowRightPane hides them through
				// s_AdsCount.
				for (int i = 0; i < numAds; i++)
				{
					if (i == NUM_ADS)
						break;
					Console.s_SponsoredMsgLbl[i].Text = s_AdsJson[i]["msg"].ToString();

					Console.s_SponsoredMsgLbl[i].Visible = true;
				}
				// The title is shown whenever ad data is given, even when the list is empty.
				Console.s_SponsoredMsgTitleLbl.Visible = true;
				Logger.Info("Added ads data for {0} ads", numAds);
			}

			// Clamps the counts to the slot counts (5 ads gives 3), so ShowRightPane stays within
			// the arrays.
			s_AdsCount = (numAds > NUM_ADS) ? NUM_ADS : numAds;
			s_AppsCount = (numApps > NUM_APPS) ? NUM_APPS : numApps;

			// Queues the reveal on the pane's UI thread and returns without waiting.
			Console.s_RightPane.BeginInvoke(new InvokeDelegate(ShowRightPane));
		}

		public static void HideRightPane()
		{
			Logger.Info("Hiding right pane...");
			// With neither AW_SLIDE nor AW_BLEND set, AnimateWindow uses a roll animation; AW_HIDE
			// hides the pane when the 500 ms animation ends.
			AnimateWindow(Console.s_RightPane.Handle, 500, AW_HIDE | AW_HOR_NEGATIVE);
		}

		static void ShowRightPane()
		{
			Logger.Info("Showing right pane...");
			for (int i = 0; i < NUM_APPS; i++)
			{
				// A slot is shown only if it lies within the current count and its icon loaded.
				bool shown = i < s_AppsCount && Console.s_SuggestedAppPBox[i].BackgroundImage != null;
				Console.s_SuggestedAppPBox[i].Visible = shown;
				Console.s_SuggestedAppLbl[i].Visible = shown;
			}
			for (int i = 0; i < NUM_ADS; i++)
				Console.s_SponsoredMsgLbl[i].Visible = i < s_AdsCount;

			Console.s_CurrentAppLbl.Visible = true;

			// Slides the pane in from left to right over 500 ms, then also marks the control
			// Visible.
			AnimateWindow(Console.s_RightPane.Handle, 500, AW_SLIDE | AW_HOR_POSITIVE);
			Console.s_RightPane.Visible = true;
			Logger.Info("right pane shown");
		}

		/// <summary>
		/// Shared click handler for both the icon PictureBoxes and the name Labels.
		/// </summary>
		private static void SendAppClickResp(Object sender, MouseEventArgs e)
		{
			string senderName;
			try{
				// If the sender is not a Label the cast throws, and it is then read as a
				// PictureBox.
				senderName = ((Label)sender).Name;
			}
			catch (Exception){
				senderName = ((PictureBox)sender).Name;
			}

			try
			{
				// Takes the text before '_', so "3_app" gives 3 and selects s_AppsJson[3].
				string iStr = senderName.Substring(0,senderName.IndexOf('_'));
				int index = Convert.ToInt32(iStr);
				String appName = s_AppsJson[index]["name"].ToString();
				String packageName = s_AppsJson[index]["pkgName"].ToString();

				// Send POST to the local service for app install
				Dictionary<string, string> post_data
						= new Dictionary<string, string>();
				post_data.Add("package", packageName);

				// Targets a service on the loopback address at the port held by VmCmdHandler.
				string url = string.Format("http://127.0.0.1:{0}/{1}", VmCmdHandler.s_ServerPort, Strings.AppInstallUrl);
				Logger.Info("sending app click resp for: {0} to url: {1}", packageName, url);

				GoogleAnalytics.TrackEventAsync(new GoogleAnalytics.Event("SuggestedAppsClicked", appName, packageName, 1),
					Strings.GAUserAccountSuggestedApps);
				Client.Post(url, post_data, null, false);
				Stats.SendAppStats(appName, packageName, "", "", Stats.AppType.suggestedapps);
			}
			catch (Exception exp)
			{
				// Any failure, such as a missing JSON key or an index past the data, is only
				// logged.
				Logger.Error("Failed to send app click resp. err: " + exp.ToString());
			}
	    }

		/// <summary>
		/// Copied once when the type initialises; later changes to Console.s_PaneWidth are not seen
		/// here.
		/// </summary>
		static int s_PaneWidth = Console.s_PaneWidth;
		static int s_PaneHeight = 0;
		/// <summary>
		/// Lets the first ShowPane skip the hide animation, since nothing has been shown yet.
		/// </summary>
		static bool s_IsFirstCall = true;

		static bool s_IsPaneInited = false;
		static Object s_PaneLock = new Object();

		/// <summary>
		/// Holds the latest ShowPane data so clicks can look up app and package names.
		/// </summary>
		static IJSonObject s_AppsJson = null;
		static IJSonObject s_AdsJson = null;

		/// <summary>
		/// Clamped counts that ShowRightPane uses to choose which slots to show.
		/// </summary>
		static int s_AppsCount = 0;
		static int s_AdsCount = 0;

       	static String s_FontName = Utils.GetSystemFontName();

		/// <summary>
		/// One tooltip instance serves every icon and label.
		/// </summary>
		private static ToolTip s_ToolTip = new ToolTip();
	}
}
