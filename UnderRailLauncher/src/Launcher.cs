/*
 * Main finds the game folder and Works' folder, starts a fresh log, and asks the patching
 * assembly, loaded by reflection, to build or refresh the patched game in the cache folder. If
 * that build fails, a cached copy whose stamp still matches the current game and Works files is
 * run anyway. Otherwise CantPatch either returns StockGame, for a game version Works can't patch
 * or a fixes build, or tells the player what blocked the build and returns 1. The patched
 * executable is loaded into the default load context and its entry point runs in this process,
 * while a Resolving handler supplies the game and its dependencies. All methods share the static
 * dir and works fields, which Main must set before anything else runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

static class Launcher
{
    /// <summary>
    /// dir is the game folder and works is the launcher's own folder, with a trailing separator.
    /// Both are set at the top of Main, and every path helper here depends on them.
    /// </summary>
    static string dir, works;
    /// <summary>
    /// A return value for Main that differs from both 0 and 1. It is returned only when the game
    /// should start unpatched.
    /// </summary>
    const int StockGame = 22355;
    const string ReleasesPage = "https://github.com/Elravo/UnderRailWorks/releases/latest";

    /// <summary>
    /// Depends on works, so notes written before Main sets it throw inside Note and are silently
    /// lost.
    /// </summary>
    static string LogPath { get { return System.IO.Path.Combine(works, "UnderRailLauncher.log"); } }
    static string OldLogPath { get { return System.IO.Path.Combine(works, "UnderRailLauncher.old.log"); } }
    static void Note(string line)
    {
        // Every failure is swallowed, so logging can never stop the launcher. Each line is
        // prefixed with the local time of day only.
        try { File.AppendAllText(LogPath, DateTime.Now.ToString("HH:mm:ss ") + line + Environment.NewLine); } catch { }
    }

    static void Tell(string text, bool warning)
    {
        // Blank-line paragraph breaks become " | " so the message stays on one log line.
        Note("told the player: " + text.Replace("\n\n", " | "));
        try
        {
            // Either test variable suppresses the dialog, but the text is still logged above.
            if (Environment.GetEnvironmentVariable("UNDERRAILWORKS_TEST_UNPATCHABLE") != "1"
                && Environment.GetEnvironmentVariable("UNDERRAILWORKS_TEST_NOBOX") != "1")
                MessageBox.Show(text, "UnderRailWorks", MessageBoxButtons.OK,
                    warning ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
        catch { }
    }

    /// <summary>
    /// Takes object because UnhandledException supplies ExceptionObject as object, which may not be
    /// an Exception. It always returns 1, which is what lets Main call it from an exception filter.
    /// </summary>
    static int Crashed(object ex)
    {
        Note("failed: " + (ex == null ? null : ex.ToString()));
        var e = ex as Exception;
        string text = e != null ? e.GetType().Name + ": " + e.Message : ex + "";
        try
        {
            // A mod attribution is only tried for a real Exception, and only if the Works assembly
            // is already loaded into this process; nothing is loaded here.
            var mods = e == null ? null : AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "UnderRailWorks");
            var crash = mods?.GetType("UnderRailWorks.Internal.ModErrors")?.GetMethod("Crash",
                BindingFlags.NonPublic | BindingFlags.Static);
            // The attribution is appended only when the internal static ModErrors.Crash returns a
            // non-empty string. A throw from it lands in the catch and only costs the attribution.
            if (mods != null && crash != null && crash.Invoke(null, new object[] { e }) is string attribution &&
                attribution.Length > 0)
            {
                text += attribution;
                Note("the error came from a mod's code:" + attribution);
            }
        }
        catch (Exception failure)
        {
            Note("couldn't tell which mod's code it came from: " + failure.Message);
        }
        // The Works log path is built from works as well, so both logs are named even when the
        // game folder differs.
        Tell("UnderRail stopped with an error: " + text +
            "\n\nYour saves are fine. Details are in " + LogPath + " and " +
            Path.Combine(works, "UnderRailWorks.log") +
            " (please include both when reporting it).", true);
        return 1;
    }

    // Was the cached copy built from this version of the game and Works? cache/stamp.txt holds the hashes of the files it was built from.
    static bool SameGameAndWorks(string cache, string dir)
    {
        try
        {
            // The stamp is three space-separated hashes, in the order game executable, Works dll,
            // patching dll. Fewer than three parts counts as a mismatch.
            var recorded = File.ReadAllText(Path.Combine(cache, "stamp.txt"))
                .Split(new[] { ' ' });
            Func<string, string> md5 = p =>
            {
                using var m = MD5.Create();
                using var s = File.OpenRead(p);
                // Uppercase hex without dashes, so each hash must be stored in that exact form to
                // compare equal.
                return BitConverter.ToString(m.ComputeHash(s)).Replace("-", "");
            };
            // A missing stamp or a missing hashed file throws, and the catch turns that into
            // false, so the cached copy is not trusted.
            return recorded.Length >= 3
                && recorded[0] == md5(Path.Combine(dir, "underrail.exe"))
                && recorded[1] == md5(Path.Combine(works, "UnderRailWorks.dll"))
                && recorded[2] == md5(Path.Combine(works, "UnderRailWorks.Patching.dll"));
        }
        catch { return false; }
    }

    // The mods folder: --mods-path from the command line, or Mods in the game folder.
    static string ModsFolder(string[] args)
    {
        try
        {
            // The first non-empty value wins, whether given as two arguments or joined with "=". A
            // flag with nothing after it is skipped and the search goes on.
            for (int a = 0; a < args.Length; a++)
            {
                string raw = null;
                if (args[a] == "--mods-path" && a + 1 < args.Length) raw = args[a + 1];
                else if (args[a].StartsWith("--mods-path=")) raw = args[a].Substring("--mods-path=".Length);
                if (!string.IsNullOrEmpty(raw))
                {
                    // A Unix-style path on Windows: /tmp/... becomes Z:\tmp\....
                    raw = raw.Trim('"');
                    // Example: "--mods-path=/tmp/m" becomes "Z:\tmp\m". The emptiness check runs
                    // before the quotes are trimmed, so a value made only of quotes reaches
                    // GetFullPath("") and the catch falls back to the default.
                    if (raw.StartsWith("/") && Path.DirectorySeparatorChar == '\\') raw = "Z:" + raw.Replace('/', '\\');
                    return Path.GetFullPath(raw);
                }
            }
        }
        catch { }
        return Path.Combine(dir, "Mods");
    }

    static int CantPatch(Exception ex, string cache)
    {
        // Invoking EnsureCache by reflection wraps the patcher's exception in
        // TargetInvocationException, so the real cause is unwrapped first.
        var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
        string reason = inner.Message;
        var unsupported = false;
        // "isn't supported" may sit anywhere in the chain, but the reason shown is always the
        // unwrapped exception's own message.
        for (var e = inner; e != null; e = e.InnerException)
            if (e.Message.Contains("isn't supported")) unsupported = true;

        string logPath = LogPath;
        // A build of UnderRailFixes, not an unsupported game: nothing to wait for, and mods wouldn't work on top of it.
        string fixes = null;
        try
        {
            fixes = PatcherType().GetField("FixesMessage",
                BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as string;
        }
        catch { }
        // Compared by exact message against the patcher's FixesMessage field. If that field can't
        // be read, this case is never chosen.
        if (fixes != null && inner.Message == fixes)
        {
            Note("not patching: UnderRailFixes is still installed (underrail.exe references UnderrailFix): starting the game as it is, without Works and mods");
            Tell(fixes + ".\n\nStarting the game as it is installed, without UnderRailWorks and mods.", true);
            return StockGame;
        }
        if (unsupported)
        {
            const string marker = "this game version isn't supported (";
            // Keeps only the text inside the marker's parentheses. For example, "this game version
            // isn't supported (x)" becomes "x". A message of any other shape is shown whole.
            if (reason.StartsWith(marker) && reason.EndsWith(")"))
                reason = reason.Substring(marker.Length, reason.Length - marker.Length - 1);
            Note("this game version can't be patched: starting the stock game, without Works and mods");
            string version = null;
            try
            {
                version = PatcherType().GetField("LastGameVersion",
                    BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as string;
            }
            catch { }
            // Remember what was told: the game's version and Works' dll hash.
            string toldPath = Path.Combine(works, "UnderRailWorks.unsupported.txt");
            // The key is the game version plus the Works dll hash, so updating either one lets the
            // message show again straight away.
            string combination = null;
            try
            {
                using var md5 = MD5.Create();
                using var stream = File.OpenRead(Path.Combine(works, "UnderRailWorks.dll"));
                combination = "game " + (version ?? "?") + " works " + BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
            }
            catch (Exception failure) { Note("couldn't read UnderRailWorks.dll to remember the message: " + failure.Message); }
            // One date per combination; anything else in the file is left alone.
            var faded = new List<string>();
            DateTime? toldOn = null;
            try
            {
                if (File.Exists(toldPath))
                    foreach (var line in File.ReadAllLines(toldPath))
                    {
                        int tab = line.IndexOf('\t');
                        // Lines for other combinations, and every line when the key couldn't be
                        // built, are kept in faded. Blank lines are dropped, and the old line for
                        // this key is left out so it can be rewritten.
                        if (combination == null || (tab < 0 ? line : line.Substring(0, tab)) != combination)
                        {
                            if (line.Trim().Length > 0) faded.Add(line);
                            continue;
                        }
                        DateTime date;
                        // A stored date parses as midnight UTC and is compared against UtcNow.
                        // Example: told on day D, shown again once seven full days have passed
                        // since D 00:00 UTC.
                        if (tab > 0 && DateTime.TryParseExact(line.Substring(tab + 1).Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out date))
                            toldOn = date;
                    }
            }
            catch { }
            // While inside the window the file isn't rewritten, so the first date for this key
            // stays in force.
            if (toldOn.HasValue && DateTime.UtcNow - toldOn.Value < ToldAgainAfter)
            {
                Note("the player was told about game version " + (version ?? "?") + " with this Works on " +
                     toldOn.Value.ToString("yyyy-MM-dd") + " (" + Path.GetFileName(toldPath) + "): not shown again before " +
                     (toldOn.Value + ToldAgainAfter).ToString("yyyy-MM-dd"));
            }
            else
            {
                Tell("UnderRailWorks doesn't support this version of UnderRail yet (" + reason + ").\n\n" +
                    "Starting the game without Works and mods; your saves are fine. Mods come back once Works is updated: " +
                    "get the newest at " + ReleasesPage + "\n\n" +
                    "(This is said again in a week if Works still doesn't support this version.)", false);
                // With no key, nothing is written, so the message is shown on every run.
                try { if (combination != null) { faded.Add(combination + "\t" + DateTime.UtcNow.ToString("yyyy-MM-dd")); File.WriteAllLines(toldPath, faded); } }
                catch (Exception failure) { Note("couldn't remember that the player was told: " + failure.Message); }
            }
            // An unsupported version isn't treated as an error: the caller gets StockGame, not 1.
            return StockGame;
        }
        else
        {
            // Any other build failure stops the launch with 1, after naming the likeliest cause
            // from Reason.
            Note("not starting: couldn't build the patched game: " + Reason(inner));
            Tell(
                "UnderRailWorks couldn't build its patched copy of the game in " + cache + ": " +
                Reason(inner).TrimEnd('.') + ".\n\n" +
                "Your game and saves are untouched. Check that the folder can be written (not read-only, enough free disk space, " +
                "not blocked by an antivirus), then start the game again. " +
                "Details: " + logPath + "\n\n" +
                "To play without Works meanwhile, move underrail.exe.config, UnderRailWorks.Start.dll and mscoree.dll " +
                "out of the game folder (put them back to play with Works again).", true);
        }

        return 1;
    }

    // Removes runtime versions in Works' dotnet folder that the current release's files.txt doesn't list.
    static void RemoveOldRuntimes()
    {
        try
        {
            string manifest = Path.Combine(works, "files.txt");
            if (!File.Exists(manifest)) return;
            // Paths are trimmed and normalized to forward slashes so they can be compared against
            // the prefixes below, which are written with "/".
            var files = File.ReadAllLines(manifest).Select(l => l.Trim().Replace('\\', '/')).Where(l => l.Length > 0).ToList();
            // Only when running on the Works runtime itself: under UnderRailWorks\dotnet\shared\Microsoft.NETCore.App\<version>.
            string here = Path.GetDirectoryName(typeof(object).Assembly.Location) ?? "";
            string parent = Path.GetFullPath(Path.Combine(works, "dotnet", "shared", "Microsoft.NETCore.App"));
            // The running runtime's folder must sit directly under Works' own
            // Microsoft.NETCore.App folder. If it doesn't, the launcher runs on another runtime
            // and nothing is touched.
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(here)), parent, StringComparison.OrdinalIgnoreCase)) return;
            // NETCore.App is checked first, so the running-version guard below can stop the loop
            // before any folder is deleted.
            foreach (var relative in new[] { "dotnet/shared/Microsoft.NETCore.App", "dotnet/shared/Microsoft.WindowsDesktop.App", "dotnet/host/fxr" })
            {
                // What the release provides; versions are compared exactly, so a
                // different patch of the same runtime doesn't count as provided.
                string prefix = "UnderRailWorks/" + relative + "/";
                // Each set holds the version folder names listed in files.txt. For example,
                // "UnderRailWorks/dotnet/host/fxr/10.0.1/hostfxr.dll" contributes "10.0.1".
                var provided = new HashSet<string>(files.Where(l => l.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Select(l => l.Substring(prefix.Length).Split('/')[0]), StringComparer.OrdinalIgnoreCase);
                string folder = Path.Combine(works, relative.Replace('/', Path.DirectorySeparatorChar));
                // A section that files.txt doesn't mention is skipped entirely, so files.txt
                // missing a section never wipes that section's folder.
                if (provided.Count == 0 || !Directory.Exists(folder)) continue;
                // The runtime that's running must be one the release provides, or nothing is removed.
                if (relative.EndsWith("NETCore.App") && !provided.Contains(Path.GetFileName(here))) return;
                // This dir is a local loop variable that hides the game-folder field. Every folder
                // not listed is deleted recursively, one at a time, and a failure is logged
                // without stopping the rest.
                foreach (var dir in Directory.GetDirectories(folder))
                    if (!provided.Contains(Path.GetFileName(dir)))
                        try { Directory.Delete(dir, true); Note("removed " + relative + "/" + Path.GetFileName(dir) + ": an older release's runtime (not in files.txt)"); }
                        catch (Exception failure) { Note("couldn't remove " + dir + ": " + failure.Message); }
            }
        }
        catch (Exception failure) { Note("old runtimes not checked: " + failure.Message); }
    }

    static string Reason(Exception ex)
    {
        // The first access-denied or I/O error in the chain decides the reason. Any IOException
        // ends the search, even when its code isn't one of those singled out below.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is UnauthorizedAccessException) return "no permission to write there (a read-only folder, or blocked by an antivirus): " + e.Message;
            if (e is IOException io)
            {
                // The low 16 bits of HResult carry the Windows error code, which is matched
                // against the codes the messages describe.
                int code = io.HResult & 0xFFFF;
                if (code == 112 || code == 39) return "the disk is full: " + e.Message;
                if (code == 32 || code == 33) return "a file is in use by another program (an antivirus scanning it, or the game still running): " + e.Message;
                return e.Message;
            }
        }
        // With neither kind in the chain, the outer exception's type name and message are shown.
        return ex.GetType().Name + ": " + ex.Message;
    }

    // Which globalization mode the runtime uses, for the log.
    static string Globalization()
    {
        // The runtime's own GlobalizationMode where it can be read; otherwise the AppContext switches.
        try
        {
            // The internal runtime type is read through reflection. Invariant is checked first,
            // and UseNls decides only when Invariant is false.
            var globalization = typeof(object).Assembly.GetType("System.Globalization.GlobalizationMode");
            foreach (var mode in new[] { "Invariant", "UseNls" })
            {
                object value = globalization?.GetProperty(mode, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
                // A property that is missing or not a bool is skipped. If neither gives an answer,
                // the AppContext switches below decide.
                if (!(value is bool)) continue;
                bool on = (bool)value;
                if (mode == "Invariant") { if (on) return "invariant"; continue; }
                return on ? "NLS" : "ICU";
            }
        }
        catch { }
        bool invariant, nls;
        if (AppContext.TryGetSwitch("System.Globalization.Invariant", out invariant) && invariant) return "invariant";
        if (AppContext.TryGetSwitch("System.Globalization.UseNls", out nls) && nls) return "NLS (switch)";
        // With neither switch set, the runtime's choice can't be told from here, so both
        // possibilities are reported.
        return "ICU or NLS (switch not set)";
    }

    // The patching assembly is loaded from its file the first time it's needed.
    static Type patcherType;
    static Type PatcherType()
    {
        // Loaded into the default context once and cached for later calls. If the type isn't
        // found, this returns null and the callers' catch blocks absorb the failure.
        return patcherType ?? (patcherType = AssemblyLoadContext.Default.LoadFromAssemblyPath(
            Path.Combine(works, "UnderRailWorks.Patching.dll")).GetType("Patcher"));
    }

    static readonly TimeSpan ToldAgainAfter = TimeSpan.FromDays(7);

    [STAThread]
    static int Main(string[] args)
    {
        works = AppContext.BaseDirectory;
        // The game folder: from UNDERRAILWORKS_GAME_DIR, else the launcher's parent folder if it holds underrail.exe, else the launcher's own folder.
        string env = Environment.GetEnvironmentVariable("UNDERRAILWORKS_GAME_DIR");
        // The trailing separator is trimmed first, because otherwise GetDirectoryName returns the
        // launcher's own folder. Example: "C:\Game\UnderRailWorks\" gives "C:\Game".
        string parent = Path.GetDirectoryName(Path.GetFullPath(works).TrimEnd('\\', '/'));
        dir = !string.IsNullOrEmpty(env) && Directory.Exists(env) ? Path.GetFullPath(env)
            : parent != null && File.Exists(Path.Combine(parent, "underrail.exe")) ? parent   // the launcher in the game folder's UnderRailWorks folder
            : works;                                                                          // the launcher in the game folder itself
        // Works may sit in its own folder, apart from the game.
        bool separate = !string.Equals(Path.GetFullPath(dir).TrimEnd('\\', '/'), Path.GetFullPath(works).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        // Then the game's base directory is pointed at the game folder.
        if (separate)
        {
            // Once this is set, later reads of AppContext.BaseDirectory see the game folder. works
            // was captured beforehand, and its path is published in UNDERRAILWORKS_HOME because
            // the base directory no longer points at it.
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", dir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar);
            Environment.SetEnvironmentVariable("UNDERRAILWORKS_HOME", works);
        }

        Assembly game = null;
        string cache = Path.Combine(works, "UnderRailWorks.cache");
        // Runs only when default probing fails. A request for the game assembly gets the patched
        // copy once it is loaded, and null before then, so the stock executable in the game folder
        // is never picked.
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            if (name.Name == "underrail") return game;
            string bepinex = Path.Combine(works, "bepinex");
            // The cache is searched first so patched assemblies win over stock ones of the same
            // name. Works' own folder is searched only when it is separate from the game folder.
            string[] roots = separate ? new[] { cache, works, bepinex, dir } : new[] { cache, bepinex, dir };
            foreach (var root in roots)
                foreach (var extension in new[] { ".dll", ".exe" })
                {
                    string file = Path.Combine(root, name.Name + extension);
                    if (File.Exists(file))
                    {
                        Note("load " + name.Name + " from " + (root == cache ? "UnderRailWorks.cache\\" : "") + Path.GetFileName(file));
                        return context.LoadFromAssemblyPath(file);
                    }
                }
            Note("not found: " + name);
            return null;
        };

        // The previous run's log is kept as the old log.
        try { if (File.Exists(LogPath)) File.Copy(LogPath, OldLogPath, true); File.WriteAllText(LogPath, ""); }
        catch { }

        // A missing version.txt only changes the log line and never stops the launch.
        string version = null;
        try { version = File.ReadAllText(Path.Combine(works, "version.txt")).Trim(); } catch { }
        string start = Environment.GetEnvironmentVariable("UNDERRAILWORKS_START");
        Note("UnderRailWorks " + (version ?? "(no version.txt)") + ", started by " + (string.IsNullOrEmpty(start) ? "no start file (UNDERRAILWORKS_START unset: the launcher was run directly)" : start));
        if (separate) Note("Works from " + works + ", the game in " + dir);
        Note(".NET " + Environment.Version + " (" + RuntimeInformation.FrameworkDescription + "), " +
            (Environment.Is64BitProcess ? "64" : "32") + "-bit, globalization " + Globalization());
        // Set after logging, so relative paths in the game and patcher resolve against the game
        // folder.
        Environment.CurrentDirectory = dir;
        RemoveOldRuntimes();

        // Registered only after the log is reset, so crashes on other threads are logged and shown
        // through the same Crashed path.
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            Note("unhandled (another thread):");
            Crashed(e.ExceptionObject);
        };

        try
        {
            var buildStart = DateTime.UtcNow;
            var patcher = PatcherType();
            // EnsureCache is looked up by its three string parameters and returns true when the
            // cache was already current. The mods folder comes from the full command line, which
            // includes the program path as its first item.
            bool upToDate = (bool)patcher.GetMethod("EnsureCache",
                BindingFlags.NonPublic | BindingFlags.Static, null,
                new[] { typeof(string), typeof(string), typeof(string) }, null).Invoke(null, new object[] { dir, works, ModsFolder(Environment.GetCommandLineArgs()) });
            // The timing also covers loading the patching assembly, since PatcherType is first
            // called after buildStart.
            int buildMs = (int)(DateTime.UtcNow - buildStart).TotalMilliseconds;
            Note(upToDate ? "patched game up to date" : "patched the game into UnderRailWorks.cache (" + buildMs + " ms)");
            // The patcher's notes on this build.
            var notes = patcher.GetField("LastBuildNotes", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as List<string>;
            if (notes != null) foreach (var line in notes) Note(line);
        }
        catch (Exception ex)
        {
            string reason = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException.Message : ex.Message;
            Note("couldn't patch the game: " + reason);
            // Falling through to the load below means the last built copy runs. In every other
            // case CantPatch's result becomes Main's return value.
            if (File.Exists(Path.Combine(cache, "UnderRail.Game.exe")) && SameGameAndWorks(cache, dir))
                Note("running the last patched game (the game and Works haven't changed)"); // Won't build, but the last patched game is from this game and this Works: run it.
            else return CantPatch(ex, cache);
        }

        bool crashCaught = false;
        try
        {
            // Loading here fills the game variable that the Resolving handler hands out for
            // references to the game assembly.
            game = AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(cache, "UnderRail.Game.exe"));
            Note("game: " + game.FullName);

            var entry = game.EntryPoint;
            int status = 0;
            // Handles the four entry-point shapes: with or without a string array, returning void
            // or an int exit code. Void entry points leave status at 0.
            if (entry.GetParameters().Length == 0 && entry.ReturnType == typeof(void))
                entry.CreateDelegate<Action>()();
            else if (entry.GetParameters().Length == 0)
                status = entry.CreateDelegate<Func<int>>()();
            else if (entry.ReturnType == typeof(void))
                entry.CreateDelegate<Action<string[]>>()(args);
            else
                status = entry.CreateDelegate<Func<string[], int>>()(args);
            Note("game exited");
            return status;
        }
        catch (Exception ex) when (crashCaught = Crashed(ex) != 0)
            { return 1; }
        catch (Exception ex) { return crashCaught ? 1 : Crashed(ex); }
    }
}
