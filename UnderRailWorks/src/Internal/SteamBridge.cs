/*
 * Routes each of the game's Steam calls either straight into SteamHelper.dll, when the process is
 * 32-bit, or through a text line sent to a separate helper process, whose one-line reply is turned
 * back into a bool or int. Every helper exchange goes through Call under one lock, which starts
 * the helper on first use, restarts it after an exit, and gives up for the session after a
 * timeout, an exit without any reply, or too many starts. The helper path answers false or 0
 * without starting anything when SteamHelper.dll is absent. After ShutdownSteam, Call refuses all
 * further commands.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace UnderRailWorks.Internal {
    /// <summary>
    ///   The game's Steam calls, which go to <c>SteamHelper.dll</c>. In a 32-bit process the DLL is
    ///   called directly. In a 64-bit process, which cannot load the 32-bit DLL, the mod starts
    ///   <c>UnderrailSteamHost.exe</c> the first time a call is made. It sends each command down that
    ///   process's standard input and reads the single answer back from its standard output.
    ///   <para>
    ///     If the helper ends after it has answered, the next call starts it again, up to
    ///     three starts per session.
    ///   </para>
    /// </summary>
    public static class SteamBridge {

        /// <summary>The game's folder, where <c>SteamHelper.dll</c> is looked for</summary>
        internal static string GameFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Pointer size 4 means a 32-bit process, which can load the DLL itself; every public
        /// method checks this first and then skips the helper entirely.
        /// </summary>
        static bool Native { get { return IntPtr.Size == 4; } }

        [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)] static extern bool SteamHelper_InitSteam();
        [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)] static extern void SteamHelper_ShutdownSteam();
        [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)] static extern bool SteamHelper_SetAchievement(string name);
        [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)] static extern bool SteamHelper_ClearAchievement(string name);
        [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)] static extern int SteamHelper_IncrementStat(string name);
        [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)] static extern bool SteamHelper_ResetAllStats(bool achievements);
        [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)] static extern bool SteamHelper_IsOnSteamDeck();
        [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)] static extern bool SteamHelper_IsRunningOnWine();
        [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)] static extern bool SteamHelper_ShowKeyboard(int a, int b, int c, int d);

        /// <summary>
        /// Held for the whole of each exchange, so only one command is in flight on the shared
        /// pipes at a time and each reply is read by the call that sent the command.
        /// </summary>
        static readonly object Gate = new object();
        static Process host;
        static StreamWriter input;
        static StreamReader output;
        /// <summary>
        /// Set by ShutdownSteam; from then on Call returns null at once and never restarts the
        /// helper.
        /// </summary>
        static bool shutDown;
        /// <summary>
        /// Counts helper starts this session and is compared with MaxStarts; it is never reset.
        /// </summary>
        static int started;
        /// <summary>
        /// Whether the current helper process has replied at least once. A helper that exits before
        /// its first reply is given up on instead of being restarted, and until that first reply
        /// the longer StartMs wait is used.
        /// </summary>
        static bool answered;
        /// <summary>
        /// Set when a read hits end of stream, so the next Call treats the helper as gone even
        /// before HasExited turns true.
        /// </summary>
        static bool ended;
        /// <summary>
        /// Non-null once GiveUp has run; it holds the reason and blocks all further calls.
        /// </summary>
        static string gaveUp;
        /// <summary>
        /// Session caches for the helper path; null means the helper has not been asked yet.
        /// </summary>
        static bool? onWine, onDeck;
        /// <summary>
        /// Timeouts are in milliseconds: 3 s for an ordinary reply and 15 s for the first reply or
        /// an init command.
        /// </summary>
        const int ReplyMs = 3000, StartMs = 15000, MaxStarts = 3;
        /// <summary>
        /// Filled lazily by NoSteam; null until the first check.
        /// </summary>
        static bool? steamHelperThere;

        /// <summary>
        ///   One command to the helper: the line it printed back is returned, or <see langword="null"/>
        ///   when it does not answer in time, fails, or has been given up on. If it exits it is
        ///   started again, up to three starts per session; a call that gets no reply in time ends
        ///   it for the rest of the session. Calls are ignored after the game has shut Steam down.
        /// </summary>
        internal static string Call(string command) { return Call(command, command); }

        /// <summary>
        ///   <paramref name="command"/> is sent to the helper and <paramref name="shown"/> is what
        ///   the log shows for it.
        /// </summary>
        internal static string Call(string command, string shown) {
            lock (SteamBridge.Gate) {
                // Both conditions are permanent for the session, so the check comes before any
                // process work.
                if (SteamBridge.shutDown || SteamBridge.gaveUp != null) { return null; }
                try {
                    // A new process is needed when none was started, when the last read hit end of
                    // stream, or when the process has exited.
                    if (SteamBridge.host == null || SteamBridge.ended || SteamBridge.host.HasExited) {
                        if (SteamBridge.host != null) {
                            string why = "the helper ended (exit code " + SafeExitCode() + ")" +
                                (SteamBridge.answered ? string.Empty : " without answering");
                            // The helper is restarted only if it had answered and fewer than
                            // MaxStarts starts were used. For example, the first start sets
                            // started to 1; each exit after an answer starts it again, making 2
                            // and then 3; a fourth exit finds 3 >= 3 and gives up with "started 3
                            // times".
                            if (!SteamBridge.answered || SteamBridge.started >= MaxStarts) {
                                return GiveUp(why + (SteamBridge.answered
                                    ? "; started " + SteamBridge.started + " times" : string.Empty));
                            }
                            // The old process's input pipe is closed before the fields are
                            // replaced by the new process's streams.
                            try { SteamBridge.input.Close(); } catch { }
                            Log.Warn("helper: " + why + "; starting it again");
                        }
                        var start = new ProcessStartInfo(WorksHome.File("UnderrailSteamHost.exe")) {
                            UseShellExecute = false,
                            RedirectStandardInput = true,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true,
                            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                        };
                        SteamBridge.host = Process.Start(start);
                        SteamBridge.input = SteamBridge.host.StandardInput;
                        // Without AutoFlush a command could sit in the writer's buffer while
                        // ReadLine waits, and the call would time out.
                        SteamBridge.input.AutoFlush = true;
                        SteamBridge.output = SteamBridge.host.StandardOutput;
                        // The flags describe the new process, so both start false.
                        SteamBridge.answered = SteamBridge.ended = false;
                        SteamBridge.started++;
                        Log.Write("helper: started process " + SteamBridge.host.Id +
                            (SteamBridge.started > 1 ? " (start " + SteamBridge.started + ")" : string.Empty));
                    }
                    // Locals are used so that the background task works only on this process's
                    // streams, even if the task is still running after this call has returned.
                    var to = SteamBridge.input;
                    var from = SteamBridge.output;
                    // The write and read run on a pool thread so the wait below can be bounded.
                    // The command is sent as one line, and the reply is the next line.
                    var reply = Task.Run(delegate { to.WriteLine(command); return from.ReadLine(); });
                    // The first reply from a freshly started helper, and the InitSteam and
                    // GalaxyInit commands, get StartMs; other commands get ReplyMs.
                    int wait = !SteamBridge.answered || command.StartsWith("InitSteam") ||
                        command.StartsWith("GalaxyInit") ? StartMs : ReplyMs;
                    // On timeout the helper is killed and the whole session is given up. Only the
                    // first word of shown is logged, so "SetAchievement X" after a 3000 ms wait
                    // logs "SetAchievement got no reply in 3 s".
                    if (!reply.Wait(wait)) {
                        try { SteamBridge.host.Kill(); } catch { }
                        return GiveUp(shown.Split(' ')[0] + " got no reply in " + (wait / 1000) +
                            " s (the helper was ended)");
                    }
                    var answer = reply.Result;
                    // A null line means the helper's output ended. This call returns null, and the
                    // next call goes through the restart rule above.
                    if (answer == null) {
                        SteamBridge.ended = true;
                        Log.Warn("helper: " + shown.Split(' ')[0] + ": the helper ended before answering (exit code " +
                            SafeExitCode() + ")");
                        return null;
                    }
                    SteamBridge.answered = true;
                    // Net polling, sending, member and friend commands are not logged at all,
                    // NetInfo is logged only at debug level, and everything else is logged with
                    // its answer.
                    if (!shown.StartsWith("NetPoll") && !shown.StartsWith("NetSend") &&
                        !shown.StartsWith("NetMembers") && !shown.StartsWith("NetFriends")) {
                        if (shown.StartsWith("NetInfo")) { Log.Debug("helper: " + shown + " -> " + answer); }
                        else { Log.Write("helper: " + shown + " -> " + answer); }
                    }
                    return answer;
                } catch (Exception ex) {
                    Log.Warn("helper: " + shown.Split(' ')[0] + " failed: " + ex.GetBaseException().Message);
                    return null;
                }
            }
        }

        /// <summary>
        ///   The helper is gone: the reason is logged once, and further calls no longer start it.
        /// </summary>
        static string GiveUp(string why) {
            // Call checks gaveUp before doing anything else, so this error is logged only once and
            // no later call starts the helper. The method returns null so that callers can return
            // its result directly.
            SteamBridge.gaveUp = why;
            Log.Error("helper: " + why + ": no Steam/GOG helper for the rest of this session (achievements, Steam Deck " +
                "checks and Steam networking are off). Please report this with this log.");
            try { if (SteamBridge.input != null) { SteamBridge.input.Close(); } } catch { }
            SteamBridge.host = null;
            return null;
        }

        static string SafeExitCode() {
            // Waits up to 1 s for the process to finish so its exit code can be read; if it is
            // still running, or there is no process, the read throws and "?" is returned.
            try { SteamBridge.host.WaitForExit(1000); return SteamBridge.host.ExitCode.ToString(); }
            catch { return "?"; }
        }

        /// <summary>
        /// Only the exact reply "1" counts as true; a null reply, an empty reply or any other text
        /// is false.
        /// </summary>
        static bool Bool(string command) { return Call(command) == "1"; }

        /// <summary>
        ///   True when there is no <c>SteamHelper.dll</c> in the game folder (the GOG version):
        ///   the calls below then answer <see langword="false"/> or 0 without starting the helper.
        /// </summary>
        static bool NoSteam {
            get {
                // The file check and its log line happen only once per session; later reads return
                // the cached result.
                if (SteamBridge.steamHelperThere == null) {
                    SteamBridge.steamHelperThere = System.IO.File.Exists(
                        System.IO.Path.Combine(SteamBridge.GameFolder, "SteamHelper.dll"));
                    if (!SteamBridge.steamHelperThere.Value) {
                        Log.Write("helper: no SteamHelper.dll in the game folder (the GOG version): the game's Steam " +
                            "calls are answered false without the helper");
                    }
                }
                return !SteamBridge.steamHelperThere.Value;
            }
        }

        /// <summary>Starts Steam for the game; <see langword="true"/> when it succeeded</summary>
        public static bool InitSteam() { return Native ? SteamHelper_InitSteam() : !NoSteam && Bool("InitSteam"); }

        /// <summary>Shuts Steam down and ends the helper</summary>
        public static void ShutdownSteam() {
            // The native path only forwards the call; the shutDown flag and the helper fields are
            // used only on the helper path.
            if (Native) { SteamHelper_ShutdownSteam(); return; }
            // ShutdownSteam is sent before shutDown is set, because Call refuses every command
            // once the flag is true.
            if (!NoSteam) { Call("ShutdownSteam"); }
            lock (SteamBridge.Gate) {
                SteamBridge.shutDown = true;
                // Closing the input ends the command stream to the helper, and the wait gives it
                // up to 2 s to exit; failures are ignored because shutdown goes ahead either way.
                try { if (SteamBridge.input != null) { SteamBridge.input.Close(); } if (SteamBridge.host != null) { SteamBridge.host.WaitForExit(2000); } }
                catch { }
                SteamBridge.host = null;
            }
        }

        /// <summary>Unlocks an achievement; <see langword="true"/> on success</summary>
        public static bool SetAchievement(string name) { return Native ? SteamHelper_SetAchievement(name) : !NoSteam && Bool("SetAchievement " + name); }

        /// <summary>Clears an achievement; <see langword="true"/> on success</summary>
        public static bool ClearAchievement(string name) { return Native ? SteamHelper_ClearAchievement(name) : !NoSteam && Bool("ClearAchievement " + name); }

        /// <summary>Increments a stat and returns the helper's answer (0 when there is none)</summary>
        public static int IncrementStat(string name) {
            if (Native) { return SteamHelper_IncrementStat(name); }
            if (NoSteam) { return 0; }
            // A null reply or one that does not parse as an integer gives 0.
            int value; return int.TryParse(Call("IncrementStat " + name), out value) ? value : 0;
        }

        /// <summary>Resets all stats, and the achievements too when <paramref name="achievements"/> is set</summary>
        public static bool ResetAllStats(bool achievements) { return Native ? SteamHelper_ResetAllStats(achievements) : !NoSteam && Bool("ResetAllStats " + (achievements ? 1 : 0)); }

        /// <summary>True on a Steam Deck; through the helper the answer is kept for the session</summary>
        public static bool IsOnSteamDeck() {
            if (Native) { return SteamHelper_IsOnSteamDeck(); }
            if (onDeck != null) { return onDeck.Value; }
            // The first result, false included, is stored in onDeck, so later calls never reach
            // the helper again.
            return (bool)(onDeck = !NoSteam && Bool("IsOnSteamDeck"));
        }

        /// <summary>True when the game is running under Wine; through the helper the answer is kept for the session</summary>
        public static bool IsRunningOnWine() {
            if (Native) { return SteamHelper_IsRunningOnWine(); }
            if (onWine != null) { return onWine.Value; }
            // Cached in the same way as IsOnSteamDeck, in onWine.
            return (bool)(onWine = !NoSteam && Bool("IsRunningOnWine"));
        }

        /// <summary>Shows Steam's on-screen keyboard; <see langword="false"/> when it cannot be shown</summary>
        public static bool ShowKeyboard(int a, int b, int c, int d) { return Native ? SteamHelper_ShowKeyboard(a, b, c, d) : !NoSteam && Bool("ShowKeyboard " + a + " " + b + " " + c + " " + d); }
    }
}
