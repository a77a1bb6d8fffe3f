/*
 * Registers mods' main-menu buttons and pages and fits them into the game's own button column.
 * Registrations go into two locked lists, entries and pages. Each time the menu is built, Built
 * takes a snapshot of entries and drops buttons whose condition fails. It makes each remaining one
 * as a copy of the game's bottom button through MakeButton and slots it under its chosen game
 * button, pushing the later game buttons down. The game's fields and methods are found by
 * reflection once, when the class is first used, and any that are not found are skipped rather
 * than thrown over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// The game's main menu, and the buttons mods add to it: made in the look of the
    /// game's own buttons and placed among them.
    ///
    /// <code>MainMenu.AddButton(mod, "Character editor", open);</code>
    /// </summary>
    public static class MainMenu
    {
        /// <summary>Every field a type declares itself, public or not.</summary>
        private const BindingFlags Fields = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Replaces the game's main menu backgrounds (the <c>concept\</c> assets whose
        /// folder ends in "mm") with a file this mod loads.
        /// </summary>
        public static void SetBackground(WorksMod mod, string file)
        {
            foreach (string name in AssetStore.GameNames())
            {
                if (name.StartsWith(@"concept\", StringComparison.OrdinalIgnoreCase)
                    && name.Split('\\').Length == 3
                    && name.Split('\\')[1].EndsWith("mm", StringComparison.OrdinalIgnoreCase))
                    Assets.Replace(mod, name, file);
            }
        }

        /// <summary>
        /// Adds a button to the main menu, after Credits, among the buttons Works
        /// adds for mods.
        /// </summary>
        public static void AddButton(WorksMod mod, string text, Action onClick)
        {
            // Buttons added this way are kind ByWorks. Built places all of them after Works' own
            // button, which is also under Credits.
            Add(mod, text, onClick, GameButton.Credits, byWorks: true);
        }

        /// <summary>Which buttons are the game's - where one of another mod's puts itself.</summary>
        public enum GameButton { NewGame, Resume, LoadGame, Options, Credits, Exit }

        /// <summary>
        /// Adds a button to the main menu, right below the game's button given. Buttons
        /// under the same game button keep the order they were added in; the game's
        /// buttons below are moved down to make room.
        ///
        /// Whether it is shown is checked each time the menu is built. Leave the
        /// condition out, and it's always there.
        /// </summary>
        /// <param name="after">What goes directly above it.</param>
        /// <param name="availableWhen">When it can be shown. Optional.</param>
        public static MenuButton AddButton(WorksMod mod, string text, Action onClick, GameButton after,
            string tooltip = null, Func<bool> availableWhen = null)
        {
            // The enum value becomes an index into the game's buttons sorted top to bottom, so
            // Credits (4) is the fifth button from the top.
            return Add(mod, text, onClick, after, false, tooltip, availableWhen);
        }

        /// <summary>Registers a button, replacing an earlier one with the same mod, text and kind.</summary>
        private static MenuButton Add(WorksMod mod, string text, Action onClick, GameButton after, bool byWorks,
            string tooltip = null, Func<bool> when = null)
        {
            // Only the mod is checked; a null text or onClick is stored as given.
            if (mod == null) throw new ArgumentNullException("mod");

            MenuButton button = new MenuButton { Mod = mod.Id, Text = text, Tooltip = tooltip, Click = onClick,
                When = when, After = (int)after, ByWorks = byWorks };
            lock (entries)
            {
                // Added again (filling in the same form) - one that's there already.
                entries.RemoveAll(e => e.Mod == mod.Id && e.Text == text && e.ByWorks == byWorks);
                // Order is taken after the removal, so it equals the button's index in entries
                // when it is added.
                button.Order = entries.Count;
                entries.Add(button);
            }
            return button;
        }

        /// <summary>
        /// A page of the main menu's own, opened by a main-menu button with the same
        /// text. The same mod and text give the same page.
        /// </summary>
        public static MainMenuPage AddPage(WorksMod mod, string text)
        {
            if (mod == null) throw new ArgumentNullException("mod");

            MainMenuPage page;
            lock (pages)
            {
                // The same page again (another call) - one that's there already.
                page = pages.FirstOrDefault(x => x.Mod == mod.Id && x.Text == text);
                // Pages are matched on mod id and text with ordinal equality, so "Maps" and "maps"
                // make two pages.
                if (page == null)
                    pages.Add(page = new MainMenuPage(mod.Id, text));
            }
            // Runs on every call, including when the page already existed; the duplicate rule in
            // Add then keeps a single button for the page.
            AddButton(mod, text, page.Open);
            return page;
        }

        /// <summary>Whether the main menu is the screen shown.</summary>
        public static bool IsShowing { get { return UiPopups.Screen() is a8k; } }

        /// <summary>Which of your pages is open (null when none is - only ever one).</summary>
        public static MainMenuPage OpenPage { get { return MainMenuPage.Current; } }

        /// <summary>When the game's main menu or one of ours is built - the buttons are there now.</summary>
        public static readonly Hook<Action<MainMenuBuilt>> Created = new Hook<Action<MainMenuBuilt>>("MainMenu.Created");

        /// <summary>A mod's gone - its main menu buttons go with it.</summary>
        internal static void Forget(String mod)
        {
            // Both lists are matched with ordinal string equality here, and a page of the mod that
            // is open is closed as well.
            lock (entries) { entries.RemoveAll(e => e.Mod == mod); }
            lock (pages) { pages.RemoveAll(p => p.Mod == mod); }
            MainMenuPage page = MainMenuPage.Current;
            if (page != null && page.Mod == mod) page.Close();
        }

        /// <summary>Whether a mod has any main menu button.</summary>
        internal static bool HasButtons(String mod)
        {
            // Unlike Forget, this comparison ignores case.
            lock (entries) { return entries.Any(e => String.Equals(e.Mod, mod, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>
        /// Builds the main menu again, for a mod switched on or off while the menu is
        /// showing. False when the main menu isn't shown.
        /// </summary>
        internal static bool Rebuild()
        {
            a8k ui = UiPopups.Screen() as a8k;
            // Controller is null if a8k has no azl field; the menu then counts as not shown.
            azl controller = ui == null || Controller == null ? null : Controller.GetValue(ui) as azl;
            if (controller == null) return false;
            // AssetStore.Apply runs before the new a8k is made, so whatever it applies is in place
            // when that screen is built.
            AssetStore.Apply();
            // The new a8k reuses the controller of the one showing now, and bjn.b().aav is given
            // it.
            bjn.b().aav(new a8k(controller));
            Log.Write("main menu: built again (mods that change it were switched)");
            return true;
        }

        /// <summary>Shows or hides the column of the main menu's buttons.</summary>
        internal static void ShowButtons(bool visible)
        {
            a8k menu = UiPopups.Screen() as a8k;
            if (menu == null) return;
            // Takes the first zt field of a8k that holds a value, in reflection order, and works
            // on what its ag() returns.
            zt game = typeof(a8k).GetFields(Fields).Where(f => f.FieldType == typeof(zt))
                .Select(f => f.GetValue(menu) as zt).FirstOrDefault(b => b != null);
            euz panel = game == null ? null : game.ag();
            if (panel != null) panel.o(visible);
        }

        /// <summary>The game main menu's controller field.</summary>
        private static readonly FieldInfo Controller = typeof(a8k).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(f => f.FieldType == typeof(azl));

        /// <summary>The game's a8k.a(button) - where its style comes from, if it's there.</summary>
        private static readonly MethodInfo Style = typeof(a8k).GetMethod("a",
            BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(zt) }, null);

        /// <summary>The button fields b, c and h, copied from the game's button.</summary>
        private static readonly FieldInfo[] Colours = new[] { "b", "c", "h" }
            .Select(n => typeof(zt).GetField(n, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            .Where(f => f != null).ToArray();

        /// <summary>The buttons' vertical alignment, if the game has one.</summary>
        private static readonly PropertyInfo Alignment = typeof(zt).GetProperty("VerticalAlignment");

        /// <summary>
        /// A button with the look of the game's button it's made a copy of; a click
        /// runs as the mod, and what it throws is reported, not passed on.
        /// </summary>
        internal static zt MakeButton(a8k menu, zt like, string text, string mod, Action click)
        {
            zt b = new zt();
            // Style runs first, so the values copied from like on the next lines override whatever
            // it set on b.
            if (Style != null) Style.Invoke(menu, new object[] { b });
            // Colours holds only the fields b, c and h that exist on zt, so a missing one is
            // simply not copied.
            foreach (FieldInfo f in Colours) f.SetValue(b, f.GetValue(like));
            b.a(like.ab());
            if (Alignment != null) Alignment.SetValue(b, Alignment.GetValue(like, null), null);
            b.g(text);
            b.d(like.a3());
            e4z.j(b);
            // The handler passes click to ModScope.As as the mod. An exception it throws is handed
            // to ModErrors.Report rather than reaching the game's input handling.
            b.c(delegate(object s, b25 a)
            {
                try { ModScope.As(mod, click, click); }
                catch (Exception x) { ModErrors.Report(mod, "a main menu button", x, true); }
            });
            return b;
        }

        /// <summary>The panel the game's main menu buttons are on, and its buttons.</summary>
        internal static bool Column(a8k menu, out euz panel, out System.Collections.Generic.List<zt> buttons)
        {
            panel = null; buttons = null;
            // Finds the column the same way ShowButtons does: the ag() of the first zt field on
            // the menu that holds a value.
            zt game = typeof(a8k).GetFields(Fields).Where(f => f.FieldType == typeof(zt))
                .Select(f => f.GetValue(menu) as zt).FirstOrDefault(b => b != null);
            if (game == null || game.ag() == null) return false;
            panel = game.ag();
            // Its buttons, top to bottom.
            buttons = panel.al().Cast<euz>().OfType<zt>()
                .OrderBy(b => UnderrailDropdownScroll.Y(UnderrailDropdownScroll.LocationOf(b))).ToList();
            return buttons.Count > 0;
        }

        /// <summary>Adds Works' version to the game's version line on the menu.</summary>
        internal static void ShowVersion(a8k menu)
        {
            // With no dm9.d value there is nothing to match the line against, and the method
            // returns without logging.
            string go = dm9.d == null ? null : dm9.d.ToString();
            if (go == null) return;
            // The label is found by its text ending in ": " followed by that value. The first
            // match wins, in the depth-first order Labels yields.
            avo label = Labels(menu).FirstOrDefault(l => l.ai() != null && l.ai().EndsWith(": " + go, StringComparison.Ordinal));
            if (label == null) { Log.Write("main menu: the game's version line wasn't found; Works' version not added"); return; }
            label.g(label.ai() + " / UnderRailWorks " + FixVersion.Shown);
        }

        /// <summary>Every label on the menu, whatever's above which.</summary>
        private static IEnumerable<avo> Labels(euz control)
        {
            // Recursive depth first: a label comes before any labels nested inside it, and
            // siblings follow in al() order.
            foreach (euz child in control.al())
            {
                avo label = child as avo;
                if (label != null) yield return label;
                foreach (avo inner in Labels(child)) yield return inner;
            }
        }

        /// <summary>The buttons mods have added, in the order added.</summary>
        private static readonly List<MenuButton> entries = new List<MenuButton>();

        /// <summary>The pages mods have added.</summary>
        private static readonly List<MainMenuPage> pages = new List<MainMenuPage>();

        /// <summary>Is called when the game's main menu or one of its own pages has been built.</summary>
        internal static void Built(a8k menu)
        {
            // A page that's open is closed when the main menu's built.
            MainMenuPage open = MainMenuPage.Current;
            // menu is cleared before Close is called on the open page.
            if (open != null) { open.menu = null; open.Close(); }
            Session.StartAs = null;
            Session.CreationOnly = false;

            List<MenuButton> mine;
            // The list is copied under the lock, so availability conditions and the layout below
            // run without holding it.
            lock (entries) { mine = entries.ToList(); }
            // A button whose condition says no isn't shown at all.
            List<MenuButton> asked = mine.Where(e => !e.IsAvailable("its main menu button's condition")).ToList();
            if (asked.Count > 0)
            {
                mine = mine.Except(asked).ToList();
                Log.Write("main menu: not shown (availableWhen false): " + String.Join(", ", asked.Select(e => e.Mod + "/" + e.Text).ToArray()));
            }
            // Works' own button, after Credits: behind the mods' own buttons, ahead of those Works adds for mods.
            MenuButton own = new MenuButton { Mod = "UnderRailWorks", Text = ModProblems.ButtonText(), Click = ModManager.Open, After = (int)GameButton.Credits, ByWorks = true };
            // Final order: mods' own buttons in the order added, then Works' button, then the
            // ByWorks buttons in the order added. Within one game button they stack in this order.
            List<MenuButton> all = mine.Where(e => !e.ByWorks).Concat(new[] { own }).Concat(mine.Where(e => e.ByWorks)).ToList();
            try
            {
                // The game's buttons, top to bottom.
                List<zt> buttons = typeof(a8k)
                    .GetFields(Fields)
                    .Where(f => f.FieldType == typeof(zt))
                    .Select(f => (zt)f.GetValue(menu))
                    .Where(b => b != null)
                    .OrderBy(b => UnderrailDropdownScroll.Y(UnderrailDropdownScroll.LocationOf(b))).ToList();
                // At least two buttons are needed to measure the spacing of the bottom pair.
                if (buttons.Count < 2) { Log.Write("main menu: its buttons weren't found; mods' buttons not added"); return; }
                // Any count other than six is still laid out, since After is only an index into
                // the sorted list.
                if (buttons.Count != 6) Log.Write("main menu: " + buttons.Count + " buttons, not the game's six: mods' buttons placed by position");
                // The buttons' column.
                euz panel = buttons[0].ag();
                if (panel == null) return;
                List<int> ys = buttons.Select(b => UnderrailDropdownScroll.Y(UnderrailDropdownScroll.LocationOf(b))).ToList();

                // Added buttons are spaced like the game's bottom two; when they'd
                // need more room than there is above the column, they're packed closer.
                int gap = ys[ys.Count - 1] - ys[ys.Count - 2];
                int step = gap;
                int avail = UnderrailDropdownScroll.Y(UnderrailDropdownScroll.LocationOf(panel));
                // Example: the column's Y (avail) is 100 and there are 4 added buttons: 4 × 40 =
                // 160 > 100. The step becomes max(button height + 1, 25), so with 30-high buttons,
                // 31. Gap is still used for the first button under each game button.
                if (all.Count * step > avail) step = Math.Max(UnderrailDropdownScroll.H(buttons[0].a3()) + 1, avail / Math.Max(1, all.Count));

                int offset = 0;
                for (int i = 0; i < buttons.Count; i++)
                {
                    UnderrailDropdownScroll.Move(buttons[i], 0, ys[i] + offset);
                    // An After past the last index is clamped. With three game buttons, one set
                    // after Credits (4) goes under the third.
                    List<MenuButton> under = all.Where(e => Math.Min(e.After, buttons.Count - 1) == i).ToList();
                    // The first added button sits one gap below its game button, which is where
                    // the next game button stood before it moved.
                    int y = ys[i] + offset + gap;
                    foreach (MenuButton entry in under)
                    {
                        zt made = MainMenu.MakeButton(menu, buttons[buttons.Count - 1], entry.Text, entry.Mod, entry.Click);
                        panel.aox(made);
                        // Works' own button gets no tooltip here; it is given to ModProblems
                        // instead.
                        if (entry == own) { ModProblems.Button = made; ModProblems.Changed(); }
                        else
                        {
                            ModInfo from = ModLoader.Find(entry.Mod);
                            // The tooltip ends with "From " and the mod's name, or its id when
                            // ModLoader has no such mod; any given tooltip comes first on its own
                            // line.
                            Ui.Tooltip(UiElement.Of(made), (String.IsNullOrEmpty(entry.Tooltip) ? String.Empty : entry.Tooltip + "\n") + "From " + (from == null ? entry.Mod : from.Name));
                        }
                        UnderrailDropdownScroll.Move(made, 0, y);
                        y += step;
                    }
                    // Example: three buttons under Credits at 260 with step 40 land at 300, 340
                    // and 380, and offset becomes 120. Exit then moves from 300 to 420.
                    offset += under.Count * step;
                }
                // The column grows by what was added, and moves up by as much.
                int moved = offset;
                object old = UnderrailDropdownScroll.LocationOf(panel);
                panel.d(new esj(UnderrailDropdownScroll.W(panel.a3()), UnderrailDropdownScroll.H(panel.a3()) + moved));
                // The column grows by the added height and moves up by the same amount. Its top is
                // held at 0, so if the move is cut short there, the column extends further down
                // instead.
                UnderrailDropdownScroll.Move(panel, UnderrailDropdownScroll.X(old), Math.Max(0, UnderrailDropdownScroll.Y(old) - moved));
            }
            catch (Exception x) { Log.Warn("main menu: mods' buttons: " + x); }
        }
    }
}
