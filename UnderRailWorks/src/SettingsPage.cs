/*
 * Builds a mod's settings tab row by row: each builder (Toggle, Choice, both Sliders, TextField,
 * KeyField, Row) places the game's widgets through UnderrailOptions, records a Binding holding the
 * loaded value and how to read the current one, and records a Built entry with the row's controls
 * and vertical span. When and Tooltip look rows up by key afterwards, so they only work once the
 * row has been built. While the tab is open, ApplyRules re-runs the mod's conditions, and Edited
 * reports keys whose value moved since last seen. Save writes only values that differ from the
 * loaded ones, sending key fields to Keybinds and everything else through the write callback. An
 * open Subsection is indented when the next Heading, Separator, Section or Finish closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// A mod's own settings tab, built out of the game's widgets.
    /// 
    /// Values are kept per mod. <see cref="Section"/> puts rows inside a section the player can fold
    /// away, <see cref="When"/> greys a row out or folds it away while its condition is false, and
    /// <see cref="Get"/> also reads what has been chosen on the open tab but not yet kept.
    /// </summary>
    public sealed class SettingsPage
    {
        internal readonly t1 Options;
        internal readonly cvh Page;
        /// <summary>
        /// Returns the stored text for a key, or null when there is none; every builder falls back
        /// on null.
        /// </summary>
        readonly Func<string, string> read;
        readonly Action<string, string> write;
        readonly string mod;
        /// <summary>
        /// Kept in build order; key lookups are case-insensitive and take the first match.
        /// </summary>
        readonly List<Binding> bindings = new List<Binding>();
        /// <summary>
        /// Key lookups here take the last match, so a key reused for a later row attaches rules and
        /// tooltips to that later row.
        /// </summary>
        readonly List<Built> rows = new List<Built>();
        /// <summary>
        /// The value Edited last reported or SetValue last pushed, per key; a key missing here uses
        /// its binding's Was as the baseline.
        /// </summary>
        readonly Dictionary<string, string> seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Passed only to whole-number sliders; the decimal overload always passes false.
        /// </summary>
        internal bool PercentSliders;
        /// <summary>
        /// rowFrom and rowY are snapshots taken by BeginRow; subsectionFrom is -1 while no
        /// Subsection is open.
        /// </summary>
        int rowFrom, rowY, subsectionFrom = -1;
        /// <summary>
        /// Set by MarkChanged; nothing in this class clears it.
        /// </summary>
        internal bool Touched;

        /// <summary>
        /// Reads and writes go to the given ModSettings, and every write is also logged as "mods:
        /// &lt;mod&gt;: key=value".
        /// </summary>
        internal SettingsPage(t1 options, cvh page, ModSettings settings, string mod)
            : this(options, page, mod, settings.Get, (k, v) => { settings.Set(k, v); Log.Write("mods: " + mod + ": " + k + "=" + v); }) { }

        /// <summary>
        /// owner becomes the mod id used to scope callbacks, report errors, look up stored values
        /// and name slider ids.
        /// </summary>
        internal SettingsPage(t1 options, cvh page, string owner, Func<string, string> read, Action<string, string> write)
        {
            Options = options;
            Page = page;
            mod = owner;
            this.read = read;
            this.write = write;
        }

        /// <summary>
        /// The way to put controls on a mod's own settings tab.
        /// </summary>
        public static void Add(WorksMod mod, Action<SettingsPage> build, Action accepted = null, Action<string, SettingsEdit> edited = null)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            if (build == null) throw new ArgumentNullException("build");
            // Nothing is built here: the build callback is only handed to ModOptions.Register with
            // the mod's Id and the optional accepted and edited callbacks.
            ModOptions.Register(mod.Id, build, accepted, edited, false);
        }

        /// <summary>
        /// Counts the entries in Page.al() and takes the row position before anything is added, so
        /// EndRow can pick out this row's controls and span.
        /// </summary>
        void BeginRow() { rowFrom = Page.al().Count; rowY = UnderrailOptions.RowY(Options); }
        void EndRow(string key, euz alsoMine)
        {
            // Everything added to Page.al() since BeginRow belongs to the row; alsoMine is added
            // when it is not among them, so rules still reach it. Start and End hold the row's
            // vertical span, which When uses to build a fold.
            var row = Page.al().Cast<euz>().Skip(rowFrom).ToList();
            if (alsoMine != null && !row.Contains(alsoMine)) row.Add(alsoMine);
            rows.Add(new Built { Key = key, Controls = row, Start = rowY, End = UnderrailOptions.RowY(Options) });
        }

        /// <summary>
        /// Greys these controls while <paramref name="enabled"/> is false, and folds them away while
        /// <paramref name="shown"/> is false.
        /// 
        /// A label greys by its colour; other controls are disabled.
        /// </summary>
        public bool When(string key, Func<bool> enabled = null, Func<bool> shown = null)
        {
            // Returns false when no row has this key yet. A fold is made only the first time a
            // shown condition arrives and is reused afterwards; passing null for enabled or shown
            // drops that condition.
            var row = rows.LastOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (row == null) return false;
            row.Enabled = enabled;
            row.Shown = shown;
            if (shown != null && row.Fold == null) row.Fold = TabScroll.AddFold(Page, row.Start, row.End, false);
            return true;
        }

        /// <summary>
        /// Shows a hover tip on a row's control. Works for any control, not just toggles - a dropdown,
        /// a slider, a button, a label.
        /// </summary>
        public bool Tooltip(string key, string text)
        {
            var row = rows.LastOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (row == null) return false;

            // Controls of type avo or d7w take the tip when the row has any; otherwise every
            // control in the row does.
            var textControls = row.Controls.Where(c => c is avo || c is d7w).ToList();
            var target = textControls.Count > 0 ? textControls : row.Controls;
            foreach (var c in target)
                Widgets.SetTooltip(UiElement.Of(c), text);
            return true;
        }

        /// <summary>The value of a control on this page, or the mod's stored value where there isn't one yet.</summary>
        public string Get(string key)
        {
            // Keys with no control on this page are read from ModOptions' store, so a row can
            // depend on a setting it doesn't show.
            return Value(key) ?? ModOptions.Value(mod, key);
        }

        internal string Value(string key)
        {
            var b = bindings.FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            // Null for an unknown key is what tells Get to fall back to the stored value.
            return b == null ? null : b.Value;
        }

        // It shows the value without marking it as edited, so it isn't reported as a change.
        internal bool SetValue(string key, string value)
        {
            // Returns false for an unknown key or a null value. Save still compares against Was,
            // so a value set this way is written on save whenever it differs from the loaded one.
            var b = bindings.FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (b == null || value == null) return false;
            b.Show(value);
            seen[b.Key] = b.Value;
            return true;
        }

        /// <summary>
        /// Each change is reported once. A toggle loaded as "0" and then ticked reads "1", which
        /// differs from Was, so it is reported and seen becomes "1". The next call finds them equal
        /// and skips it. Unticking reports it again.
        /// </summary>
        internal List<string> Edited()
        {
            var edited = new List<string>();
            foreach (var b in bindings)
            {
                var now = b.Value;
                string then;
                if (!seen.TryGetValue(b.Key, out then)) then = b.Was;
                if (now == then) continue;
                seen[b.Key] = now;
                edited.Add(b.Key);
            }
            return edited;
        }

        // It greys or enables each row's controls and opens or closes the folds, and tells whether a
        // fold changed, so the page can be measured again.
        internal bool ApplyRules()
        {
            // Runs on every pass. WasEnabled starts null, so the first pass applies each enabled
            // condition even when it is true.
            bool resized = false;
            foreach (var row in rows)
            {
                if (row.Enabled != null)
                {
                    bool on = true;
                    // The condition runs under ModScope for the mod. If it throws, it is reported
                    // and removed so it never runs again, and on stays true, so the row ends up
                    // enabled.
                    try { var probe = row.Enabled; ModScope.As(mod, probe, () => on = probe()); }
                    catch (Exception e) { ModErrors.Report(mod, "a setting's EnabledIf", e, true); row.Enabled = null; }

                    // Controls change only when the result flips, so a condition that stays the
                    // same costs nothing beyond its own call.
                    if (row.WasEnabled != on)
                    {
                        row.WasEnabled = on;
                        foreach (var c in row.Controls)
                        {
                            avo label = c as avo;
                            if (label != null && LabelColour != null)
                            {
                                // A label is greyed by its colour, and gets its own colour back.
                                if (!row.Colours.ContainsKey(label)) row.Colours[label] = (Color)LabelColour.GetValue(label, null);
                                LabelColour.SetValue(label, on ? row.Colours[label] : Greyed, null);
                            }
                            else c.ze(on);
                        }
                    }
                }

                if (row.Shown != null && row.Fold != null)
                {
                    bool show = true;
                    try { var probe = row.Shown; ModScope.As(mod, probe, () => show = probe()); }
                    catch (Exception e) { ModErrors.Report(mod, "a setting's ShowIf", e, true); row.Shown = null; }
                    // Closed equal to show means the fold disagrees with the condition, for
                    // example closed while it should be shown. resized then tells the caller to
                    // measure the page again.
                    if (row.Fold.Closed == show) { row.Fold.Closed = !show; resized = true; }
                }
            }
            return resized;
        }

        void EndSubsection()
        {
            // Indent gets the Page.al() count taken when the Subsection began, covering every
            // entry added since.
            if (subsectionFrom >= 0) UnderrailOptions.Indent(Page, subsectionFrom);
            subsectionFrom = -1;
        }
        // Called once the build has finished, so the last group indents too.
        internal void Finish() { EndSubsection(); }

        /// <summary>A heading row.</summary>
        public void Heading(string text)
        {
            EndSubsection();
            UnderrailOptions.HeadingRow(Options, text);
        }

        /// <summary>
        /// A heading for grouping a few rows together without opening a whole `Section`.
        /// Indents every row under it.
        /// </summary>
        public void Subsection(string text)
        {
            EndSubsection();
            // Counted before the heading is added, so the heading itself falls inside the indented
            // range.
            subsectionFrom = Page.al().Count;
            UnderrailOptions.HeadingRow(Options, text);
        }

        /// <summary>A tick box, stored as "1" or "0". Read it back with `ModSettings.ParseBool`.</summary>
        public void Toggle(string key, string label, bool fallback)
        {
            // Was holds the normalised "1" or "0" rather than the raw stored text, so Save writes
            // only when the tick really differs.
            bool on = ModSettings.ParseBool(read(key), fallback);

            BeginRow();
            cao c = UnderrailOptions.TickBox(Options, label, on);
            bindings.Add(new Tick { Key = key, Was = on ? "1" : "0", Box = c });
            EndRow(key, c);
        }

        /// <summary>
        /// A choice, as the game's own dropdown. Each text is shown and its value stored, so they can
        /// differ. Read it back with `ModSettings.ParseChoice`, which refuses anything you haven't offered.
        /// </summary>
        public void Choice(string key, string label, string[] texts, string[] values, string fallback)
        {
            // An empty text list adds no row at all, while a values array of the wrong length
            // throws.
            if (texts == null || texts.Length == 0) return;
            if (values == null || values.Length != texts.Length) throw new ArgumentException("a value for each text", "values");

            var items = texts.Select((t, i) => new FixChoice(t, values[i])).ToList();
            string saved = read(key);
            // Stored values match case-insensitively. With values {"a","b"}, a stored "B" starts
            // on "b". A stored "c" with fallback "z" matches nothing, so the first item, "a", is
            // used.
            if (saved == null || !items.Any(i => i.Value.Equals(saved, StringComparison.OrdinalIgnoreCase))) saved = fallback;
            if (items.Count == 0) return;

            var start = items.FirstOrDefault(i => i.Value.Equals(saved, StringComparison.OrdinalIgnoreCase)) ?? items[0];
            BeginRow();
            var combo = UnderrailOptions.Add(Options, label, items, start, start);
            // Was is the matched item's own value ("b", not "B"), so an untouched dropdown writes
            // nothing on Save.
            bindings.Add(new Pick { Key = key, Was = start.Value, Combo = combo, Items = items });
            EndRow(key, combo);
        }

        /// <summary>
        /// A slider, over whole numbers only. To save a value that needed decimals, use the other
        /// overload. Read it back with `ModSettings.ParseInt`.
        /// </summary>
        public void Slider(string key, string label, int min, int max, int step, int fallback)
        {
            int was = ModSettings.ParseInt(read(key), fallback, min, max);
            BeginRow();
            // The slider id is "works.<mod>.<key>". When SliderRow returns null, no binding is
            // made, but the row is still recorded for rules and tooltips.
            var slider = UnderrailOptions.SliderRow(Options, Page, "works." + mod + "." + key, label, was, min, max, step, PercentSliders, null);
            if (slider != null) bindings.Add(new Slide { Key = key, Was = was.ToString(System.Globalization.CultureInfo.InvariantCulture), Slider = slider });
            EndRow(key, slider);
        }

        /// <summary>
        /// A slider for a value with decimals, moved in whole steps of <paramref name="step"/>.
        /// Read it back with <c>ModSettings.ParseDouble</c>.
        /// </summary>
        public void Slider(string key, string label, double min, double max, double step, double fallback)
        {
            // A step of zero or less becomes 0.1, because the slider works in whole positions of
            // step size.
            if (step <= 0) step = 0.1;
            double was = fallback;
            double saved;
            var stored = read(key);
            if (stored != null && double.TryParse(stored, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out saved))
                was = Math.Max(min, Math.Min(max, saved));

            BeginRow();
            // The slider runs in integer positions. With min 0, max 2, step 0.25 and a stored
            // value of 1, it spans positions 0 to 8 and starts at 4; position 3 is labelled
            // "0.75", rounded to four decimals.
            var s = UnderrailOptions.SliderRow(Options, Page, "works." + mod + "." + key, label,
                (int)Math.Round(was / step), (int)Math.Round(min / step), (int)Math.Round(max / step), 1, false,
                i => (Math.Round(i * step, 4)).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
            // Was is the clamped value in invariant culture, for example "1". The binding reports
            // it unchanged until the slider is moved.
            if (s != null) bindings.Add(new Slide { Key = key, Was = was.ToString(System.Globalization.CultureInfo.InvariantCulture), Slider = s, Scale = step });
            EndRow(key, s);
        }

        /// <summary>
        /// A button with its own label beside it. <c>click</c> gets this page, so it can change other
        /// rows with <c>Set</c>.
        /// </summary>
        public void Button(string label, string text, Action<SettingsPage> click)
        {
            var b = UnderrailOptions.NewButton(Options, text, () =>
            {
                // The click runs scoped to the mod, and anything it throws is reported instead of
                // reaching the game's UI.
                try { ModScope.As(mod, click, () => click(this)); }
                catch (Exception e) { ModErrors.Report(mod, "a settings button", e, true); }
            }, false);
            // No BeginRow or EndRow and no binding here, so the button row has no key for When or
            // Tooltip and nothing to save.
            UnderrailOptions.ControlRow(Options, label, b);
        }

        /// <summary>
        /// Text the player types, in a one-line box.
        /// </summary>
        public void TextField(string key, string label, string fallback, int maxLength = 100)
        {
            // A missing stored value falls back to fallback, then to an empty string.
            string was = read(key) ?? fallback ?? string.Empty;
            var box = Ui.TextBox(360, maxLength);
            box.Text = was;
            // Was is read back from the box rather than taken from was, so the baseline is
            // whatever the box holds after the assignment.
            bindings.Add(new Typed { Key = key, Was = box.Text, Box = box });
            // The panel is two pixels larger than the box, which sits at 1,1, leaving a one-pixel
            // border all round.
            var sunken = Ui.Panel(box.Width + 2, box.Height + 2);
            Ui.Add(sunken, box, 1, 1);
            Row(label, sunken, key);
        }

        /// <summary>
        /// A key field for a <c>Keybinds</c> action.
        /// </summary>
        public void KeyField(Keybind keybind, string label)
        {
            if (keybind == null) throw new ArgumentNullException("keybind");
            var field = UnderrailOptions.NewKeyField(keybind.Slot);
            // The binding is keyed by the keybind's SettingKey, and Was is the bound key's name.
            // Save hands a changed key to Keybinds.Set instead of write.
            bindings.Add(new Capture { Key = keybind.SettingKey, Was = keybind.Key.ToString(), Field = field, Bind = keybind });
            Row(label, UiElement.Of(field), keybind.SettingKey);
        }

        /// <summary>
        /// A line that does nothing, dimmed, for when a control's own label isn't enough.
        /// </summary>
        public void Text(string label, string text)
        {
            // The line has no binding, so it is never saved or reported as edited, and rules find
            // it by its label.
            var line = Ui.Label(text, 360);
            Ui.SetColor(line, new Color(160, 160, 150));
            Row(label, line);
        }

        /// <summary>
        /// Any UI element on a row of its own, with a label beside it.
        /// </summary>
        public void Row(string label, UiElement control)
        {
            // The label doubles as the key, so When and Tooltip find this row by its label text.
            Row(label, control, label);
        }
        // control is the thing that's put on the page and measured; key is what rules and tooltips find it by.
        void Row(string label, UiElement control, string key)
        {
            if (control == null) throw new ArgumentNullException("control");

            BeginRow();
            var placed = control.Control;
            UnderrailOptions.ControlRow(Options, label, placed);
            // Where the row landed above where it began, the row's controls are moved down by the
            // difference and the page carries on from there.
            int over = rowY - UnderrailDropdownScroll.Y(UnderrailDropdownScroll.LocationOf(placed));
            if (over > 0)
            {
                foreach (var moved in Page.al().Cast<euz>().Skip(rowFrom).Concat(new euz[] { placed }).Distinct().ToList())
                {
                    var at = UnderrailDropdownScroll.LocationOf(moved);
                    UnderrailDropdownScroll.Move(moved, UnderrailDropdownScroll.X(at), UnderrailDropdownScroll.Y(at) + over);
                }
                UnderrailOptions.SetRowY(Options, UnderrailOptions.RowY(Options) + over);
            }

            EndRow(key, placed);
        }

        /// <summary>
        /// Looked up once by reflection; when it is null, labels are handled like any other
        /// control.
        /// </summary>
        static readonly PropertyInfo LabelColour = typeof(avo).GetProperty("Color");
        static readonly Color Greyed = new Color(110, 105, 95);

        /// <summary>
        /// An area that folds away, for a group of rows behind a heading the player can close.
        /// </summary>
        public void Section(string title, Action<SettingsPage> build, bool open = false)
        {
            if (build == null) throw new ArgumentNullException("build");
            EndSubsection();

            // The section id is "<mod>:<title>". The nested build closes its own Subsection, so
            // one opened inside never indents rows after the section.
            ModOptions.Section(Options, Page, title, null, mod + ":" + title, () => { build(this); EndSubsection(); }, open);
        }

        /// <summary>
        /// Sets a control's value from outside, so rows can default each other. Saves nothing by itself.
        /// </summary>
        public void Set(string key, string value) { SetValue(key, value); }

        /// <summary>
        /// Marks the page changed without changing anything - for a button whose whole job is somewhere
        /// else.
        /// </summary>
        public void MarkChanged() { Touched = true; }

        /// <summary>A separator row.</summary>
        public void Separator()
        {
            EndSubsection();
            UnderrailOptions.SeparatorRow(Options);
        }

        /// <summary>
        /// A muted paragraph.
        /// </summary>
        public void Note(string text) { ModOptions.Paragraph(Options, Page, text, ModOptions.Quiet); }

        internal bool Save()
        {
            // The result is true when anything was written, key fields included, and null values
            // are never written.
            bool savedKeys = false;
            foreach (var b in bindings)
            {
                string value = b.Value;
                if (value == null || value == b.Was) continue;
                var keybind = b as Capture;
                if (keybind != null) { Keybinds.Set(keybind.Bind, keybind.Field.s(), true); savedKeys = true; continue; }
                write(b.Key, value);
                savedKeys = true;
            }
            return savedKeys;
        }

        sealed class Tick : Binding
        {
            public cao Box;
            /// <summary>
            /// Show ticks only for exactly "1"; any other text unticks.
            /// </summary>
            public override string Value { get { return Box.ae() ? "1" : "0"; } }
            public override void Show(string v) { Box.h(v == "1"); }
        }

        sealed class Pick : Binding
        {
            public aw9 Combo;
            public List<FixChoice> Items;
            public override string Value
            {
                get
                {
                    // A selection that isn't a FixChoice reports Was, so nothing is saved for it.
                    var chosen = Combo.l() as FixChoice;
                    return chosen == null ? Was : chosen.Value;
                }
            }
            public override void Show(string v)
            {
                // Matching here is case-sensitive, unlike the lookup at build time; an unknown
                // value leaves the selection as it is.
                var match = Items.FirstOrDefault(i => i.Value == v);
                if (match != null) Combo.b(match);
            }
        }

        sealed class Slide : Binding
        {
            public oz Slider;
            public double Scale = 1;
            public override string Value
            {
                // A slider that hasn't been moved keeps the value as it was found.
                get
                {
                    // A moved decimal slider reports position times Scale, rounded to ten places
                    // to drop floating noise: position 3 with Scale 0.25 gives "0.75".
                    return UnderrailOptions.Moved(Slider)
                        ? Scale == 1 ? Slider.l().ToString(System.Globalization.CultureInfo.InvariantCulture)
                                     : Math.Round(Slider.l() * Scale, 10).ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture)
                        : Was;
                }
            }
            /// <summary>
            /// Text is divided by Scale and rounded to the nearest position: "0.8" with Scale 0.25
            /// gives 3.2, so position 3. Text that doesn't parse is ignored.
            /// </summary>
            public override void Show(string v) { double d; if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) Slider.e((int)Math.Round(d / Scale)); }
        }

        /// <summary>
        /// Start and End are the row positions around the row. WasEnabled stays null until the
        /// first ApplyRules, and Colours keeps each greyed label's original colour.
        /// </summary>
        sealed class Built
        {
            public string Key;
            public List<euz> Controls;
            public int Start, End;
            public Func<bool> Enabled, Shown;
            public TabScroll.Fold Fold;
            public bool? WasEnabled;
            public Dictionary<avo, Color> Colours = new Dictionary<avo, Color>();
        }

        sealed class Typed : Binding
        {
            public UiTextBox Box;
            public override string Value { get { return Box.Text; } }
            public override void Show(string v) { Box.Text = v; }
        }

        sealed class Capture : Binding
        {
            public clf Field;
            public Keybind Bind;
            /// <summary>
            /// Show parses a key name case-insensitively and ignores names that aren't a Keys
            /// value.
            /// </summary>
            public override string Value { get { return Field.s().ToString(); } }
            public override void Show(string v)
            {
                Microsoft.Xna.Framework.Input.Keys key;
                if (Enum.TryParse(v, true, out key)) Field.a(key);
            }
        }

        /// <summary>
        /// Was is the value when the row was built: Save's baseline, and Edited's until seen holds
        /// the key.
        /// </summary>
        abstract class Binding
        {
            public string Key;
            public string Was;
            public abstract string Value { get; }
            public abstract void Show(string value);
        }
    }
}
