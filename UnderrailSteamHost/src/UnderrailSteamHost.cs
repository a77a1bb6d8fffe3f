/*
 * Runs a command loop where each standard-input line is split into a command word and an argument,
 * dispatched, and answered with exactly one output line. Each reply is flushed at once, so the
 * caller can read replies in step with its commands. Steam commands call native exports directly
 * on the main thread. Galaxy commands are handed to one worker thread that also pumps Galaxy
 * callbacks, and the main thread waits a bounded time for each result. Online-session commands go
 * to OnlineHost, which forwards them only after InitSteam has succeeded. When input closes, Galaxy
 * is shut down before exit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Galaxy.Api;

internal static class SteamHost
{
    #region SteamHelper.dll imports

    /// <summary>
    /// Adds a directory to the native DLL search path, so SteamHelper.dll can be found in the
    /// working directory.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string path);

    [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool SteamHelper_InitSteam();

    [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SteamHelper_ShutdownSteam();

    [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool SteamHelper_SetAchievement(string name);

    [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool SteamHelper_ClearAchievement(string name);

    [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int SteamHelper_IncrementStat(string name);

    [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool SteamHelper_ResetAllStats(bool achievements);

    [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool SteamHelper_IsOnSteamDeck();

    [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool SteamHelper_IsRunningOnWine();

    [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool SteamHelper_ShowKeyboard(int x, int y, int width, int height);

    #endregion

    private static int Main()
    {
        // Captured once, so the native search path and the managed resolver below both use the
        // directory the process started in.
        var dir = Environment.CurrentDirectory;
        // Any failure is swallowed so the loop still starts; native loading then uses the default
        // search order.
        try { SetDllDirectory(dir); }
        catch { }

        // Assemblies the runtime cannot find are loaded by simple name from the same directory;
        // returning null lets the normal load failure happen.
        AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
        {
            var path = Path.Combine(dir, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        };

        string line;
        // A null read means standard input was closed, which ends the loop.
        while ((line = Console.In.ReadLine()) != null)
        {
            // Splits at the first space only, so the argument may contain spaces: "SetAchievement
            // A B" gives command "SetAchievement" and arg "A B". A line with no space gets an
            // empty arg.
            var parts = line.Split(new char[] { ' ' }, 2);
            var arg = parts.Length > 1 ? parts[1] : string.Empty;
            string reply;
            try
            {
                switch (parts[0])
                {
                    // The result is recorded so that OnlineHost forwards Net commands only after
                    // Steam started; a failed init leaves it false.
                    case "InitSteam": reply = B(OnlineHost.SteamStarted = SteamHelper_InitSteam()); break;
                    case "ShutdownSteam": SteamHelper_ShutdownSteam(); reply = string.Empty; break;
                    case "SetAchievement": reply = B(SteamHelper_SetAchievement(arg)); break;
                    case "ClearAchievement": reply = B(SteamHelper_ClearAchievement(arg)); break;
                    case "IncrementStat": var n = SteamHelper_IncrementStat(arg); reply = n.ToString(); break;
                    // Only the exact text "1" asks for achievements to be reset too; any other
                    // argument passes false.
                    case "ResetAllStats": reply = B(SteamHelper_ResetAllStats(arg == "1")); break;
                    case "IsOnSteamDeck": reply = B(SteamHelper_IsOnSteamDeck()); break;
                    case "IsRunningOnWine": reply = B(SteamHelper_IsRunningOnWine()); break;
                    case "GalaxyInit": case "GalaxyShutdown": case "GalaxyReset":
                    case "GalaxySetAchievement": case "GalaxyClearAchievement": case "GalaxyIncrementStat":
                        reply = GalaxyRunner.Run(parts[0], arg); break;
                    case "NetInfo": case "NetHost": case "NetJoin": case "NetLeave":
                    case "NetSend": case "NetPoll": case "NetMembers": case "NetFriends":
                    case "NetInvite": case "NetOverlay":
                        reply = OnlineHost.Do(parts[0], arg); break;
                    case "ShowKeyboard":
                        {
                            var p = arg.Split(' ');
                            // Expects four space-separated integers x y width height. Fewer than
                            // four throws IndexOutOfRangeException and a non-number throws
                            // FormatException, and both become an error reply.
                            reply = B(SteamHelper_ShowKeyboard(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3])));
                            break;
                        }
                    // Unknown commands answer "?" so every line still gets exactly one reply.
                    default: reply = "?"; break;
                }
            }
            catch (Exception e)
            {
                // The reply carries only the exception type name, e.g. "error FormatException",
                // and the loop continues with the next line.
                reply = "error " + e.GetType().Name;
            }
            Console.Out.WriteLine(reply);
            // Without the flush, a caller waiting for one line per command could block on buffered
            // output.
            Console.Out.Flush();
        }

        // If the Galaxy thread was never started, Run returns at once without starting it.
        GalaxyRunner.Run("GalaxyShutdown", string.Empty);
        return 0;
    }

    /// <summary>
    /// Booleans are sent as "1" or "0".
    /// </summary>
    private static string B(bool v)
    {
        return v ? "1" : "0";
    }
}

/// <summary>
/// Runs every Galaxy call on one background thread and makes the caller wait for its reply. Each
/// request is queued as a closure, and a per-call event signals when the reply is ready. The worker
/// pumps Galaxy callbacks whenever the queue is empty, so listener updates and calls share one
/// thread.
/// </summary>
internal static class GalaxyRunner
{
    /// <summary>
    /// Shared by the caller and the worker and guarded by locking the queue itself.
    /// </summary>
    private static readonly Queue<Action> work = new Queue<Action>();
    private static System.Threading.Thread thread;
    /// <summary>
    /// These three flags must all be true before GalaxyCalls runs stats commands; they are set on
    /// the worker thread.
    /// </summary>
    internal static bool initialised;
    internal static bool signedIn;
    internal static bool statsReady;
    /// <summary>
    /// Holds the completion event of the last timed-out call; while it stays unset, new calls are
    /// refused rather than queued behind it.
    /// </summary>
    private static System.Threading.ManualResetEvent stuck;

    public static string Run(string command, string arg)
    {
        // The worker starts lazily, so a shutdown before any Galaxy use does nothing.
        if (thread == null)
        {
            if (command == "GalaxyShutdown")
                return string.Empty;

            thread = new System.Threading.Thread(Loop) { IsBackground = true, Name = "Galaxy" };
            thread.Start();
        }
        // WaitOne(0) only tests the event without blocking.
        if (stuck != null && !stuck.WaitOne(0))
            return "error busy";

        string reply = null;
        var done = new System.Threading.ManualResetEvent(false);
        lock (work)
        {
            work.Enqueue(() =>
            {
                try { reply = GalaxyCalls.Do(command, arg); }
                catch (Exception e) { reply = "error " + e.GetType().Name; }
                done.Set();
            });
        }
        // Init gets 10 seconds and other commands 2. On timeout the closure stays queued and may
        // still run later, but its reply is discarded.
        if (done.WaitOne(command == "GalaxyInit" ? 10000 : 2000))
        {
            done.Dispose();
            return reply;
        }

        stuck = done;
        return "error timeout";
    }

    /// <summary>
    /// Queued work runs first, and the loop goes on without sleeping. Only when the queue is empty
    /// does it pump Galaxy (if initialised) and then sleep for 20 ms.
    /// </summary>
    private static void Loop()
    {
        for (;;)
        {
            Action a = null;
            lock (work)
            {
                if (work.Count > 0)
                    a = work.Dequeue();
            }
            if (a != null)
            {
                a();
                continue;
            }
            if (initialised)
                GalaxyCalls.Process();
            System.Threading.Thread.Sleep(20);
        }
    }
}

internal static class GalaxyCalls
{
    private static AuthListener auth;
    private static StatsListener stats;

    public static void Process()
    {
        // Exceptions from pumping are ignored so that the worker loop never dies.
        try { GalaxyInstance.ProcessData(); }
        catch { }
    }

    public static string Do(string command, string arg)
    {
        switch (command)
        {
            case "GalaxyInit":
                {
                    // Needs exactly two space-separated ids; any other count returns "0" without
                    // initialising.
                    var ids = arg.Split(' ');
                    if (ids.Length != 2)
                        return "0";
                    GalaxyInstance.Init(new InitParams(ids[0], ids[1]));
                    // Listeners are created only once and kept in static fields, so repeated inits
                    // reuse them.
                    if (auth == null)
                        auth = new AuthListener();
                    if (stats == null)
                        stats = new StatsListener();
                    GalaxyInstance.User().SignInGalaxy();
                    // Set before sign-in completes; stats commands still wait for the listeners to
                    // set signedIn and statsReady.
                    GalaxyRunner.initialised = true;
                    return "1";
                }
            case "GalaxyShutdown":
                if (GalaxyRunner.initialised)
                {
                    GalaxyRunner.initialised = false;
                    GalaxyRunner.signedIn = false;
                    GalaxyRunner.statsReady = false;
                    GalaxyInstance.Shutdown(true);
                }
                return string.Empty;
        }
        // Stats commands answer "0" until init, sign-in and stats retrieval have all succeeded.
        if (!GalaxyRunner.initialised || !GalaxyRunner.signedIn || !GalaxyRunner.statsReady)
            return "0";

        var st = GalaxyInstance.Stats();
        switch (command)
        {
            case "GalaxyReset":
                st.ResetStatsAndAchievements();
                st.StoreStatsAndAchievements();
                return "1";
            case "GalaxySetAchievement":
                st.SetAchievement(arg);
                st.StoreStatsAndAchievements();
                return "1";
            case "GalaxyClearAchievement":
                st.ClearAchievement(arg);
                st.StoreStatsAndAchievements();
                return "1";
            case "GalaxyIncrementStat":
                {
                    // Reads the current value, adds one and stores it, replying with the new
                    // value: a stored 4 becomes 5 and the reply is "5".
                    var value = st.GetStatInt(arg) + 1;
                    st.SetStatInt(arg, value);
                    st.StoreStatsAndAchievements();
                    return value.ToString();
                }
            default:
                return "?";
        }
    }

    private sealed class AuthListener : GlobalAuthListener
    {
        public override void OnAuthSuccess()
        {
            GalaxyRunner.signedIn = true;
            // Stats are requested only after sign-in; their arrival sets statsReady.
            GalaxyInstance.Stats().RequestUserStatsAndAchievements();
        }

        public override void OnAuthFailure(IAuthListener.FailureReason reason)
        {
            // Clears only signedIn; statsReady keeps its value.
            GalaxyRunner.signedIn = false;
        }

        public override void OnAuthLost()
        {
            GalaxyRunner.signedIn = false;
        }
    }

    private sealed class StatsListener : GlobalUserStatsAndAchievementsRetrieveListener
    {
        public override void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID user)
        {
            GalaxyRunner.statsReady = true;
        }

        /// <summary>
        /// Leaves statsReady unchanged, so after a failed retrieval stats commands keep answering
        /// "0".
        /// </summary>
        public override void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID user, IUserStatsAndAchievementsRetrieveListener.FailureReason reason)
        {
        }
    }
}

internal static class OnlineHost
{
    internal static readonly object Gate = new object();
    private static readonly List<string> events = new List<string>();
    internal static bool SteamStarted;
    private static bool traced;

    /// <summary>
    /// Joins the parts with commas and formats them with the invariant culture, so Event("join", 5,
    /// 1.5) always yields "join,5,1.5".
    /// </summary>
    internal static void Event(params object[] parts)
    {
        lock (events)
            events.Add(string.Join(",", parts.Select(p => Convert.ToString(p, CultureInfo.InvariantCulture)).ToArray()));
    }

    internal static void Trace(string what)
    {
        try
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UnderrailSteamHost.log");
            var line = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + what + Environment.NewLine;
            // The first trace in a process overwrites the log, and later ones append; any I/O
            // error is ignored.
            if (traced)
                File.AppendAllText(file, line);
            else
                File.WriteAllText(file, line);
            traced = true;
        }
        catch
        {
        }
    }

    internal static string B64(string s)
    {
        // Null becomes an empty string, which encodes to an empty result.
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s ?? string.Empty));
    }

    public static string Do(string command, string arg)
    {
        // Returns all pending events joined by spaces and clears them under one lock, whether or
        // not Steam started. With no events the reply is empty.
        if (command == "NetPoll")
        {
            lock (events)
            {
                var r = string.Join(" ", events.ToArray());
                events.Clear();
                return r;
            }
        }
        if (SteamStarted)
            return SteamNet.Do(command, arg);
        // Without Steam, NetInfo reports "none" and every other Net command reports "0".
        return command == "NetInfo" ? "none" : "0";
    }
}
