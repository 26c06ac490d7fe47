// Stand-in for the analytics and crash reporting service's start-up class (Microsoft.AppCenter).
// Nothing is sent anywhere: every call is appended as one line to a log file in LogFolder, so a run
// shows which events the app tracked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public const string LogFileName = "appcenter.log";

        static readonly object fileLock = new object();
        static bool crashHandlerAdded;

        /// <summary>
        /// The folder that holds the log file; the host points it at the device folder.
        /// </summary>
        public static string LogFolder { get; set; } = Path.GetTempPath();

        static string LogPath => Path.Combine(LogFolder, LogFileName);

        /// <summary>
        /// Whether the run before this Start ended with an unhandled crash.
        /// </summary>
        internal static bool CrashedInLastSession { get; private set; }

        public static void Start(string appSecret, params Type[] services)
        {
            CrashedInLastSession = LastSessionCrashed();
            Log("Start", string.Join(",", services.Select(s => s.Name)));

            if (services.Contains(typeof(Crashes.Crashes)))
            {
                if (!crashHandlerAdded)
                {
                    crashHandlerAdded = true;
                    AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                        Log("Crash", Describe(args.ExceptionObject as Exception));
                }
                // The report is processed after start-up (on the caller's thread when it has a queue), as the
                // service does in the background: the app first learns of the crash, then gives the attachments.
                if (CrashedInLastSession && SynchronizationContext.Current != null)
                    SynchronizationContext.Current.Post(_ => Crashes.Crashes.ReportLastCrash(), null);
                else if (CrashedInLastSession)
                    Crashes.Crashes.ReportLastCrash();
            }
        }

        /// <summary>
        /// True when a "Crash" line follows the last "Start" line of the log.
        /// </summary>
        static bool LastSessionCrashed()
        {
            string[] lines;
            lock (fileLock)
            {
                if (!File.Exists(LogPath))
                    return false;
                lines = File.ReadAllLines(LogPath);
            }
            bool crashed = false;
            foreach (var line in lines)
            {
                var kind = line.Split('\t').ElementAtOrDefault(1);
                if (kind == "Start")
                    crashed = false;
                else if (kind == "Crash")
                    crashed = true;
            }
            return crashed;
        }

        internal static string Describe(Exception e)
        {
            return e == null ? "" : e.GetType().FullName + ": " + e.Message;
        }

        internal static string Describe(IDictionary<string, string> properties)
        {
            return properties == null ? "" : JsonSerializer.Serialize(properties);
        }

        /// <summary>
        /// Appends one line: time, kind, then the given texts, tab-separated, line breaks escaped.
        /// </summary>
        internal static void Log(string kind, params string[] texts)
        {
            var fields = new[] { DateTime.UtcNow.ToString("o"), kind }
                .Concat(texts.Select(t => (t ?? "").Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t")));
            lock (fileLock)
            {
                Directory.CreateDirectory(LogFolder);
                File.AppendAllText(LogPath, string.Join("\t", fields) + Environment.NewLine);
            }
        }
    }
}
