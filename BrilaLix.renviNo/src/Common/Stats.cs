/*
 * Builds the app stats form and hands it to Client.Post on a background thread, so the caller
 * doesn't wait on the network.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BrilaLix.renviNo.Common.HTTP;

namespace BrilaLix.renviNo.Common
{
    public static class Stats
    {
        public enum AppType
        {
            suggestedapps
        }

        /// <summary>
        /// Posts the app stats to the cloud on a background thread; a failure is only logged.
        /// </summary>
        public static void SendAppStats(string appName, string packageName, string appVersion, string source, AppType type)
        {
            // The enum's name goes in as it is, so AppType.suggestedapps sends
            // app_type=suggestedapps; a null argument makes Uri.EscapeDataString throw inside
            // Post, and the catch below logs it.
            Dictionary<string, string> data = new Dictionary<string, string>
            {
                { "app_name", appName },
                { "app_pkg", packageName },
                { "app_ver", appVersion },
                { "source", source },
                { "app_type", type.ToString() }
            };
            Thread thread = new Thread(() =>
            {
                try
                {
                    Client.Post(Strings.CloudHost + Strings.AppStatsUrl, data, null, false);
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to send app stats. err: " + ex.Message);
                }
            });
            // A background thread doesn't keep the process alive, so a post still pending at exit
            // is dropped.
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
