/*
 * Works out which mod's code an error came from, and reports it. Blame walks an exception's stack
 * frames, and BlameText parses a stack trace given as text. Attribute uses either one to record
 * the failure on the mod's info, log it once per mod and spot, and tell the player once per mod.
 * Report and SwitchedOff take failures whose mod the caller already knows. Report shares the told
 * set with Attribute, so a mod gets one in-game error notice whichever way it failed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnderRailWorks.Internal {
    internal static class ModErrors {
        /// <summary>Which mod a type's in: by the mod's code, or by the assembly of a
        /// mod's instance (Works's own is excluded).</summary>
        internal static string ModOf(Type t) {
            if (t == null) return null;
            var by = ModCode.ModOf(t.Assembly);
            // A "?" from ModCode.ModOf counts as no answer, the same as null.
            if (by != null && by != "?") return by;
            // Fallback: a mod whose Instance type lives in the same assembly. A type in Works's
            // own assembly never matches here.
            var info = System.Linq.Enumerable.FirstOrDefault(ModLoader.Mods, x => x.Instance != null && x.Instance.GetType().Assembly == t.Assembly && t.Assembly != typeof(UnderRailWorks.WorksMod).Assembly);
            return info == null ? null : info.Id;
        }

        /// <summary>The mod whose code an exception's made of: the nearest stack frame
        /// that's in a mod's code (inner exceptions first); null when it isn't in any
        /// of them. The exact spot (Type.Method) too.</summary>
        internal static string Blame(Exception ex, out string where) {
            where = null;
            var chain = new List<Exception>();
            // At most eight exceptions of the chain are looked at.
            for (var i = ex; i != null && chain.Count < 8; i = i.InnerException) chain.Add(i);
            chain.Reverse(); // the innermost first
            foreach (var e in chain) {
                System.Diagnostics.StackFrame[] frames = null;
                // The false argument skips file and line lookup. A trace that can't be built is
                // skipped rather than thrown.
                try { frames = new System.Diagnostics.StackTrace(e, false).GetFrames(); }   // no source lines
                catch { }
                if (frames == null) continue;
                // Frames run from where the exception was thrown outward, so the first frame in a
                // mod's assembly wins. For example, a NullReferenceException thrown in game code
                // called from a mod's handler is blamed on the handler, because the game frames
                // give no mod.
                foreach (var f in frames) {
                    var m = f.GetMethod();
                    var t = m == null ? null : m.DeclaringType;
                    var mod = t == null ? null : ModCode.ModOf(t.Assembly);
                    if (mod == null || mod == "?") continue;
                    where = t.FullName + "." + m.Name;
                    return mod;
                }
            }
            return null;
        }

        /// <summary>The same for a stack trace that isn't an exception: a mod's
        /// frames, by their type and method (only mods' assemblies are searched).</summary>
        internal static string BlameText(string text, out string where) {
            where = null;
            // A text without an "   at " line isn't treated as a stack trace and is never
            // searched.
            if (text == null || text.IndexOf("   at ", StringComparison.Ordinal) < 0) return null;
            // Trim also removes the carriage return of Windows line ends.
            foreach (var line in text.Split('\n')) {
                var s = line.Trim();
                if (!s.StartsWith("at ", StringComparison.Ordinal)) continue;
                var p = s.IndexOf('(');
                // For "at Ns.Type.Method(Int32 x)", full becomes "Ns.Type.Method" and type becomes
                // "Ns.Type". A generic part in brackets after the type name is cut off below.
                var full = p < 0 ? s.Substring(3) : s.Substring(3, p - 3); // "Ns.Type[Gen`1[X]].Method"
                var dot = full.LastIndexOf('.');
                if (dot <= 0) continue;
                var type = full.Substring(0, dot);
                var gen = type.IndexOf('[');
                if (gen > 0) type = type.Substring(0, gen);
                // Only the assemblies listed in ModCode.Assemblies for a mod are searched, in
                // ModLoader.Mods order. The first line whose type resolves in one of them decides.
                foreach (var m in ModLoader.Mods) {
                    List<Assembly> asms;
                    if (!ModCode.Assemblies.TryGetValue(m.Id, out asms)) continue;
                    foreach (var a in asms) {
                        Type t = null;
                        try { t = a.GetType(type, false); } catch { }
                        if (t == null) continue;
                        where = full;
                        return m.Id;
                    }
                }
            }
            return null;
        }

        /// <summary>Whose code an error's described with.</summary>
        internal static string Attribute(Exception ex, string where, string text = null) {
            try {
                string inside;
                // The exception is used when one is given; the text is used only when the
                // exception is null.
                var owner = ex != null ? Blame(ex, out inside) : BlameText(text, out inside);
                // No owner gives an empty string, which callers can append as it is.
                if (owner == null) return string.Empty;
                var info = ModLoader.Find(owner);
                if (info != null) { info.Failures++; info.LastFailure = "an error in its code (" + inside + ")" + (where != null ? " " + where : string.Empty) + (ex != null ? ": " + ex.GetType().Name + ": " + ex.Message : string.Empty); }
                bool first;
                // Logged once per owner and spot together, so a different spot in the same mod is
                // logged as well.
                lock (blamed) first = blamed.Add(owner + "|" + inside);
                if (first) Log.Error("mods: " + owner + ": an error in its code (" + inside + ")" + (where != null ? " " + where : string.Empty) + (ex != null ? ": " + ex.GetType().Name + ": " + ex.Message : string.Empty) + " (logged once)");
                bool tell;
                lock (told) tell = told.Add(owner);
                if (tell)
                    Notify.Log("Mod " + (info == null ? owner : info.Name) + " had an error (details in UnderRailWorks.log).");
                // The suffix for the caller's own message, naming the mod by its Name when the mod
                // is known.
                return " (from " + (info == null ? owner : info.Name) + "'s code: " + inside + ")";
            } catch { return string.Empty; }
        }

        /// <summary>
        /// Mods the player has already been told had an error; shared by Attribute and Report.
        /// </summary>
        static readonly HashSet<string> told = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> blamed = new HashSet<string>(StringComparer.Ordinal);   // name alone collides across same-named mods

        /// <summary>A crash of the game: whose code, said where (an attribution only).</summary>
        internal static string Crash(Exception ex) {
            // Attribute counts, logs and notifies. The full exception is logged again here only
            // when a mod was found.
            var h = Attribute(ex, "crashed the game");
            if (h.Length > 0) Log.Error("mods: the game stopped with an error" + h + ": " + ex);
            return h;
        }

        static readonly HashSet<string> toldOff = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // a hook that got switched off's told once per mod


        /// <summary>Told to a mod that keeps failing: logged, the count recorded for
        /// player guidance, and said in game once (the mod keeps running).</summary>
        internal static void Report(string mod, string hook, Exception ex, bool log = true) {
            try {
                var info = ModLoader.Find(mod);
                // The failure is counted on the mod even when log is false, so a caller can keep
                // the log quiet while the count still grows.
                if (info != null) { info.Failures++; info.LastFailure = hook + ": " + ex.GetType().Name + ": " + ex.Message; }
                if (log) Log.Error("mods: " + mod + ": " + hook + " failed: " + ex.GetType().Name + ": " + ex.Message);
                bool tell;
                lock (told) tell = told.Add(mod);
                if (tell)
                    Notify.Log("Mod " + (info == null ? mod : info.Name) + " had an error (details in UnderRailWorks.log; the mod keeps running).");
            } catch { }
        }

        /// <summary>A handler switched off after repeated errors: recorded on the mod,
        /// and told in game once per mod (without a HUD, through the mod problems list).</summary>
        internal static void SwitchedOff(string mod, string hook, int times, Exception ex) {
            try {
                var info = ModLoader.Find(mod);
                var what = "its " + hook + " handler was switched off after " + times + " errors in a row (" + ex.GetType().Name + ": " + ex.Message + ")";
                // The same description is recorded only once, under a lock on the list itself.
                if (info != null) lock (info.SwitchedOff) { if (!info.SwitchedOff.Contains(what)) info.SwitchedOff.Add(what); }
                if (Hud.Exists) {
                    // With a HUD, the notice is limited to once per mod by toldOff. Because
                    // toldOff is separate from told, a mod already reported for an error still
                    // gets a notice that part of it was switched off.
                    if (!toldOff.Add(mod)) return;
                    var said = "Mod " + (info == null ? mod : info.Name) + ": part of it kept failing and was switched off (the Mods screen says which; details in UnderRailWorks.log).";
                    Notify.Log(said);
                    Log.Write("mods: told the player in the game: " + said);
                } else {
                    // Without a HUD, the mod problems list is updated and told on every call, not
                    // once per mod.
                    ModProblems.Changed();
                    ModProblems.Tell();
                }
            } catch (Exception e) { Log.Warn("mods: telling of a switched-off handler: " + e.Message); }
        }
    }
}
