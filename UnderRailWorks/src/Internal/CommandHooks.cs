/*
 * Sends every line given to bdg's one-string c method through Commands.Run, using a Harmony
 * prefix. The prefix is installed only after Commands.Builtins has run and the log has recorded
 * whether test commands are on.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
    internal static class CommandHooks
    {
        private static bool Line(ref string __0)
        {
            // A true from Commands.Run makes the prefix return false, so Harmony skips the game's
            // own handling. The line is passed by ref, so a command can also rewrite what the game
            // receives.
            try { return !Commands.Run(ref __0); }
            catch { return true; }   // if a command ever fails, the console still has to work
        }

        internal static void Install(Harmony harmony)
        {
            Commands.Builtins();
            Log.Write("console: Works' test commands " + (Commands.TestCommandsOn
                ? "on (a test run, UNDERRAILWORKS_TEST=1)" : "off (not a test run)"));

            // First throws if bdg has no static c method taking a single string, so Install fails
            // rather than patching nothing.
            var hold = typeof(bdg).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).First(m =>
                m.Name == "c" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string));
            harmony.Patch(hold, prefix: new HarmonyMethod(typeof(CommandHooks).GetMethod("Line",
                BindingFlags.Static | BindingFlags.NonPublic)));
        }
    }
}
