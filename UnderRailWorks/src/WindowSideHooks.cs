/*
 * Stops a HUD panel clear from closing the windows registered in Kept. Install patches the dka
 * methods c and d with a prefix and a finalizer. The prefix switches each kept, open window's
 * controller out of its y5.bmq state, and the finalizer puts it back. The close-everything methods
 * get a counter that makes the prefix stand aside while any of them runs. Controller fields are
 * found once by their type, and their state and window fields are cached per controller type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Microsoft.Xna.Framework;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
        /// <summary>
        /// Keeps the windows in Kept open when the HUD clears its panels,
        /// unless it is closing everything.
        /// </summary>
        internal static class WindowSideHooks
        {
                internal static void Install(Harmony harmony)
                {
                        HarmonyMethod Post(string name) => new HarmonyMethod(typeof(WindowSideHooks).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
                        foreach (var name in new[] { "c", "d" })
                        {
                                // Harmony's Patch takes the prefix, postfix, transpiler and
                                // finalizer in that order. Clearing therefore runs before the
                                // method and Cleared runs after it even when it throws, and the
                                // two share __state.
                                harmony.Patch(typeof(dka).GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null), Post("Clearing"), null, null, Post("Cleared"));
                        }
                        var CloseAll = new[]
                        {
                                typeof(dka).GetMethod("anc", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null),
                                typeof(dka).GetMethod("am3", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(string) }, null),
                                typeof(dka).GetMethod("am8", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(b0b), typeof(object), typeof(csy) }, null),
                                typeof(dka).GetMethod("a", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(c5x), typeof(c7j) }, null),
                                typeof(dka).GetMethod("a", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(c5x), typeof(wv) }, null),
                                typeof(dka).GetMethod("a", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(c5x), typeof(object), typeof(b14), typeof(int), typeof(Point?), typeof(string) }, null),
                        };
                        foreach (var m in CloseAll)
                        {
                                // A method that was not found is logged and skipped, so the
                                // remaining ones are still patched.
                                if (m == null) { Log.Write("windows: a close-everything method is missing"); continue; }
                                harmony.Patch(m, Post("ClosingAll"), null, null, Post("ClosedAll"));
                        }
                        Log.Write("windows: " + Controllers.Count + " window controllers");
                }

                /// <summary>Nesting, when one close runs inside another.</summary>
                private static int closingAll;

                /// <summary>
                /// This is a counter rather than a flag so that nested close-everything calls
                /// release the prefix only when the outermost one ends; two nested calls take it
                /// through 1, 2, 1, 0.
                /// </summary>
                private static void ClosingAll() { closingAll++; }

                /// <summary>
                /// Running as a finalizer rather than a postfix means the decrement also happens
                /// when the method throws, which keeps closingAll balanced.
                /// </summary>
                private static Exception ClosedAll(Exception __exception)
                {
                        closingAll--;
                        // Returning the exception unchanged lets it propagate as if there were no
                        // finalizer.
                        return __exception;
                }

                private const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

                private static Type Controller(Type t)
                {
                        var b = ControllerType;
                        // Walks the base-type chain and returns the constructed
                        // LocaleSubInterfaceController<,> it derives from, or null when there is
                        // none.
                        while (t != null) { if (t.IsGenericType && t.GetGenericTypeDefinition() == b) return t; t = t.BaseType; }
                        return null;
                }

                /// <summary>
                /// Static initializers run in textual order, and Controllers calls Controller,
                /// which reads this field. It must therefore stay above Controllers; placed below,
                /// it would still be null at that point and the list would come out empty.
                /// </summary>
                private static readonly Type ControllerType = typeof(TimelapseVertigo.Game.Controllers.LocaleSubInterfaceController<,>);

                /// <summary>
                /// Collects every instance field of dka whose type derives from that generic, once,
                /// when the class is first used.
                /// </summary>
                private static readonly List<FieldInfo> Controllers = typeof(dka).GetFields(Inst).Where(f => Controller(f.FieldType) != null).ToList();

                private static readonly Dictionary<Type, FieldInfo[]> StateAndWindow = new Dictionary<Type, FieldInfo[]>();

                /// <summary>
                /// Only membership counts here. Keys are held weakly, so being kept does not keep a
                /// window alive.
                /// </summary>
                internal static readonly ConditionalWeakTable<euz, object> Kept = new ConditionalWeakTable<euz, object>();

                private static FieldInfo[] Fields(Type t)
                {
                        // Results are cached per runtime controller type and looked up on the
                        // generic base with DeclaredOnly. Index 0 is m_b, or b when there is no
                        // m_b, and is read as a y5. Index 1 is c and is read as a euz.
                        if (!StateAndWindow.TryGetValue(t, out var fs))
                        {
                                var c = Controller(t);
                                fs = StateAndWindow[t] = new[]
                                {
                                        c.GetField("m_b", Inst | BindingFlags.DeclaredOnly) ?? c.GetField("b", Inst | BindingFlags.DeclaredOnly),
                                        c.GetField("c", Inst | BindingFlags.DeclaredOnly),
                                };
                        }
                        return fs;
                }

                /// <summary>
                /// Sets the state of each open kept window aside for the clear, so
                /// the clear leaves it where it is.
                /// </summary>
                private static void Clearing(dka __instance, ref List<object> __state)
                {
                        // Assigned first so that Cleared receives null when nothing was changed.
                        __state = null;
                        // During a close-everything call the clear proceeds untouched, so kept
                        // windows close too.
                        if (closingAll > 0) return;
                        // A failure is logged instead of thrown, so the clear still runs.
                        // Controllers already switched remain in __state and are restored
                        // afterwards.
                        try
                        {
                                foreach (var f in Controllers)
                                {
                                        var controller = f.GetValue(__instance);
                                        if (controller == null) continue;
                                        var fs = Fields(controller.GetType());
                                        if (!(fs[1].GetValue(controller) is euz w) || !Kept.TryGetValue(w, out _)) continue;
                                        // Only a controller whose state is exactly y5.bmq is
                                        // switched to y5.bmp. Any other state is left as it is.
                                        if ((y5)fs[0].GetValue(controller) != y5.bmq) continue;
                                        fs[0].SetValue(controller, y5.bmp);
                                        (__state ?? (__state = new List<object>())).Add(controller);
                                }
                        }
                        catch (Exception e) { Log.Warn("windows: " + e.Message); }
                }

                private static Exception Cleared(List<object> __state, Exception __exception)
                {
                        if (__state != null) foreach (var controller in __state)
                        {
                                // Each controller goes back to y5.bmq, the value it was found
                                // with. Each restore has its own try, so one failure does not stop
                                // the rest.
                                try { Fields(controller.GetType())[0].SetValue(controller, y5.bmq); }
                                catch (Exception e) { Log.Warn("windows: " + e.Message); }
                        }
                        return __exception;
                }
        }
}
