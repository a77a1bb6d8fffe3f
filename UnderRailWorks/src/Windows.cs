/*
 * Finds which windows are on screen by scanning the children of the current Hud and matching each
 * child's exact runtime type against Kinds. It also opens or closes windows by invoking
 * parameterless methods of the ps service by name. Tick runs every frame, compares the open list
 * with a weak table of controls already announced, and raises Opened for each new one. Open and
 * Close use the enum value as the row index into Methods, so the enum's order must stay in step
 * with that table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

using UnderRailWorks.Internal;

namespace UnderRailWorks
{
        /// <summary>The HUD windows a mod can open this way.</summary>
        public enum Window
        {
                Inventory,
                Notes,
                Crafting,
                Oddities,
                Psi,
                Map,
                ChangeLog,
                CharacterSheet,
                CombatStats,
                World,
                /// <summary>
                /// Barter is 10 and Container is 11, which is past the ten rows of Methods, so Open
                /// returns false for them and Close does nothing. Kinds still maps both, so they do
                /// appear in OpenWindows.
                /// </summary>
                Barter,
                Container,
        }

#if false // also in Hud.cs (OpenWindow, with StaysOpen) and WindowOpen.cs
        /// <summary>One window currently on screen.</summary>
        public sealed class OpenWindow
        {
                /// <summary>Which kind it is.</summary>
                public Window? Kind { get; internal set; }

                /// <summary>The window itself.</summary>
                public UiElement Element { get; internal set; }

                /// <summary>How tall its title bar is.</summary>
                public int TitleHeight { get; internal set; }
        }

        /// <summary>Raised whenever a window opens.</summary>
        public sealed class WindowOpen
        {
                /// <summary>
                /// The internal constructor keeps creation inside this assembly, so mods only
                /// receive instances through Opened.
                /// </summary>
                internal WindowOpen() { }

                /// <summary>The window that just opened.</summary>
                public OpenWindow Window { get; internal set; }
        }
#endif

        /// <summary>Raised when a part is added to the HUD.</summary>
        public sealed class HudPartAdd
        {
                internal HudPartAdd() { }

                /// <summary>The part being added.</summary>
                public HudModPart Part { get; internal set; }
        }

        /// <summary>Reads which windows are open, and opens them.</summary>
        public static class Windows
        {
                /// <summary>The open and close methods of each kind, in the enum's order. The character sheet closes through CharacterSheetClose instead.</summary>
                static readonly string[,] Methods = new string[,]
                {
                          { "alv", "alw" },
                          { "al3", "alu" },
                          { "al4", "al5" },
                          { "al6", "al7" },
                          { "alx", "aly" },
                          { "alz", "al0" },
                          { "al1", "al2" },
                          { "al8", "al9" },
                          { "als", "alt" },
                          { "alq", "alr" },
                };

                /// <summary>The close method of the character sheet.</summary>
                static readonly MethodInfo CharacterSheetClose = typeof(dka).GetMethod("z", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);

                /// <summary>The windows already announced, whatever they have become since.</summary>
                static readonly ConditionalWeakTable<euz, object> seen = new ConditionalWeakTable<euz, object>();

                /// <summary>Which kind each window type is.</summary>
                static readonly Dictionary<Type, Window> Kinds = new Dictionary<Type, Window>
                {
                        { typeof(evh), Window.Inventory },
                        { typeof(dhn), Window.Notes },
                        { typeof(eed), Window.Crafting },
                        { typeof(ckj), Window.Oddities },
                        { typeof(ax3), Window.Psi },
                        { typeof(a5r), Window.Map },
                        { typeof(dm1), Window.CombatStats },
                        { typeof(b6o), Window.Barter },
                        { typeof(c15), Window.Container },
                };

                /// <summary>The height of a window's title bar.</summary>
                static readonly FieldInfo TitleHeightField = typeof(a9t).GetField("i", BindingFlags.Public | BindingFlags.Instance);

                /// <summary>Raised when a window opens, once per opening.</summary>
                public static readonly Hook<Action<WindowOpen>> Opened = new Hook<Action<WindowOpen>>("Windows.Opened");

                /// <summary>The windows on screen right now.</summary>
                public static IList<OpenWindow> OpenWindows
                {
                        get
                        {
                                var result = new List<OpenWindow>();
                                if (Hud.Current == null) return result;
                                // The list is rebuilt on every read from the children that al()
                                // returns, each cast to euz, so every read gives new OpenWindow
                                // objects.
                                foreach (var c in ((euz)Hud.Current).al().Cast<euz>())
                                {
                                        // A child is kept only if it is an a9t (so its title
                                        // height can be read), aw() returns true on it, and its
                                        // exact type is a key of Kinds. A subclass of a listed
                                        // type does not match. ChangeLog, CharacterSheet and World
                                        // have no entry, so they never appear here.
                                        if (!(c is a9t d) || !c.aw() || !Kinds.TryGetValue(c.GetType(), out var kind)) continue;
                                        result.Add(new OpenWindow { Kind = kind, Element = UiElement.Of(c), TitleHeight = (int)TitleHeightField.GetValue(d) });
                                }
                                return result;
                        }
                }

                /// <summary>Called for every frame the game is open.</summary>
                internal static void Tick()
                {
                        // Skipping the scan when nothing listens also leaves seen untouched, so
                        // windows already open when the first handler subscribes are announced on
                        // the following tick.
                        if (!Opened.Any || Hud.Current == null) return;
                        foreach (var item in OpenWindows)
                        {
                                // seen is keyed by the control object and holds its keys weakly. A
                                // control is therefore announced at most once while it lives, and
                                // its entry drops away once nothing else references it.
                                if (seen.TryGetValue(item.Element.Control, out _)) continue;
                                // The control is recorded before the handlers run, so a handler
                                // that throws still leaves it marked and the next tick does not
                                // raise it again.
                                seen.Add(item.Element.Control, null);
                                var args = new WindowOpen { Window = item };
                                Opened.Run(h => h(args));
                        }
                }

                /// <summary>Opens a window, as the game does. Returns whether that kind can be opened this way.</summary>
                public static bool Open(Window w)
                {
                        var hud = bpo.GetService<ps>();
                        // Open refuses when there is no ps service, Hud.Exists is false, hud.alg()
                        // returns true, or the kind has no row in Methods. Only after these checks
                        // is anything invoked.
                        if (hud == null || !Hud.Exists || hud.alg() || (int)w >= Methods.GetLength(0)) return false;
                        // Column 0 holds the open method's name. For example, Window.Map is 5,
                        // which selects the row {"alz", "al0"} and invokes alz.
                        Call(hud, Methods[(int)w, 0]);
                        return true;
                }

                /// <summary>Closes a window, as the game does.</summary>
                public static void Close(Window w)
                {
                        var hud = bpo.GetService<ps>();
                        if (hud == null || !Hud.Exists) return;
                        // The character sheet is closed through the dka method z found by
                        // reflection rather than through the table. If that lookup found nothing,
                        // the call does nothing.
                        if (w == Window.CharacterSheet)
                        {
                                if (CharacterSheetClose != null) CharacterSheetClose.Invoke(hud, null);
                                return;
                        }
                        if ((int)w >= Methods.GetLength(0)) return;
                        // Column 1 holds the close method's name for every other kind.
                        Call(hud, Methods[(int)w, 1]);
                }

                /// <summary>Runs one of the screen's methods by name.</summary>
                static void Call(ps screen, string name)
                {
                        // Type.GetMethod with a type array finds only a public method of that name
                        // with no parameters. The lookup repeats on every call, and Invoke wraps
                        // any exception thrown inside in a TargetInvocationException.
                        typeof(ps).GetMethod(name, Type.EmptyTypes).Invoke(screen, null);
                }
         }
}
