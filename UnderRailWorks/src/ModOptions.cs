/*
 * Holds the settings rows each mod registers, keyed by mod id without regard to case, and lays out
 * the options dialog's mod tab from them. ListView builds one foldable Section per loaded mod that
 * has rows. Each row's builder runs into its own SettingsPage, and every built page is recorded in
 * a Tab tied to that dialog object. While the dialog is current, Tick passes edited keys to each
 * mod's callback and re-applies page rules. Value and SetValue read and write through the pages on
 * screen, and Save runs each page's save and Changed callback when the dialog is accepted. Section
 * open and closed state lives in static sets, so it carries over from one opening to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// The mod tab of the options dialog: the rows each mod registered for its
    /// settings, the pages built from them while the tab is shown, and which
    /// sections are open. The actual page layout and controls are underrail.dll's.
    /// </summary>
    internal static class ModOptions
    {
        /// <summary>
        /// One registration. It holds the page builder, the callback run after an accepted save
        /// that applied or touched something, and the per-key edit callback. Config marks rows that
        /// are placed first and whose failures go only to the log, not to ModErrors.
        /// </summary>
        private sealed class Entry
        {
            public Action<SettingsPage> Build;
            public Action Changed;
            public Action<string, SettingsEdit> Edited;
            public bool Config;
        }

        /// <summary>
        /// A page actually built for one Entry on a shown tab. Mod is what edits and value lookups
        /// are routed by.
        /// </summary>
        private sealed class Built
        {
            public string Mod;
            public Entry Entry;
            public SettingsPage Page;
        }

        /// <summary>Per mod, its registered rows.</summary>
        private static readonly Dictionary<string, List<Entry>> Pages =
            new Dictionary<string, List<Entry>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The state of one showing of the mod tab: the page control ListView was given, every
        /// built page in build order, and the mods that got a section.
        /// </summary>
        private sealed class Tab
        {
            public cvh Page;
            public List<Built> Pages = new List<Built>();
            public List<ModInfo> WithSettings = new List<ModInfo>();
        }

        /// <summary>
        /// Keyed weakly by the dialog object, so a dropped dialog's tab data can be collected
        /// without being removed here. ListView replaces the entry when the same dialog is laid out
        /// again.
        /// </summary>
        private static readonly ConditionalWeakTable<t1, Tab> Tabs =
            new ConditionalWeakTable<t1, Tab>();

        /// <summary>The tab <see cref="Tick"/> found shown last, to know it was entered.</summary>
        private static Tab ticked;

        /// <summary>Drops a mod's rows, so its settings no longer show.</summary>
        internal static void Forget(string mod)
        {
            Pages.Remove(mod);
        }

        /// <summary>
        /// A mod whose row list is empty counts as having no page, the same as one that never
        /// registered.
        /// </summary>
        internal static bool HasPage(string mod)
        {
            List<Entry> rows;
            return Pages.TryGetValue(mod, out rows) && rows.Count > 0;
        }

        /// <summary>
        /// Each call adds a row and never replaces an earlier one, so registering twice for one mod
        /// shows two pages. Example: own A, config C1, own B, config C2 gives C1, C2, A, B, because
        /// each config row is inserted after the config rows counted so far.
        /// </summary>
        internal static void Register(
            string mod, Action<SettingsPage> build, Action changed,
            Action<string, SettingsEdit> edited, bool config)
        {
            List<Entry> rows;
            if (!Pages.TryGetValue(mod, out rows))
                Pages[mod] = rows = new List<Entry>();
            Entry entry = new Entry { Build = build, Changed = changed, Edited = edited, Config = config };
            // Config rows stand above the mod's own rows; each kind keeps
            // its registration order.
            if (config)
                rows.Insert(rows.Count(x => x.Config), entry);
            else
                rows.Add(entry);
        }

        /// <summary>The tab now being shown, or none if it isn't the mod tab's.</summary>
        private static Tab Live
        {
            // Null when no options dialog is current, or when ListView never ran for the current
            // one.
            get { t1 options = UiHooks.CurrentOptions; Tab tab; return options != null && Tabs.TryGetValue(options, out tab) ? tab : null; }
        }

        /// <summary>
        /// The value a mod's current tab shows for one of its settings, if it
        /// is on that tab now; otherwise the stored value, or null when the mod
        /// isn't loaded or has no settings.
        /// </summary>
        internal static string Value(string mod, string key)
        {
            Tab tab = Live;
            if (tab != null)
                foreach (Built built in tab.Pages)
                {
                    // Pages are searched in build order, so when a mod has several rows the first
                    // page that knows the key wins. A page returning null just means the key isn't
                    // on it.
                    if (!built.Mod.Equals(mod, StringComparison.OrdinalIgnoreCase)) continue;
                    string shown = built.Page.Value(key);
                    if (shown != null) return shown;
                }
            // Not on screen: the stored value.
            ModInfo info = ModLoader.Find(mod);
            // The stored value is read only for a loaded mod that still has rows. After Forget the
            // mod gets null, even if settings are stored for it.
            if (info != null && info.Loaded && HasPage(info.Id))
                return ModSettings.For(info.Id).Get(key);
            return null;
        }

        /// <summary>
        /// Puts a mod's setting in the control on whichever page is showing it
        /// right now; false when it isn't on the mod's tab now -- the caller
        /// then works with the copy kept for the player.
        /// </summary>
        internal static bool SetValue(string mod, string key, string value)
        {
            Tab tab = Live;
            if (tab == null) return false;
            // Stops at the first of the mod's pages whose SetValue accepts the key, so a key found
            // on two pages is written only to the earlier one.
            foreach (Built built in tab.Pages)
                if (built.Mod.Equals(mod, StringComparison.OrdinalIgnoreCase) &&
                    built.Page.SetValue(key, value))
                    return true;
            return false;
        }

        /// <summary>True for "1", "true" and "on".</summary>
        internal static bool Truthy(string v)
        {
            // Only "1" is compared exactly; the words ignore case. Anything else, including "0",
            // "yes" and null, is false.
            return v != null && (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)
                                 || v.Equals("on", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Does <paramref name="actual"/> (a control's three-state reading,
        /// null = left at its default) meet <paramref name="want"/> (a
        /// predicate's value: null means on, "!x" means not x)?
        /// </summary>
        internal static bool Matches(string actual, string want)
        {
            // Traces: want null needs a truthy actual. If both values parse as invariant numbers
            // they compare as numbers, so "1.0" meets "1". Otherwise want "false" with actual null
            // gives Truthy(null) == false, which is a match, so a control left at its default
            // meets "false". Any other text compares ignoring case, and there a null actual
            // matches nothing. Inversion is applied last: want "!2" with actual "3" is true.
            if (want == null) return Truthy(actual);
            bool invert = want.StartsWith("!");
            if (invert) want = want.Substring(1);
            bool same;
            double a, b;
            if (actual != null && double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out a) &&
                double.TryParse(want, NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                same = a == b;
            else if (want.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                     want.Equals("false", StringComparison.OrdinalIgnoreCase))
                same = Truthy(actual) == want.Equals("true", StringComparison.OrdinalIgnoreCase);
            else
                same = string.Equals(actual, want, StringComparison.OrdinalIgnoreCase);
            return invert ? !same : same;
        }

        /// <summary>
        /// Called every update tick: hands every tab's changed controls to the
        /// mod that built them, and re-reads every page's rules when the tab
        /// was just entered or something was edited.
        /// </summary>
        internal static void Tick()
        {
            // Does nothing unless the current dialog has a mod tab.
            Tab tab = Live;
            if (tab == null) return;

            // The rules are re-read on the first tick a tab is shown, and after
            // any edit.
            bool entered = !ReferenceEquals(ticked, tab);
            // A new layout creates a new Tab object, so showing the tab again counts as entered
            // even when it is the same dialog.
            ticked = tab;

            bool edited = false;
            foreach (Built page in tab.Pages)
            {
                List<string> keys = page.Page.Edited();
                if (keys.Count == 0) continue;
                // Any page with edited keys marks the tick as edited, even when its entry has no
                // Edited callback, so the rules are still re-read.
                edited = true;

                Entry entry = page.Entry;
                if (entry.Edited == null) continue;
                foreach (string key in keys)
                {
                    string k = key;
                    // Each key gets a fresh SettingsEdit and runs under the mod's scope. If one
                    // key's callback throws, it is reported against that mod and the remaining
                    // keys still get their calls.
                    SettingsEdit call = new SettingsEdit(page.Mod);
                    try { ModScope.As(page.Mod, entry.Edited, () => entry.Edited(k, call)); }
                    catch (Exception e) { ModErrors.Report(page.Mod, "OnEdit", e); }
                }
            }
            if (!entered && !edited) return;

            bool changed = false;
            // The |= doesn't short-circuit, so every page applies its rules. The folds are
            // recomputed once, and only if at least one page reports a change.
            foreach (Built page in tab.Pages) changed |= page.Page.ApplyRules();
            if (changed) TabScroll.Refold(tab.Page);
        }

        // ----- What a page draws -----

        internal static readonly Color Bad = new Color(225, 90, 70);
        internal static readonly Color Quiet = new Color(150, 140, 125);

        /// <summary>One line of text on the page, as wide as the page's rows.</summary>
        internal static avo Text(t1 options, cvh page, string text, Color? color = null)
        {
            // The row width is the scroll area's width less the left inset on both sides and 40
            // more: for example, 600 with an inset of 20 gives 520. The label starts white and is
            // recoloured only when a colour is given.
            int width = UnderrailDropdownScroll.W(page.a3()) - 2 * UnderrailOptions.Left(options) - 40;
            avo label = UnderrailOptions.Label(options, width);
            label.a(Colours.White);
            label.g(text);
            if (color.HasValue) Paint(label, color.Value);
            UnderrailOptions.PlaceRow(options, label);
            return label;
        }

        /// <summary>
        /// A paragraph, broken into lines by the page's width, each laid out
        /// like <see cref="Text"/>.
        /// </summary>
        internal static void Paragraph(t1 options, cvh page, string text, Color? color = null)
        {
            // Wrapped at 3/4 of the row width.
            int width = UnderrailDropdownScroll.W(page.a3()) - 2 * UnderrailOptions.Left(options) - 40;
            // With a row width of 520, lines wrap at 390.
            foreach (string line in Ui.Wrap(text, width * 3 / 4))
                Text(options, page, line, color);
        }

        private static readonly PropertyInfo ColorProperty = typeof(avo).GetProperty("Color");

        /// <summary>Recolours a plain label through its Color property.</summary>
        private static void Paint(avo label, Color color)
        {
            ColorProperty.SetValue(label, color, null);
        }

        /// <summary>Moves the cursor down without placing anything.</summary>
        private static void Gap(t1 options, int px)
        {
            // Only the layout's row cursor moves, so the next placed row starts px lower.
            UnderrailOptions.SetRowY(options, UnderrailOptions.RowY(options) + px);
        }

        /// <summary>Space above the first row and under each section.</summary>
        private const int TopMargin = 10;

        internal const string WorksOwner = "UnderRailWorks";

        /// <summary>
        /// Lays out the whole tab in a fixed order. First come a heading with the Works section,
        /// then a separator, the mod heading and note, and the error line. Next is the empty-state
        /// line if there is one, and last one section per mod. The fresh Tab replaces any earlier
        /// one for this dialog, so the next Tick treats the tab as just entered.
        /// </summary>
        internal static void ListView(
            t1 options, cvh page,
            Action<SettingsPage> works,
            Func<string, string> worksRead, Action<string, string> worksWrite,
            Action worksAccepted)
        {
            Tab tab = new Tab { Page = page };
            Tabs.Remove(options);
            Tabs.Add(options, tab);

            Gap(options, TopMargin);

            // A snapshot taken at layout time, ordered by LoadIndex. A mod that registers rows
            // later isn't on the tab until it is laid out again.
            tab.WithSettings = ModLoader.Mods
                .Where(m => m.Loaded && HasPage(m.Id)).OrderBy(m => m.LoadIndex).ToList();

            // Works's own settings head the tab, in their own section.
            UnderrailOptions.HeadingRow(options, "UnderRailWorks " + FixVersion.Shown);
            // The builder runs inside Section, between its gaps, so these rows fall inside the
            // fold.
            if (works != null)
                Section(options, page, "Works settings", null, "works:engine", delegate
                {
                    // Values go through the given read and write delegates instead of ModSettings.
                    SettingsPage pairs = new SettingsPage(options, page, WorksOwner, worksRead, worksWrite) { PercentSliders = true };
                    try { works(pairs); }
                    catch (Exception e) { Log.Warn("options: Works settings rows failed: " + e); }
                    pairs.Finish();
                    // This entry is made here rather than registered, so Works never appears in
                    // Pages or WithSettings. Config = true keeps its save failures in the log
                    // only, and worksAccepted runs after an accepted save.
                    tab.Pages.Add(new Built { Mod = WorksOwner, Entry = new Entry { Changed = worksAccepted, Config = true }, Page = pairs });
                });
            Gap(options, 6);
            UnderrailOptions.SeparatorRow(options);
            UnderrailOptions.HeadingRow(options, "Mod settings");
            Text(options, page, "Switch mods on and off, and change their order, with the main menu's Mods button.", Quiet);

            // Loaded mods that failed this session are named here, not only in the log.
            List<ModInfo> broken = ModLoader.Mods.Where(m => m.Loaded && m.Failures > 0).ToList();
            // For example: "Errors this session: A (2), B (1); see UnderRailWorks.log".
            if (broken.Count > 0)
                Text(options, page, "Errors this session: " +
                    string.Join(", ", broken.Select(m => m.Name + " (" + m.Failures + ")").ToArray()) +
                    "; see UnderRailWorks.log", Bad);
            // Tells apart "nothing loaded" and "loaded, but none with settings".
            if (tab.WithSettings.Count == 0)
                Text(options, page,
                    ModLoader.Mods.Any(m => m.Loaded) ? "None of the loaded mods has settings." : "No mods are loaded.", Quiet);

            Gap(options, 4);
            foreach (ModInfo mod in tab.WithSettings)
            {
                // Copied so each section's delegate captures its own mod.
                ModInfo current = mod;
                Section(options, page, current.Name, current.Version != null ? current.VersionText : null,
                    current.Id, delegate
                    {
                        // ToList snapshots the rows, so a builder that registers more rows for its
                        // mod doesn't break this loop; rows added that way are built only at the
                        // next layout. Each row gets its own SettingsPage on the mod's stored
                        // settings.
                        foreach (Entry entry in Pages[current.Id].ToList())
                        {
                            SettingsPage pairs = new SettingsPage(options, page,
                                ModSettings.For(current.Id), current.Id);
                            Entry e = entry;
                            try { ModScope.As(current.Id, e.Build, () => e.Build(pairs)); }
                            catch (Exception ex)
                            {
                                // Even after a failed build, Finish runs and the page is recorded,
                                // so any rows the builder did place still save and take edits.
                                if (e.Config) Log.Write("mods: " + current.Id + ": settings rows failed: " + ex);
                                else ModErrors.Report(current.Id, "its settings page", ex);
                            }
                            pairs.Finish();
                            tab.Pages.Add(new Built { Mod = current.Id, Entry = e, Page = pairs });
                        }
                    });
            }
        }

        /// <summary>
        /// A caption row that folds and unfolds the group under it: a mark
        /// that turns with the state, the title and an optional note on the
        /// right, and a rule under it. Clicking it toggles the group, and the
        /// state is remembered by <paramref name="key"/>.
        /// </summary>
        internal static void Section(t1 options, cvh page, string title, string meta, string key, Action build,
            bool openAtFirst = false)
        {
            // Seen records which keys were met before, so openAtFirst only takes effect the first
            // time a key appears in the process. Otherwise a section starts closed.
            if (Seen.Add(key) && openAtFirst) Open.Add(key);
            bool open = Open.Contains(key);

            // fold is only assigned in the finally below, after the header exists. Until then,
            // drawing treats the section as closed and clicks are ignored.
            TabScroll.Fold fold = null;
            // The same width the label rows are laid out with.
            int width = UnderrailDropdownScroll.W(page.a3()) - 2 * UnderrailOptions.Left(options) - 40;
            UiElement header = null;
            header = Ui.Custom(width, Ui.LineHeight + Ui.S(TopMargin), delegate(UiCanvas canvas)
            {
                Rectangle r = canvas.Bounds;
                bool hot = Ui.IsHot(header);
                bool closed = fold == null || fold.Closed;
                if (hot) canvas.Fill(r, HotFill);
                Color colour = hot ? TitleHot : Title;
                // With Ui.S(5) at 5, mark is 5. Closed draws columns 11, 9, …, 1 pixels tall
                // stepping right, a triangle pointing right. Open draws rows 11, 9, …, 1 wide
                // stepping down, a triangle pointing down.
                int mark = Math.Max(4, Ui.S(5));
                int markX = r.X + Ui.S(8) + mark / 2;
                int markY = r.Y + (r.Height - 1) / 2;
                if (closed)
                    for (int i = 0; i <= mark; i++)
                        canvas.Fill(new Rectangle(markX - mark / 2 + i, markY - (mark - i), 1, 2 * (mark - i) + 1), colour);
                else
                    for (int i = 0; i <= mark; i++)
                        canvas.Fill(new Rectangle(markX - (mark - i), markY - mark / 2 + i, 2 * (mark - i) + 1, 1), colour);
                int y = r.Y + (r.Height - Ui.LineHeight) / 2;
                canvas.Text(title, r.X + Ui.S(8) + mark + Ui.S(12), y, colour);
                if (meta != null)
                    canvas.Text(meta, r.Right - Ui.S(8) - Ui.TextWidth(meta), y, Meta);
                canvas.Fill(new Rectangle(r.X, r.Bottom - 1, r.Width, 1), Rule);
            },
            delegate(Point at)
            {
                if (fold == null) return;
                fold.Closed = !fold.Closed;
                // Updating Open keeps the state for the next layout, and Refold then re-lays out
                // the scroll with this group shown or hidden.
                if (fold.Closed) Open.Remove(key); else Open.Add(key);
                Log.Write("options: section " + key + (fold.Closed ? " closed" : " opened"));
                TabScroll.Refold(page);
            });
            UnderrailOptions.PlaceRow(options, header.Control);

            // Taken after the header is placed, so the fold spans from just under the caption
            // through the bottom gap, and the caption itself never folds.
            int rowsAt = UnderrailOptions.RowY(options);
            try
            {
                Gap(options, 4);
                build();
            }
            finally
            {
                // The gap under a group's last setting; the rows between are what folds.
                Gap(options, TopMargin);
                // Because this sits in finally, a throwing build still gets its gap and fold, so
                // rows below stay aligned; the exception then propagates.
                fold = TabScroll.AddFold(page, rowsAt, UnderrailOptions.RowY(options), !open);
            }
        }

        /// <summary>
        /// Static for the process and shared by every dialog; keys ignore case.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static readonly Color Title = new Color(222, 132, 40);
        private static readonly Color TitleHot = new Color(250, 180, 90);
        private static readonly Color Rule = new Color(120, 66, 12);
        private static readonly Color HotFill = new Color(70, 40, 10, 110);
        private static readonly Color Meta = new Color(150, 140, 125);

        /// <summary>
        /// Saves every page of the dialog's mod tab, and tells each mod whose
        /// settings were saved or touched.
        /// </summary>
        internal static void Save(t1 options)
        {
            Tab tab;
            // Nothing happens for a dialog that never laid out the mod tab.
            if (!Tabs.TryGetValue(options, out tab)) return;
            foreach (Built page in tab.Pages)
            {
                try
                {
                    Action changed = page.Entry.Changed;
                    // The single | makes Save run even when the page was already touched.
                    bool appliedSomething = page.Page.Save() | page.Page.Touched;
                    if (appliedSomething && changed != null)
                        ModScope.As(page.Mod, changed, changed);
                }
                catch (Exception e)
                {
                    // Caught per page, so one failing page doesn't stop the others from saving.
                    if (page.Entry.Config) Log.Write("mods: " + page.Mod + ": saving options failed: " + e);
                    else ModErrors.Report(page.Mod, "its settings page's accepted", e, true);
                }
            }
        }

    }
}
