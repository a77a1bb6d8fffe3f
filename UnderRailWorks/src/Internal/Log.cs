/*
 * Works' log, UnderRailWorks.log in Works' folder. Start begins a new file each run and keeps the
 * last run's as UnderRailWorks.old.log. A line is written when its level is within the setting
 * Log (errors and Always lines whatever it says), with the time in front; with LogConsole=1 it
 * also goes to a console (Windows: a window of its own; Wine/Proton and others: standard error).
 * Any thread may write: lines are written under one lock, and a line that can't be written is
 * lost rather than thrown.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnderRailWorks.Internal
{
    internal static class Log
    {
        static readonly object gate = new object();
        static bool console;

        static string Path => WorksHome.File("UnderRailWorks.log");

        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();
        // Only Wine's ntdll has it.
        [DllImport("ntdll.dll")]
        static extern IntPtr wine_get_version();

        internal static void Start()
        {
            lock (gate)
            {
                try
                {
                    if (File.Exists(Path)) File.Copy(Path, WorksHome.File("UnderRailWorks.old.log"), true);
                    File.WriteAllText(Path, string.Empty);
                }
                catch { }
                console = FixSettings.LogConsole;
                if (console && Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    try { wine_get_version(); }
                    catch { try { AllocConsole(); } catch { } }
                }
            }
            Always("UnderRailWorks " + FixVersion.Shown + " on .NET " + Environment.Version + ", " + RuntimeInformation.OSDescription + " (log " + FixSettings.LogLevel.ToString().ToLowerInvariant() + ")");
        }

        /// <summary>What happened (info).</summary>
        internal static void Write(string line) { Line(LogLevel.Info, null, line); }
        internal static void Warn(string line) { Line(LogLevel.Warn, "warning: ", line); }
        internal static void Error(string line) { Line(LogLevel.Error, "error: ", line); }
        internal static void Debug(string line) { Line(LogLevel.Debug, null, line); }
        /// <summary>Written whatever the level.</summary>
        internal static void Always(string line) { Line(LogLevel.Error, null, line); }

        static void Line(LogLevel level, string kind, string line)
        {
            if (level > FixSettings.LogLevel) return;
            string text = DateTime.Now.ToString("HH:mm:ss ") + kind + line;
            lock (gate)
            {
                try { File.AppendAllText(Path, text + Environment.NewLine); } catch { }
                if (console) try { Console.Error.WriteLine(text); } catch { }
            }
            Observers.Add(text);
        }
    }
}
