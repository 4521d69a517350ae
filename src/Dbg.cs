/*
 * Appends timestamped lines to a log file in the temp folder, from any thread. A single lock
 * serializes the writes, and any write failure is swallowed so that logging never throws into its
 * caller.
 */
using System;
using System.IO;

namespace MixShot
{
    // Diagnostic log, on only when MIXSHOT_DEBUG=1: %TEMP%\mixshot-debug.log.
    internal static class Dbg
    {
        private static readonly object gate = new object();

        public static void Log(string text)
        {
            if (Environment.GetEnvironmentVariable("MIXSHOT_DEBUG") != "1") return;
            // The lock stops lines from concurrent callers from interleaving or colliding on the
            // open file.
            lock (gate)
            {
                try
                {
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "mixshot-debug.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
                }
                catch { }
            }
        }
    }
}
