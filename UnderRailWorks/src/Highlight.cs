/*
 * Lets mods turn on the game's highlight marks by patching eg0's key reads. Install scans eg0's
 * own methods for one pattern: load the constant 35, call a method declared on d1o, then call
 * IsKeyDown. It insists on exactly two such reads in all, and patches each method holding one with
 * Reads. Reads inserts a call to HighlightHooks.Held after every read, so its result is or-ed with
 * Requested. Requests are kept per mod in an Outlines.Asks; IsOn asks the same for mod code and
 * adds the bound keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Microsoft.Xna.Framework.Input;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    /// <summary>
    /// The highlight keys: held, or asked for by a mod, they turn the marks
    /// on. The game's own key reads in <c>eg0</c> are patched so that a mod's
    /// request counts as the key being held.
    /// </summary>
    public static class Highlight {
        /// <summary>
        /// Install refuses to patch when the total it finds differs from this.
        /// </summary>
        const int Sites = 2;

        static readonly Outlines.Asks Requests = new Outlines.Asks("Highlight.Request");

        /// <summary>
        /// Requested is what both the patched game reads and IsOn consult.
        /// </summary>
        internal static bool Requested() => Requests.Any();

        /// <summary>
        /// RemoveRequest must be given the same mod and callback to take a request back.
        /// </summary>
        public static void Request(WorksMod mod, Func<bool> wanted) => Requests.Add(mod, wanted);

        /// <summary>Takes a request back.</summary>
        public static void RemoveRequest(WorksMod mod, Func<bool> wanted) => Requests.Remove(mod, wanted);

        /// <summary>Whether either highlight key is held right now, or a mod
        ///   asked for the marks.</summary>
        public static bool IsOn => KeyHeld("Highlight") || KeyHeld("ReverseHighlight") || Requested();

        static bool KeyHeld(string action) {
            var key = Keybinds.GameKey(action);
            // An unbound action, Keys.None, counts as not held.
            return key != Keys.None && Input.Down(key);
        }

        /// <summary>Whether the instruction at <paramref name="k"/> is an
        ///   <c>IsKeyDown</c> call on the game's keyboard for the given key.</summary>
        static bool IsRead(List<CodeInstruction> list, int k, int highlight) {
            // IsRead looks back two instructions, so callers start k at 2: k - 2 loads the
            // constant, k - 1 calls a d1o method, k calls IsKeyDown.
            var call = list[k].operand as System.Reflection.MethodInfo;
            var load = list[k - 1].operand as System.Reflection.MethodInfo;
            return call != null && call.Name == "IsKeyDown" && load != null && load.DeclaringType == typeof(d1o)
                && list[k - 2].LoadsConstant(highlight);
        }

        /// <summary>How many highlight key reads a method's code holds.</summary>
        static int Count(List<CodeInstruction> list, int highlight) {
            var count = 0;
            // Starting at 2 keeps k - 2 inside the list.
            for (var i = 2; i < list.Count; i++)
                if (IsRead(list, i, highlight))
                    count++;
            return count;
        }

        /// <summary>Or-s each highlight key read with the mods' requests.</summary>
        static IEnumerable<CodeInstruction> Reads(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            // Must match the constant Install counts with; the two are written separately.
            var highlight = 35;
            var held = typeof(HighlightHooks).GetMethod("Held",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            // Walking backward means each insert shifts only instructions already examined, so the
            // indexes still ahead stay valid.
            for (var i = list.Count - 1; i >= 2; i--)
                if (IsRead(list, i, highlight))
                    list.Insert(i + 1, new CodeInstruction(System.Reflection.Emit.OpCodes.Call, held));
            return list;
        }

        internal static void Install(Harmony harmony) {
            const int highlight = 35;
            // DeclaredOnly keeps inherited methods out, and methods without a body are dropped
            // before their code is read.
            var reads = typeof(eg0).GetMethods(System.Reflection.BindingFlags.DeclaredOnly
                    | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .Where(m => m.GetMethodBody() != null)
                .Select(m => new { Method = m, Reads = Count(PatchProcessor.GetOriginalInstructions(m, null).ToList(), highlight) })
                .Where(x => x.Reads > 0)
                .ToList();
            // One method with two reads, or two methods with one each, both pass; three reads
            // anywhere throw before any patch is applied.
            var found = reads.Sum(x => x.Reads);
            if (found != Sites)
                throw new InvalidOperationException("Highlight key reads in eg0: found " + found + ", expected " + Sites);
            // Each method holding a read is patched once; its transpiler then hooks every read
            // inside it.
            foreach (var match in reads)
                harmony.Patch(match.Method, transpiler: new HarmonyMethod(typeof(Highlight).GetMethod("Reads",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
        }
    }

    namespace Internal {
        /// <summary>
        /// Held is public and static so the patched game code can call it directly with the read's
        /// value.
        /// </summary>
        public static class HighlightHooks {
            /// <summary>The game's key flag, or-ed with any mod that asked for the marks.</summary>
            public static bool Held(bool down) => down || Highlight.Requested();
        }
    }
}
