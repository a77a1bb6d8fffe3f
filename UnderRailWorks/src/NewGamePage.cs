/*
 * A mod's builder receives a NewGamePage, and each of its methods puts one row on the Mods tab
 * through NewGameScreenHooks. Rows that hold a value are recorded with Bind, so NewGameOptions can
 * read them on acceptance. NewGameScreenHooks patches c9v with Harmony: after the constructor,
 * Built adds a "Mods" tab, resets the screen's column, y position and dropdown list, and runs
 * every registered builder against that tab. After `a(bool)`, Accepted hands the values over.
 * Layout state lives in the screen's own fields, so rows appear in the order builders call them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework.Graphics;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// One mod's new-game options, built on the Mods tab of the new game
    /// screen. The screen's own members are reached by reflection in
    /// `NewGameScreenHooks`.
    /// </summary>
    public sealed class NewGamePage
    {
        /// <summary>
        /// Every row call needs the screen, and the mod is used for Bind and for slider ids.
        /// </summary>
        readonly c9v screen;
        readonly WorksMod mod;

        internal NewGamePage(c9v screen, WorksMod mod)
        {
            this.screen = screen;
            this.mod = mod;
        }

        /// <summary>
        /// What a mod builds on the new-game page - same as
        /// `NewGameOptions.AddSlider` when there is only a slider, with a
        /// heading, a toggle and a list above and between.
        /// </summary>
        public static void Add(WorksMod mod, Action<NewGamePage> build)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            if (build == null) throw new ArgumentNullException("build");
            // The null key means pages never replace one another, so each call adds another
            // builder.
            NewGameOptions.Register(mod, null, build);
        }

        /// <summary>A heading line on the page.</summary>
        public void Heading(string text)
        {
            // Takes the screen's running y and column, so a heading lands right after the rows
            // before it.
            NewGameScreenHooks.Heading(screen, text);
        }

        /// <summary>A blank space between groups of rows, as the game's own.</summary>
        public void Separator()
        {
            NewGameScreenHooks.Separator(screen);
        }

        public void Toggle(string key, string label, bool fallback)
        {
            // The value is kept as 1 or 0 rather than a bool, so the integer Get can read it.
            // Writing any value that converts to a nonzero integer ticks the box.
            var box = Ui.TickBox(fallback);
            NewGameScreenHooks.Row(screen, label, box.Control);
            Bind(key, () => box.Checked ? 1 : 0, v => box.Checked = Convert.ToInt32(v) != 0);
        }

        public void Slider(string key, string label, int min, int max, int step,
            int fallback, bool percent = false)
        {
            Slider(key, label, min, max, step, fallback, percent, null);
        }

        /// <summary>A slider over a list of words; the index is the value.</summary>
        public void Slider(string key, string label, string[] names, int fallback)
        {
            // An empty or null list puts no row on the page and binds nothing.
            if (names == null || names.Length == 0) return;
            var copy = names.ToArray();
            // Runs from 0 to Length-1 in steps of 1. The show function turns an index into its
            // word, clamped, so with three names a value of 5 shows the third word.
            Slider(key, label, 0, copy.Length - 1, 1, fallback, false,
                v => copy[Math.Max(0, Math.Min(copy.Length - 1, v))]);
        }

        void Slider(string key, string label, int min, int max, int step, int fallback,
            bool percent, Func<int, string> show)
        {
            // A step below 1 becomes 1, for example 0 or -3 becomes 1.
            step = Math.Max(1, step);
            // The slider id is "modId.key". The start value is clamped into range: with min 0, max
            // 10 and fallback 15 the slider starts at 10. The seventh argument is five steps, for
            // example 10 for a step of 2.
            var slider = NewGameScreenHooks.SliderRow(
                screen, mod.Id + "." + key, label, Math.Max(min, Math.Min(max, fallback)),
                min, max, step, percent, show);
            // With no slider returned, nothing is bound, so this option is never stored.
            if (slider == null) return;
            // Reads and writes go through the returned slider cast to cs9, and a written value
            // goes through Convert.ToInt32 first.
            Bind(key, () => ((cs9)slider).l(), v => ((cs9)slider).e(Convert.ToInt32(v)));
        }

        /// <summary>
        /// A list of words: `texts[i]` is shown and `values[i]` is what is
        /// kept.
        /// </summary>
        public void Choice(string key, string label, string[] texts, string[] values, string fallback)
        {
            // No texts means no row and no binding.
            if (texts == null || texts.Length == 0)
                return;
            // Each shown text needs exactly one kept value at the same index.
            if (values == null || values.Length != texts.Length)
                throw new ArgumentException("a value for each text", "values");
            var keep = values.ToArray();
            // The fallback is matched ignoring case. When no value matches, the index is -1 and
            // Math.Max makes the first entry the start; for example, "hard" against
            // {"easy","normal"} starts on "easy".
            int start = Array.FindIndex(keep, v =>
                string.Equals(v, fallback, StringComparison.OrdinalIgnoreCase));
            var combo = NewGameScreenHooks.Dropdown(screen, label, texts, keep, Math.Max(0, start));
            if (combo == null) return;
            Bind(key, () =>
            {
                // When the selected item is not a FixChoice, the read returns the starting value
                // instead.
                var chosen = combo.l() as FixChoice;
                return chosen != null ? chosen.Value : keep[Math.Max(0, start)];
            }, v =>
            {
                // A written value is matched by its text form, ignoring case. An unknown value
                // leaves the current selection unchanged.
                int i = Array.FindIndex(keep, x => string.Equals(x,
                    Convert.ToString(v, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase));
                if (i >= 0) combo.b(new FixChoice(texts[i], keep[i]));
            });
        }

        /// <summary>Anything built with `Ui` below, next to the native rows.</summary>
        public void Row(string label, UiElement control)
        {
            // Only a null check is made here. The control is placed but not bound, so its value is
            // not stored with the game.
            if (control == null) throw new ArgumentNullException("control");
            NewGameScreenHooks.Row(screen, label, control.Control);
        }

        /// <summary>
        /// Binding the same key twice for one mod keeps only the later control, so only that one is
        /// read on acceptance.
        /// </summary>
        void Bind(string key, Func<object> read, Action<object> write)
        {
            lock (NewGameOptions.Entries)
            {
                // The screen can be built again (returning from another menu
                // screen) - the old rows' controls are gone, so would be the
                // values they read.
                NewGameOptions.Rows.RemoveAll(r => ReferenceEquals(r.Mod, mod) && r.Key == key);
                NewGameOptions.Rows.Add(new NewGameOptions.Shown
                {
                    Mod = mod,
                    Key = key,
                    Read = read,
                    Write = write,
                });
            }
        }
    }
}

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Builds the Mods tab of the new game screen with the screen's own
    /// row methods and layout fields, found by reflection.
    /// </summary>
    static class NewGameScreenHooks
    {
        /// <summary>
        /// Covers private, public, static and instance members, so the screen's hidden members are
        /// found.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic
                               | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// All fields and methods here are looked up once, when the class is first used.
        /// </summary>
        static FieldInfo F(string name)
        {
            return typeof(c9v).GetField(name, Any);
        }

        static readonly FieldInfo Tabs = F("b");
        static readonly FieldInfo Page = F("aj");
        static readonly FieldInfo Y = F("ai");
        static readonly FieldInfo Column = F("ah");
        static readonly FieldInfo Dropdowns = F("ak");
        static readonly FieldInfo FirstY = F("aa");

        // The slider row builder: named `a`, returns the slider and takes
        // eleven arguments.
        static readonly MethodInfo SliderMethod =
            typeof(c9v).GetMethods(Any)
                .FirstOrDefault(m => m.Name == "a" && m.ReturnType == typeof(oz)
                                     && m.GetParameters().Length == 11);
        /// <summary>
        /// The handler method taking (object, b25) is attached to the new tab in Built. If it is
        /// not found, Built simply skips it.
        /// </summary>
        static readonly MethodInfo Hover = typeof(c9v).GetMethod("s", Any, null,
            new[] { typeof(object), typeof(b25) }, null);

        /// <summary>
        /// Unboxes an int field of the given screen.
        /// </summary>
        static int I(FieldInfo f, c9v s)
        {
            return (int)f.GetValue(s);
        }

        // The row builder: named `a`, eight arguments, the third one a `euz`.
        static readonly MethodInfo RowMethod =
            typeof(c9v).GetMethods(Any)
                .FirstOrDefault(m => m.Name == "a" && m.GetParameters().Length == 8
                                     && m.GetParameters()[2].ParameterType == typeof(euz));

        static readonly MethodInfo SeparatorMethod = typeof(c9v).GetMethod("b", Any, null,
            new[] { typeof(bool) }, null);
        static readonly MethodInfo DropdownsLast = typeof(c9v).GetMethod("d", Any, null,
            Type.EmptyTypes, null);
        static readonly MethodInfo RowFont = typeof(c9v).GetMethod("j", Any, null,
            Type.EmptyTypes, null);
        static readonly MethodInfo RowHeight = typeof(c9v).GetMethod("l", Any, null,
            Type.EmptyTypes, null);
        static readonly FieldInfo Left = F("ac");
        static readonly FieldInfo ColumnWidth = F("ae");
        static readonly FieldInfo LabelY = F("z");
        static readonly FieldInfo Bottom = F("ab");
        static readonly FieldInfo Gap = F("ad");
        static readonly MethodInfo NextColumn = typeof(c9v).GetMethod("c", Any, null,
            Type.EmptyTypes, null);

        /// <summary>One element, placed where the game's own rows go.</summary>
        internal static void Row(c9v screen, string label, euz control)
        {
            // The eight arguments are positional. Only the label and the control vary, and the
            // rest are fixed.
            RowMethod.Invoke(screen, new object[]
            {
                null, label, control, null, false, false, 0, false
            });
        }

        internal static void Separator(c9v screen)
        {
            SeparatorMethod.Invoke(screen, new object[] { false });
        }

        internal static oz SliderRow(c9v screen, string key, string label, int value,
            int min, int max, int step, bool percent, Func<int, string> show)
        {
            // The result is cast to oz, which NewGamePage then binds as the slider.
            return (oz)SliderMethod.Invoke(screen, new object[]
            {
                key, label, value, min, max, step, step * 5, percent, null, show, true
            });
        }

        /// <summary>A heading line, placed on the current column and moving
        /// to the next one when it does not fit.</summary>
        internal static void Heading(c9v screen, string text)
        {
            var settings = wj.a();
            var heading = new d7w();
            string fontName = settings.c() ? egg.e : settings.hc;
            heading.a(fontName);
            heading.l(adi.a);
            heading.a((cab)(-1));
            heading.g(text);
            // When no resource object or font is available, the line height falls back to the
            // screen's row height.
            var font = dr3.a() == null ? null
                : dr3.a().GetResource<SpriteFont>(fontName, null);
            int lineH = font == null ? (int)RowHeight.Invoke(screen, null) : font.LineSpacing;
            // The heading is given the column width minus the left margin.
            int channel = I(ColumnWidth, screen) - I(Left, screen);
            heading.d(new esj(channel, lineH));
            euz page = (euz)Page.GetValue(screen);
            int y = (int)Y.GetValue(screen);
            // A gap above a heading that is not the first thing on the column.
            if (y != (int)FirstY.GetValue(screen)) y += I(Gap, screen);
            // Moves to the next column when the heading would pass the page height minus Bottom.
            // With a height of 600, Bottom 40, y 550 and lineH 20, the bottom reaches 570, which
            // is over 560, so it moves and y is read again.
            if (y + lineH > UnderrailDropdownScroll.H(page.a3()) - I(Bottom, screen))
            {
                NextColumn.Invoke(screen, null);
                y = (int)Y.GetValue(screen);
            }
            // x is Left + Column * ColumnWidth; for example, Left 20, column 1 and width 300 give
            // 320.
            UnderrailDropdownScroll.Move(heading,
                I(Left, screen) + (int)Column.GetValue(screen) * I(ColumnWidth, screen),
                y + I(LabelY, screen));
            page.aox(heading);
            // Advances y past the heading and one gap, so the next row starts below it.
            Y.SetValue(screen, y + lineH + I(Gap, screen));
        }

        internal static aw9 Dropdown(c9v screen, string label, string[] texts,
            string[] values, int current)
        {
            // Pairs each text with the value at the same index.
            var shown = texts.Select((t, i) => new FixChoice(t, values[i])).ToList();
            var combo = new aw9(Enum.GetValues(typeof(StyleOnly)), null, null);
            var ui = wj.a();
            // Uses a fixed 265 by 25 when ui.c() is true, and otherwise the sizes from the ui
            // fields.
            combo.d(new esj(ui.c() ? 265 : ui.hp, ui.c() ? 25 : ui.hs));
            combo.a((string)RowFont.Invoke(screen, null));
            combo.a((axy)2);
            combo.a(shown, null);
            // current must be a valid index; Choice ensures this by passing at least 0.
            combo.b(shown[current]);
            Row(screen, label, combo);
            return combo;
        }

        // ----- the new game screen

        static void Built(c9v __instance)
        {
            List<NewGameOptions.Entry> entries;
            lock (NewGameOptions.Entries)
            {
                // The builders run on a copy, so a builder that registers more options does not
                // change the list being walked.
                entries = NewGameOptions.Entries.ToList();
                // The screen can be built again - the old rows' widgets are
                // gone, not amended.
                NewGameOptions.Rows.Clear();
            }
            // With no builders, the screen gets no Mods tab at all.
            if (entries.Count == 0)
                return;
            try
            {
                object tabs = Tabs.GetValue(__instance);
                var tab = new cvh();
                tab.g("Mods");
                if (Hover != null)
                {
                    // The handler is bound to this screen instance.
                    var handler = (EventHandler<b25>)Delegate.CreateDelegate(
                        typeof(EventHandler<b25>), __instance, Hover);
                    tab.j(handler);
                    tab.g(handler);
                }
                // The tab is appended to the list returned by the tabs object's `n()`.
                var list = tabs.GetType().GetMethod("n", Type.EmptyTypes).Invoke(tabs, null)
                    as System.Collections.IList;
                list.Add(tab);

                // Layout state is reset to the first column at FirstY, with an empty dropdown list
                // and the new tab as the page. This must happen before any builder runs.
                Column.SetValue(__instance, 0);
                Y.SetValue(__instance, FirstY.GetValue(__instance));
                Dropdowns.SetValue(__instance, new List<aw9>());
                Page.SetValue(__instance, tab);

                foreach (var entry in entries)
                {
                    var page = new NewGamePage(__instance, entry.Mod);
                    var build = entry.Build;
                    // Each builder runs in its mod's scope. A failing builder is reported, and the
                    // others still run.
                    try { ModScope.As(entry.Mod.Id, build, delegate { build(page); }); }
                    catch (Exception ex) { ModErrors.Report(entry.Mod.Id, "its new-game options", ex, true); }
                }
                // Dropdowns are added to a scroll panel when the last of them is
                // laid out - the tab's own rows may not be the last.
                DropdownsLast.Invoke(__instance, null);
                int count;
                lock (NewGameOptions.Entries) count = NewGameOptions.Rows.Count;
                Log.Write("new game: a Mods tab with " + count + " option(s)");
            }
            catch (Exception ex)
            {
                // Any reflection or layout failure is logged, and the screen keeps whatever tab
                // state it had reached.
                Log.Warn("new game: the Mods tab failed: " + ex);
            }
        }

        // ----- turning the answers into options

        static void Accepted()
        {
            // Exceptions stop here, so the patched method's caller never sees them.
            try { NewGameOptions.Accepted(); }
            catch (Exception ex) { Log.Warn("new game: " + ex.Message); }
        }

        internal static void Install(Harmony harmony)
        {
            // A postfix on `a(bool)` turns the shown rows into stored options.
            harmony.Patch(
                typeof(c9v).GetMethod("a", Any, null, new[] { typeof(bool) }, null),
                postfix: new HarmonyMethod(typeof(NewGameScreenHooks)
                    .GetMethod("Accepted", BindingFlags.Static | BindingFlags.NonPublic)));
            // A postfix on the (bool, bool) constructor adds the Mods tab after each build of the
            // screen.
            harmony.Patch(
                typeof(c9v).GetConstructor(new[] { typeof(bool), typeof(bool) }),
                postfix: new HarmonyMethod(typeof(NewGameScreenHooks)
                    .GetMethod("Built", BindingFlags.Static | BindingFlags.NonPublic)));
        }
    }
}
