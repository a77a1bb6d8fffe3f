/*
 * Adds the available mod rows to the game's Escape menu each time it builds its rows, then places
 * every row and makes the menu taller to fit. Built records the six game rows, their spacing and
 * the menu's original position and size in a weak table keyed by the menu, creates one row per
 * available button, and calls Arrange. A second postfix, on every constructor and run last, calls
 * Arrange again so rows other mods added in the meantime are placed after Options. Arrange always
 * works from the recorded originals, so running it twice gives the same result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Microsoft.Xna.Framework;
using MenuScreen = cef;
using MenuControl = euz;
using MenuRow = zt;
using Clickable = cao;
using ClickArgs = b25;
using Closable = amm;
using DisplayOptions = wj;
using ControlSize = esj;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Mods' buttons on the Escape menu: each after the game's button it asked for, and mod
    /// actions after Options and after any rows other mods put there. The menu is made taller
    /// for every row beyond seven.
    ///
    /// Built after the menu builds its rows, and arranged again after it is constructed.
    /// </summary>
    internal static class EscapeMenuHooks
    {
        /// <summary>
        /// Both public and non-public instance members, used for the row method and the
        /// constructors.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public
                                 | BindingFlags.Instance;

        /// <summary>The menu's own method that adds a button row with the given text.</summary>
        static readonly MethodInfo Row = typeof(MenuScreen).GetMethod("a", Any, null,
            new[] { typeof(int), typeof(string) }, null);

        // A control's position.
        static readonly PropertyInfo Location = typeof(MenuControl).GetProperty("Location");

        // The display's tile size, to which a taller menu is rounded.
        static readonly FieldInfo TileField = typeof(DisplayOptions).GetField("g",
            BindingFlags.Public | BindingFlags.Instance);
        /// <summary>
        /// The same int argument is passed to Row for every mod button.
        /// </summary>
        const int FreeSlot = 5;

        /// <summary>Each built menu's rows, and where they and the menu started.</summary>
        static readonly ConditionalWeakTable<MenuScreen, Layout> layouts
            = new ConditionalWeakTable<MenuScreen, Layout>();

        static Point At(MenuControl c) => (Point)Location.GetValue(c, null);
        static void Put(MenuControl c, Point p) => Location.SetValue(c, p, null);

        static void Built(MenuScreen __instance)
        {
            try
            {
                if (Row == null) return;
                var menu = __instance;
                // A rebuild of the same menu starts from a fresh layout instead of adding to the
                // old one.
                layouts.Remove(menu);

                // The menu's own rows, top to bottom.
                var game = ((MenuControl)menu).al().Cast<MenuControl>().OfType<MenuRow>().Cast<MenuControl>()
                    .OrderBy(r => At(r).Y).ToList();
                // The GameButton order assumes exactly six rows, so any other count adds no
                // buttons and records no layout.
                if (game.Count != 6)
                {
                    Log.Write("escape menu: " + game.Count + " rows, not the game's six: no mod buttons");
                    return;
                }
                // Pitch is the gap between the first two rows: rows at Y 40 and 72 give 32.
                var L = new Layout { Game = game, TopAt = At(game[0]), MenuAt = At(menu),
                                     Size = ((MenuControl)menu).a3(), Pitch = At(game[1]).Y - At(game[0]).Y };
                layouts.Add(menu, L);

                foreach (var a in EscapeMenu.Available())
                {
                    // A fresh local on each pass, for the handler below to capture.
                    var b = a;
                    // Each row is made through the menu's own method with the mod's text, and
                    // Arrange later decides where it sits.
                    var btn = (MenuRow)Row.Invoke(menu, new object[] { FreeSlot, b.Text });
                    ((Clickable)btn).c(Clicked);

                    // closes the menu first, then runs what the mod asked for in that mod's scope
                    void Clicked(object sender, ClickArgs e)
                    {
                        // Closing is tried first and a failure is only logged, so the mod's click
                        // still runs.
                        try { ((Closable)menu).z(); }
                        catch (Exception x) { Log.Warn("escape menu: closing: " + x.Message); }
                        try { ModScope.As(b.Mod, b.Click, b.Click); }
                        catch (Exception x)
                        {
                            ModErrors.Report(b.Mod, b.ByWorks ? "its Escape menu action" : "its Escape menu button", x, true);
                        }
                    }

                    var by = ModLoader.Find(b.Mod);
                    // The tooltip is the mod's own text on a line of its own, if any, then "From"
                    // and the mod's name, or its id when the loader does not find the mod.
                    Ui.Tooltip(UiElement.Of(btn), (string.IsNullOrEmpty(b.Tooltip) ? "" : b.Tooltip + "\n")
                                    + "From "
                                    + (by == null ? b.Mod : by.Name));
                    L.Ours.Add(new KeyValuePair<MenuControl, MenuButton>((MenuControl)btn, b));
                }
                Arrange(menu);
            }
            catch (Exception e) { Log.Warn("escape menu: " + e.Message); }
        }

        static void Constructed(MenuScreen __instance)
        {
            // Runs after the other patches on the constructor, because of priority Last.
            try { Arrange(__instance); }
            catch (Exception e) { Log.Warn("escape menu: " + e.Message); }
        }

        /// <summary>Puts every row in its place and makes the menu tall enough for them.</summary>
        static void Arrange(MenuScreen menu)
        {
            // Menus that Built never recorded, such as ones without exactly six rows, are left
            // alone.
            if (!layouts.TryGetValue(menu, out var L)) return;

            // Rows another mod put on the menu, neither the game's nor ours.
            var ours = L.Ours.Select(p => p.Key).ToList();
            // Any row that is neither one of the game's nor one made in Built counts as another
            // mod's, and these keep their top-to-bottom order.
            var theirs = ((MenuControl)menu).al().Cast<MenuControl>().OfType<MenuRow>().Cast<MenuControl>()
                .Where(r => !L.Game.Contains(r) && !ours.Contains(r)).OrderBy(r => At(r).Y).ToList();

            var n = theirs.Count + ours.Count;
            // With no extra rows, the game's layout is left untouched.
            if (n == 0) return;

            var order = new List<MenuControl>();
            // Index i is the GameButton with that value, which holds because the game rows were
            // sorted by Y and counted as six.
            for (int i = 0; i < L.Game.Count; i++)
            {
                var after = (EscapeMenu.GameButton)i;
                order.Add(L.Game[i]);
                order.AddRange(L.Ours.Where(p => p.Value.After == (int)after && !p.Value.ByWorks)
                                     .Select(p => p.Key));
                if (after == EscapeMenu.GameButton.Options)
                {
                    order.AddRange(theirs);
                    // Mod actions come after other mods' rows, so all of them sit directly under
                    // Options and above Quit.
                    order.AddRange(L.Ours.Where(p => p.Value.ByWorks).Select(p => p.Key));
                }
            }

            // Each row keeps its X and is placed one pitch below the previous row, starting at the
            // first game row's original Y.
            for (int i = 0; i < order.Count; i++)
                Put(order[i], new Point(At(order[i]).X, L.TopAt.Y + i * L.Pitch));

            // Every row beyond the seventh makes the menu one row's pitch taller.
            int was = UnderrailDropdownScroll.H(L.Size);
            int NEW = was + System.Math.Max(0, order.Count - 7) * L.Pitch;
            // For example, nine rows with pitch 32 over a height of 300 give 300 + 2 × 32 = 364,
            // and a tile of 24 adds 20 for 384. In the even case, 365 would become 366. The width
            // always stays the original, and the menu moves up by half the growth, 42 for growth
            // 84.
            if (NEW != was)
            {
                var display = DisplayOptions.a();
                // A missing field or a tile of 0 skips tile rounding.
                int TILE = TileField == null ? 0 : (int)TileField.GetValue(display);

                // rounded up to an even height in one display mode, otherwise to a whole tile
                if (display.c()) NEW += NEW % 2;
                else if (TILE > 0) NEW += (TILE - NEW % TILE) % TILE;
            }

            ((MenuControl)menu).d(new ControlSize(UnderrailDropdownScroll.W(L.Size), NEW));

            // and the menu kept centred on where it was
            Put(menu, new Point(L.MenuAt.X, L.MenuAt.Y - (NEW - was) / 2));

            // This note is logged on every Arrange that finds such rows.
            if (theirs.Count > 0)
                Log.Write("escape menu: " + theirs.Count + " row(s) another mod added kept after Options");
        }

        /// <summary>
        /// The per-menu record from Built: the game rows top to bottom, the original positions of
        /// the first row and of the menu, the original size and pitch, and each mod row with its
        /// MenuButton in Available order.
        /// </summary>
        sealed class Layout
        {
            public List<MenuControl> Game;
            public Point TopAt, MenuAt;
            public ControlSize Size;
            public int Pitch;
            public List<KeyValuePair<MenuControl, MenuButton>> Ours
                = new List<KeyValuePair<MenuControl, MenuButton>>();
        }

        internal static void Install(Harmony harmony)
        {
            // The parameterless a is patched as the method that builds the rows; without it or
            // without Row, no patch is installed at all.
            var built = typeof(MenuScreen).GetMethod("a", Any, null, Type.EmptyTypes, null);
            if (built == null || Row == null)
            {
                Log.Write("escape menu: its rows weren't found: no mod buttons");
                return;
            }
            // After the rows are built, and after the menu is constructed.
            harmony.Patch(built, postfix: new HarmonyMethod(
                typeof(EscapeMenuHooks).GetMethod("Built", BindingFlags.NonPublic | BindingFlags.Static)));

            var add = new HarmonyMethod(typeof(EscapeMenuHooks).GetMethod("Constructed",
                BindingFlags.NonPublic | BindingFlags.Static));
            // Last, so this postfix sees the rows other mods' constructor postfixes have added.
            add.priority = Priority.Last;
            // Every constructor, public or not, is patched, so whichever one builds the menu leads
            // to Arrange.
            foreach (var c in typeof(MenuScreen).GetConstructors(Any))
                harmony.Patch(c, postfix: add);
        }
    }
}
