/*
 * Gives mods a page that takes over the main menu's button column for a while, and map markers
 * kept per mod in save data. A MainMenuPage collects entries through AddButton; Open swaps the
 * column's buttons for new ones built from a copy of those entries plus Back, then resizes the
 * panel. Close undoes this from the saved size, position and button lists. Only one page is
 * Current at a time, and Tick closes it once the screen is no longer the menu it opened on.
 * Markers stores each marker as a dictionary in a list under one save-data key, rewrites the whole
 * list on every Add or Remove, and then raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using System.Globalization;
using UnderRailWorks.Internal;
using MainMenuScreen = a8k;
using UnderrailContainer = euz;
using Button = zt;
using Dimensions = esj;

namespace UnderRailWorks
{
    /// <summary>
    /// Argument handed to Opened and Closed handlers; only this assembly can create one or set
    /// Page.
    /// </summary>
    public sealed class MenuPageChange
    {
        internal MenuPageChange() { }
        public MainMenuPage Page { get; internal set; }
    }

    // A page of its own, opened from the main menu: a mod's buttons, then Back to the menu.
    public sealed class MainMenuPage
    {
        /// <summary>
        /// Owner name given to the page's hooks and to MakeButton for every button except Back.
        /// </summary>
        internal readonly string Mod;

        public string Text { get; private set; }

        readonly List<Entry> entries = new List<Entry>();
        
        /// <summary>
        /// The one page whose buttons are in the menu now. Open closes any other page first, and
        /// Close clears this field.
        /// </summary>
        internal static MainMenuPage Current;
        /// <summary>
        /// The screen Open took over; Tick compares it with the current screen to notice when the
        /// menu is gone.
        /// </summary>
        internal MainMenuScreen menu;
        UnderrailContainer panel;

        // the buttons put away for the page, and the page's own
        List<Button> hidden;
        List<Button> shown;
        /// <summary>
        /// The panel's size and location from before Open, which Close restores.
        /// </summary>
        Dimensions panelSize;
        object panelAt;

        internal MainMenuPage(string mod, string text) { Mod = mod; Text = text; }

        public void AddButton(string text, Action onClick)
        {
            lock (entries)
            {
                // An entry with the same text is replaced, and the new one moves to the end of the
                // order. The lock keeps Open's copy from seeing a half-changed list.
                entries.RemoveAll(e => e.Text == text);

                entries.Add(new Entry { Text = text, Click = onClick });
            }
        }

        /// <summary>
        /// True only while this page is Current and the screen it opened on is still showing.
        /// </summary>
        public bool IsOpen => Current == this && menu != null && UiPopups.Screen() == menu;

        Hook<Action<MenuPageChange>> opened;
        /// <summary>
        /// Created on first access, so Open and Close never create a hook themselves; they only run
        /// one that a caller already made.
        /// </summary>
        public Hook<Action<MenuPageChange>> Opened => opened
            ?? (opened = new Hook<Action<MenuPageChange>>("MainMenuPage.Opened (" + Text + ")", Mod, true));

        Hook<Action<MenuPageChange>> closed;
        public Hook<Action<MenuPageChange>> Closed => closed
            ?? (closed = new Hook<Action<MenuPageChange>>("MainMenuPage.Closed (" + Text + ")", Mod, true));

        // Opens it: hides the menu's own visible buttons and shows the page's buttons in
        // their place, Back last.
        public void Open()
        {
            // Does nothing unless the main menu is the current screen.
            var m = UiPopups.Screen() as MainMenuScreen;

            if (m == null)
            {
                return;
            }

            if (Current != null && Current != this)
            {
                Current.Close();
            }

            // A page that is already open is not rebuilt.
            if (Current == this)
            {
                return;
            }

            if (!MainMenu.Column(m, out var column, out var buttons))
            {
                Log.Write("main menu: the menu's buttons weren't found; page " + Text + " not opened");

                return;
            }

            List<Entry> all;

            lock (entries)
            {
                // Works on a copy, so buttons added while the page is open appear only on the next
                // Open.
                all = entries.ToList();
            }

            menu = m;
            panel = column;
            panelSize = column.a3();
            panelAt = UnderrailDropdownScroll.LocationOf(column);

            // Only buttons that pass aw() are saved, so Close re-shows exactly those.
            hidden = buttons.Where(b => ((UnderrailContainer)b).aw()).ToList();

            var at = buttons.Select(b => UnderrailDropdownScroll.Y(UnderrailDropdownScroll.LocationOf(b))).ToList();
            // Spacing is taken from the first two buttons: at y 100 and 140 it is 40. With a
            // single button, it is one and a half times that button's height.
            var step = at.Count > 1 ? at[1] - at[0] : UnderrailDropdownScroll.H(((UnderrailContainer)buttons[0]).a3()) * 3 / 2;
            // The last button is the template for the new buttons and gives their x position.
            var one = buttons[buttons.Count - 1];

            foreach (var b in hidden)
            {
                ((UnderrailContainer)b).o(false);
            }

            shown = new List<Button>();
            var y = at[0];
            var n = 0;

            foreach (var e in all.Concat(new[] { new Entry { Text = "Back", Click = Close } }))
            {
                var click = e.Click;
                // True only for the appended Back entry, because n reaches all.Count only there.
                var back = n == all.Count;

                var b = MainMenu.MakeButton(m, one, e.Text, back ? "UnderRailWorks" : Mod, click);

                column.aox((UnderrailContainer)b);
                UnderrailDropdownScroll.Move(b, UnderrailDropdownScroll.X(UnderrailDropdownScroll.LocationOf(one)), y);

                shown.Add(b);
                y += step;
                n++;
            }

            // With fewer buttons than the menu had, the panel shrinks from the top, its
            // bottom edge kept where it was.
            var top = at[at.Count - 1];
            var bottom = y - step;
            // Example: menu buttons at 100, 140 and 180, and one entry plus Back placed at 100 and
            // 140. Then top is 180, bottom is 140 and grow is 40, so the panel loses 40 in height
            // and moves down 40.
            var grow = Math.Max(0, top - bottom);

            if (grow > 0)
            {
                column.d(new Dimensions(UnderrailDropdownScroll.W(panelSize), UnderrailDropdownScroll.H(panelSize) - grow));
                UnderrailDropdownScroll.Move(column, UnderrailDropdownScroll.X(panelAt), UnderrailDropdownScroll.Y(panelAt) + grow);
            }

            // Set only after the buttons are built, so a failed Column check leaves no page
            // Current.
            Current = this;
            Log.Write("main menu: page " + Text + " (" + Mod + ")");

            if (opened != null && opened.Any)
            {
                var e = new MenuPageChange { Page = this };
                opened.Run(h => h(e));
            }
        }

        public void Close()
        {
            if (Current != this)
            {
                return;
            }

            // Cleared first, so a second Close from a handler or from Tick returns at once.
            Current = null;

            // Errors while restoring are only logged. State is still cleared and Closed still
            // runs.
            try
            {
                // Tick clears menu before calling Close, so a menu that is already gone is left
                // untouched.
                if (menu != null && panel != null)
                {
                    foreach (var b in shown ?? new List<Button>())
                    {
                        UnderrailDropdownScroll.Remove(panel, b);
                    }

                    foreach (var b in hidden ?? new List<Button>())
                    {
                        ((UnderrailContainer)b).o(true);
                    }

                    panel.d(panelSize);
                    UnderrailDropdownScroll.Move(panel, UnderrailDropdownScroll.X(panelAt), UnderrailDropdownScroll.Y(panelAt));
                }
            }

            catch (Exception e)
            {
                Log.Warn("main menu: closing page " + Text + ": " + e.Message);
            }

            menu = null;
            panel = null;
            hidden = null;
            shown = null;

            if (closed != null && closed.Any)
            {
                var e = new MenuPageChange { Page = this };
                closed.Run(h => h(e));
            }
        }

        // Whenever the menu goes away entirely - to the game, or to another menu - the page goes with it.
        internal static void Tick()
        {
            var p = Current;

            if (p != null && UiPopups.Screen() != p.menu)
            {
                // Clearing menu makes Close skip restoring the panel of a screen that is no longer
                // shown.
                p.menu = null;
                p.Close();
            }
        }

        sealed class Entry { public string Text; public Action Click; }
    }

    /// <summary>
    /// Built only by Read from save data.
    /// </summary>
    public sealed class MapMarker
    {
        internal MapMarker() { }
        public string Mod { get; internal set; }
        public string Id { get; internal set; }
        public string Zone { get; internal set; }
        public string Area { get; internal set; }
        public int X { get; internal set; }
        public int Y { get; internal set; }
        public string Label { get; internal set; }
        public Color Color { get; internal set; }
    }

    /// <summary>
    /// Mod and Id are null when the event comes from the parameterless Raise.
    /// </summary>
    public sealed class MarkerChange
    {
        internal MarkerChange() { }
        public string Mod { get; internal set; }
        public string Id { get; internal set; }
        public bool Removed { get; internal set; }
    }

    // Map markers of a mod's own, kept in its save data. Changed is raised on every change.
    public static class Markers
    {
        public static readonly Hook<Action<MarkerChange>> Changed = new Hook<Action<MarkerChange>>("Markers.Changed");

        /// <summary>
        /// Every mod's markers sit under this key in that mod's own save data.
        /// </summary>
        const string Key = "works_markers";

        // Adds a marker of a mod's own, or replaces one of the same mod and id. A marker
        // is a place: a zone, an area, in the zone's coordinates.
        public static void Add(WorksMod mod, string id, string zone, string area, int x, int y, string label, Color? color = null)
        {
            var all = Raw(mod);

            // Raw returns only this mod's list, so ids need to be unique only within one mod.
            all.RemoveAll(o => Field(o, "id") == id);

            // Without a color, the marker gets the default that Read also uses; alpha is 255.
            var c = color.HasValue ? color.Value : new Color(110, 190, 255);

            all.Add(new Dictionary<string, object>
            {
                { "id", id }, { "zone", zone }, { "area", area },
                { "x", x }, { "y", y }, { "label", label },
                { "color", c.R + "," + c.G + "," + c.B + "," + c.A }
            });

            // The whole list is written back. Stored entries that were not dictionaries are
            // dropped here.
            SaveData.Of(mod).SetOwn(Key, all.Cast<object>().ToList());

            Raise(mod.Id, id, false);
        }

        public static void Remove(WorksMod mod, string id)
        {
            var all = Raw(mod);

            // If no marker has the id, nothing is written and no event is raised.
            if (all.RemoveAll(o => Field(o, "id") == id) == 0)
            {
                return;
            }

            SaveData.Of(mod).SetOwn(Key, all.Cast<object>().ToList());

            Raise(mod.Id, id, true);
        }

        public static IList<MapMarker> Of(WorksMod mod)
        {
            // Entries that Read cannot parse are skipped rather than failing the whole list.
            return Raw(mod).Select(o => Read(mod.Id, o)).Where(m => m != null).ToList();
        }

        // Every marker of every loaded mod.
        public static IList<MapMarker> All => ModLoader.Mods.Where(m => m.Loaded && m.Instance != null).SelectMany(m => Of(m.Instance)).ToList();

        // The ones on the map you're looking at.
        public static IList<MapMarker> Here
        {
            get
            {
                var zone = World.ZoneId;
                var player = World.Player;
                var area = player == null || player.Area == null ? null : player.Area.Name;

                // Zones match without regard to case. A marker with no area shows anywhere in its
                // zone; with no player, only such markers match.
                return All.Where(m => string.Equals(m.Zone, zone, StringComparison.OrdinalIgnoreCase)
                    && (m.Area == null || string.Equals(m.Area, area, StringComparison.OrdinalIgnoreCase))).ToList();
            }
        }

        /// <summary>
        /// A change with no mod or id, for when no single marker can be named.
        /// </summary>
        internal static void Raise() { Raise(null, null, false); }

        static void Raise(string mod, string id, bool removed)
        {
            if (Changed.Any)
            {
                var e = new MarkerChange { Mod = mod, Id = id, Removed = removed };
                Changed.Run(h => h(e));
            }
        }

        static List<Dictionary<string, object>> Raw(WorksMod mod)
        {
            // A missing key or a value that is not a sequence gives an empty list; items that are
            // not dictionaries are dropped.
            return (SaveData.Of(mod).Get<object>(Key, null) as System.Collections.IEnumerable)
                ?.OfType<Dictionary<string, object>>().ToList() ?? new List<Dictionary<string, object>>();
        }

        static string Field(Dictionary<string, object> o, string k)
        {
            object v;

            // Null for a missing or null value; other values are turned to text with invariant
            // culture.
            return o.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }

        static MapMarker Read(string mod, Dictionary<string, object> o)
        {
            try
            {
                // Accepts "colour" as well as "color"; three parts give alpha 255.
                var c = (Field(o, "color") ?? Field(o, "colour") ?? "110,190,255").Split(',').Select(int.Parse).ToArray();

                return new MapMarker
                {
                    Mod = mod, Id = Field(o, "id"), Zone = Field(o, "zone"), Area = Field(o, "area"),
                    X = Convert.ToInt32(o["x"]), Y = Convert.ToInt32(o["y"]),
                    Label = Field(o, "label"),
                    Color = new Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 255)
                };
            }
            catch
            {
                // Any parse failure returns null, and Of then leaves the entry out.
                return null;
            }
        }
    }
}
