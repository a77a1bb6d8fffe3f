/*
 * Routes the patching, transpiler-matching and assembly-location calls that mods make through one
 * static class. Patch calls pass straight to Harmony, except that an ILManipulator argument is
 * dropped with a warning. Assembly queries treat the assembly holding tb as the game: its entry
 * point becomes GameRunning, which only logs, and its location is underrail.exe in the app base
 * directory. Mod assemblies get their file from ModCode.FileOf first and fall back to the
 * runtime's answer. CantRun and Skipped log how unavailable framework calls are handled, and
 * CantRun also builds the exception for the caller to throw.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using GameMainType = tb;

namespace UnderRailWorks.Internal {
    /// Calls that mods make, routed through the loader. Most go straight to Harmony; the few
    /// that ask about the game or the mod assemblies themselves are answered here.
    public static class ModCompatCalls {
        // Harmony ------------------------------------------------------------------------------

        /// Applies a patch like any other. An ILManipulator patch (HarmonyX only) is skipped
        /// with a warning.
        public static MethodInfo HarmonyPatch(Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator) {
            if (ilmanipulator != null)
                Log.Warn("mods: " + harmony.Id + ": an ILManipulator patch (HarmonyX only) on " + (original == null ? "?" : original.DeclaringType + "." + original.Name) + " is skipped");
            // Only the prefix, postfix, transpiler and finalizer reach Harmony, and the result is
            // whatever Harmony.Patch returns.
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }

        public static void HarmonyPatchAll(Harmony harmony, Type type) {
            harmony.CreateClassProcessor(type).Patch();
        }

        public static void HarmonyUnpatchSelf(Harmony harmony) {
            // Passing the instance's own Id removes only the patches this instance owns, so other
            // mods' patches stay in place.
            harmony.UnpatchAll(harmony.Id);
        }

        public static void HarmonyUnpatchID(string harmonyID) {
            if (string.IsNullOrEmpty(harmonyID))
                throw new ArgumentNullException(nameof(harmonyID), "UnpatchID was called with a null or empty harmonyID.");
            // A fixed-id instance is created only to make the call; the patches removed are those
            // owned by harmonyID, not by this instance's id.
            new Harmony("UnderRailWorks.compat").UnpatchAll(harmonyID);
        }

        public static Harmony HarmonyCreateAndPatchAll(Type type, string harmonyInstanceId) {
            // A null id becomes "harmony-auto-" plus a new Guid, so each anonymous call gets its
            // own id; an empty string is passed on unchanged.
            Harmony harmony = new Harmony(harmonyInstanceId ?? "harmony-auto-" + Guid.NewGuid());
            HarmonyPatchAll(harmony, type);
            return harmony;
        }

        public static Harmony HarmonyCreateAndPatchAllAssembly(Assembly assembly, string harmonyInstanceId) {
            Harmony harmony = new Harmony(harmonyInstanceId ?? "harmony-auto-" + Guid.NewGuid());
            harmony.PatchAll(assembly);
            return harmony;
        }

        public static CodeMatcher MatcherMatchForward(CodeMatcher matcher, bool useEnd, CodeMatch[] matches) {
            // useEnd decides whether the matcher is left on the last or the first instruction of
            // the matched sequence.
            return useEnd ? matcher.MatchEndForward(matches) : matcher.MatchStartForward(matches);
        }

        public static CodeMatcher MatcherMatchBack(CodeMatcher matcher, bool useEnd, CodeMatch[] matches) {
            return useEnd ? matcher.MatchEndBackwards(matches) : matcher.MatchStartBackwards(matches);
        }

        public static CodeMatcher MatcherSearchBack(CodeMatcher matcher, Func<CodeInstruction, bool> predicate) {
            return matcher.SearchBackwards(predicate);
        }

        public static CodeInstruction EmitDelegate<T>(T action) {
            try {
                // CallClosure is reached by reflection with T as its type argument, and reflection
                // wraps anything it throws in TargetInvocationException, so the catch rethrows the
                // inner exception to show the real error.
                return (CodeInstruction) typeof(CodeInstruction).GetMethod("CallClosure").MakeGenericMethod(typeof(T)).Invoke(null, new object[] { action });
            } catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }

        // Assemblies: the game's entry point and the file locations of the game and mod assemblies.
        public static MethodInfo EntryPoint(Assembly assembly) {
            // Answering with GameRunning instead of the real entry point means a mod that invokes
            // it only causes a log line.
            if (assembly != null && assembly == typeof(GameMainType).Assembly)
                return typeof(ModCompatCalls).GetMethod(nameof(GameRunning));
            return assembly == null ? null : assembly.EntryPoint;
        }

        /// This is how a launcher mod can start this game. Works has started already, so it
        /// doesn't again.
        public static void GameRunning(string[] args) {
            Log.Write("mods: a launcher mod started the game: Works runs it already");
        }

        /// The file an assembly runs from.
        public static string Location(Assembly assembly) {
            if (assembly == null)
                throw new NullReferenceException();
            if (assembly == typeof(GameMainType).Assembly)
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "underrail.exe");
            // FileOf is tried first, and the runtime's Location is used only when FileOf returns
            // null.
            return ModCode.FileOf(assembly) ?? assembly.Location;
        }

        public static string CodeBase(Assembly assembly) {
            if (assembly == null)
                throw new NullReferenceException();
            // Only the game assembly or one that FileOf knows goes through Location; for any other
            // assembly the runtime's CodeBase is returned.
            string location = assembly == typeof(GameMainType).Assembly || ModCode.FileOf(assembly) != null ? Location(assembly) : null;
            return location != null ? new Uri(location).AbsoluteUri : assembly.CodeBase;
        }

        // For a call that can't run: logs a warning and returns the exception to throw.
        public static Exception CantRun(string method) {
            // The warning is logged here, but the returned exception does nothing until the caller
            // throws it.
            Log.Warn("mods: " + method + " uses parts of .NET Framework that .NET 10 doesn't have and was left out: it can't run");
            return new PlatformNotSupportedException(method + " uses parts of .NET Framework that .NET 10 doesn't have (left out by UnderRailWorks)");
        }

        /// For something that a mod uses but that isn't needed so nothing is done about it.
        public static void Skipped(string method) {
            Log.Write("mods: " + method + " uses parts of .NET Framework that .NET 10 doesn't have: skipped (Works does what it was for, or it isn't needed)");
        }
    }
}
