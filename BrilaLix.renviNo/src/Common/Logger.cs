/*
 * Appends timestamped INFO and ERROR lines to one log file per process name under the user-data
 * Logs folder; until InitUserLog names the file, every message is dropped.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BrilaLix.renviNo.Common
{
    public static class Logger
    {
        static string s_LogFile;
        static object s_Lock = new object();

        public static void InitUserLog()
        {
            string dir = Path.Combine(Strings.BrivonorUserDataDir, "Logs");
            Directory.CreateDirectory(dir);
            // The file is named after the process, so ThinInstaller writes ThinInstaller.log.
            s_LogFile = Path.Combine(dir, Process.GetCurrentProcess().ProcessName + ".log");
        }

        public static void Info(string fmt, params object[] args)
        {
            Write("INFO", fmt, args);
        }

        public static void Error(string fmt, params object[] args)
        {
            Write("ERROR", fmt, args);
        }

        public static void Print(string fmt, params object[] args)
        {
            Info(fmt, args);
        }

        static void Write(string level, string fmt, object[] args)
        {
            // A message with no args is written as it is: exception texts hold braces.
            string msg = args.Length == 0 ? fmt : string.Format(fmt, args);
            // The lock keeps lines from several threads from interleaving in the file.
            lock (s_Lock)
            {
                if (s_LogFile != null)
                    File.AppendAllText(s_LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}",
                        DateTime.Now, level, msg, Environment.NewLine));
            }
        }
    }
}
