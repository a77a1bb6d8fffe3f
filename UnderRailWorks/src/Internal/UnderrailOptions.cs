/*
 * Builds a tab of the program's own settings on the game's Settings dialog and serves the reads
 * and writes of its rows. AddTab decides whether the tab is needed and hands BuildTab a body that
 * lists WorksRows through ModOptions, with WorksStore answering reads and writes. The dialog's
 * private members are reached through reflection handles that are looked up once, when the class
 * is first used. A write to the scale or an inset first snapshots the earlier interface values.
 * Accepted turns that snapshot into confirm and raises relayout, and Applied, which must run after
 * it, lays the screen out again and opens a timed box asking whether to keep the change. The
 * remaining internal helpers build rows, buttons, sliders and tick boxes in the dialog's own
 * style.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TimelapseVertigo.Common.Settings;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Puts the tweaks on the game's own Settings dialog, in a tab of their own: the
    /// interface (scale, edge insets, whole menu backgrounds), Zoom, Frame rate, and
    /// anything else (half-pixel fix, save screenshots). Rows the machine has no use for
    /// are left off.
    /// </summary>
    public static class UnderrailOptions
    {
        private const string TabName = "Works";

        internal const string TabTitle = "Works";

        // A changed interface setting has to be re-applied and the screen re-laid-out;
        // see Applied.
        private static bool relayout;
        /// <summary>
        /// The interface values from before an accepted change, waiting for Applied to ask about
        /// them; Applied sets it back to null before asking, so each snapshot is asked about once.
        /// </summary>
        private static Dictionary<string, string> confirm;
        // How long the player has to keep a changed interface setting before it is put back.
        private const int ConfirmSeconds = 15;

        /// <summary>
        /// The binding used by most reflection lookups below: private instance members of the
        /// game's types.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        // How far Indent moves a subsection's labels in.
        private const int SubsectionIndent = 24;

        /// <summary>
        /// Invariant culture with at most two decimals, so 12.345 becomes "12.35%" and 12.5 becomes
        /// "12.5%".
        /// </summary>
        private static string Pct(double v) =>
            v.ToString("0.##", CultureInfo.InvariantCulture) + "%";

        /// <summary>
        /// Zero gets the same "0" value as every other spelling of no inset, so the choice lists
        /// treat them as one entry.
        /// </summary>
        private static FixChoice Percent(double v) =>
            v == 0 ? new FixChoice("0%", "0") : new FixChoice(Pct(v), Pct(v));

        /// <summary>The scale in force now, or Auto when none is set.</summary>
        private static FixChoice CurrentScale()
        {
            // A null scale means none is set; a set scale of 110 gives text "110%" and value
            // "110".
            var scale = FixSettings.UiScale;
            return scale == null ? new FixChoice("Auto", "auto")
                : new FixChoice(scale + "%", scale.Value.ToString());
        }

        /// <summary>The inset as written in the settings, read as percent, pixels or none.</summary>
        private static FixChoice CurrentInset(string text)
        {
            // Case and surrounding spaces are dropped first, so " 40PX " is read the same as
            // "40px", and null reads as empty.
            text = (text ?? string.Empty).Trim().ToLowerInvariant();
            double percent;
            int pixels;
            var invariant = CultureInfo.InvariantCulture;

            // Every spelling of zero, including the empty string, maps to the single "0" choice
            // before any parsing.
            if (text.Length == 0 || text == "0" || text == "0px" || text == "0%")
                return new FixChoice("0%", "0");

            // An explicit percentage such as "12.5%" is parsed with the invariant culture and
            // passed through Percent unchanged.
            if (text.EndsWith("%") &&
                double.TryParse(text.TrimEnd('%').Trim(), NumberStyles.Float, invariant, out percent))
                return Percent(percent);

            // An explicit pixel count such as "40px" becomes text "40 px" and value "40px".
            if (text.EndsWith("px") &&
                int.TryParse(text.Substring(0, text.Length - 2).Trim(), out pixels))
                return new FixChoice(pixels + " px", pixels + "px");

            // A fraction of the screen.
            if (text.Contains(".") || text.Contains(","))
            {
                // A comma is accepted as the decimal mark, so "0,05" and "0.05" both read as the
                // fraction 0.05 and become 5%; "0.0" ends up as the zero choice through Percent.
                if (double.TryParse(text.Replace(',', '.'), NumberStyles.Float, invariant, out percent))
                    return Percent(percent * 100);
            }

            // A bare whole number without a unit, such as "40", is read as pixels.
            if (int.TryParse(text, out pixels))
                return new FixChoice(pixels + " px", pixels + "px");

            // Text that fits none of the spellings gives null, which InsetPercent reads as no
            // inset.
            return null;
        }

        /// <summary>Frames a second, or unlimited.</summary>
        private static FixChoice CurrentFps()
        {
            // Zero or a negative cap both show as "Unlimited" with the value "0".
            var frames = FixSettings.MaxFps;
            return frames > 0
                ? new FixChoice(frames + " FPS", frames.ToString())
                : new FixChoice("Unlimited", "0");
        }

        /// <summary>One combo, labelled, over the standard choices and the current setting
        /// where it isn't among them.</summary>
        internal static aw9 Add(t1 options, string label,
            IEnumerable<FixChoice> standard, FixChoice current, FixChoice fallback)
        {
            // Works on a copy, so the caller's standard sequence is left untouched.
            var choices = standard.ToList();
            // Contains uses FixChoice's own equality; a current setting outside the standard list
            // is added at its end.
            if (current != null && !choices.Contains(current))
                choices.Add(current);

            var box = (aw9)Combo.Invoke(options, new object[] { StyleOnly.A, null, null });
            box.a(choices, null);
            // Because a non-null current is always in the list by now, the fallback is chosen only
            // when current is null.
            box.b(choices.FirstOrDefault(i => i.Equals(current)) ?? fallback);

            // The combo goes into a row of its own under the given label.
            Row.Invoke(options, new object[] { label, box, null, false, true, 0, false });
            return box;
        }

        /// <summary>Adds the tab to the settings dialog, unless there is nothing to put on it.</summary>
        public static void AddTab(t1 options)
        {
            // The tab has rows of its own when any fix is enabled or when the display hooks went
            // in.
            var fixes = FixSettings.ResolutionFix || FixSettings.UiScaleFix ||
                FixSettings.ZoomFix || FixSettings.FrameRateFix || !FixSettings.DisplayHooksFailed;

            // No settings of ours to put in a tab is no tab; neither are any mods'.
            if (!fixes && ModLoader.Mods.Count == 0)
            {
                // The dialog's own rows are still built on this path, just without the extra tab.
                UiHooks.Options(options);

                return;
            }

            // The tab is added before UiHooks.Options runs, so it is placed ahead of anything
            // added there.
            BuildTab(options, TabTitle, page =>
            {
                // With no fixes enabled, no rows of the program's own are listed and only the
                // mods' rows appear.
                ModOptions.ListView(options, page,
                    fixes ? (Action<SettingsPage>)WorksRows : null,
                    WorksStore.Get, WorksStore.Set, WorksStore.Accepted);

                // The body returns no heading positions for TabScroll.
                return null;
            });

            UiHooks.Options(options);
        }

        /// <summary>The rows of the program's own settings, in groups under a heading each.</summary>
        private static void WorksRows(SettingsPage p)
        {
            // Lets group add a separator before every heading except the first, whichever groups
            // turn out to be enabled.
            var first = true;
            Action<string> group = title =>
            {
                if (!first)
                    p.Separator();

                p.Heading(title);
                first = false;
            };

            if (FixSettings.UiScaleFix)
            {
                // Each group is built in its own try, so a failure is logged and the groups after
                // it are still shown.
                try
                {
                    group("Interface");

                    // Auto comes first, then the fixed percentages from 100 to 300.
                    var options = new List<FixChoice>(new[] { new FixChoice("Auto", "auto") }
                        .Concat(new[] { 100, 125, 150, 175, 200, 250, 300 }.Select(v =>
                            new FixChoice(v + "%", v.ToString()))));

                    // The saved scale may be none of the standard ones; add it.
                    var current = CurrentScale();
                    // For example, a saved scale of 110 is appended as "110%", after 300%.
                    if (!options.Contains(current)) options.Add(current);

                    p.Choice("UiScale", "Interface scale",
                        options.Select(c => c.Text).ToArray(), options.Select(c => c.Value).ToArray(),
                        current.Value);

                    // Both insets run from 0 to 50 percent of the screen in steps of 5; WorksStore
                    // converts them to and from the stored spellings.
                    p.Slider("UiInsetX", "Interface inset, sides", 0, 50, 5, 0);
                    p.Slider("UiInsetY", "Interface inset, top and bottom", 0, 50, 5, 0);

                    p.Toggle("BackgroundFit", "Show whole menu backgrounds", false);
                }
                catch (Exception ex) { Failed("Interface", ex); }
            }

            if (FixSettings.ZoomFix)
            {
                try
                {
                    group("Zoom");

                    // Zoom values are percentages from 25 to 400 in steps of 25, each starting
                    // from the current setting.
                    p.Slider("ZoomDefault", "Default zoom", 25, 400, 25, FixSettings.ZoomDefault);
                    p.Slider("ZoomMin", "Zoom out limit", 25, 400, 25, FixSettings.ZoomMin);
                    p.Slider("ZoomMax", "Zoom in limit", 25, 400, 25, FixSettings.ZoomMax);
                }
                catch (Exception ex) { Failed("Zoom", ex); }
            }

            if (FixSettings.FrameRateFix)
            {
                try
                {
                    group("Frame rate");

                    // Unlimited comes first, stored as "0", then the fixed caps from 30 to 240.
                    var options = new List<FixChoice>(new[] { new FixChoice("Unlimited", "0") }
                        .Concat(new[] { 30, 60, 120, 144, 165, 240 }.Select(f =>
                            new FixChoice(f + " FPS", f.ToString()))));

                    var current = CurrentFps();
                    // A saved cap outside the list, such as 75, is appended as "75 FPS".
                    if (!options.Contains(current)) options.Add(current);

                    p.Choice("MaxFps", "Frame rate cap",
                        options.Select(c => c.Text).ToArray(), options.Select(c => c.Value).ToArray(),
                        current.Value);
                }
                catch (Exception ex) { Failed("Frame rate", ex); }
            }

            // The group appears when either of its rows does; each row inside checks its own
            // condition again.
            if (!FixSettings.DisplayHooksFailed || FixSettings.ResolutionFix)
            {
                try
                {
                    group("Misc");

                    if (!FixSettings.DisplayHooksFailed)
                    {
                        p.Toggle("HalfPixelFix", "Half-pixel fix", true);
                        p.Note("Draws the world on whole pixels, lined up with the interface. Without " +
                               "it the game draws the world half a pixel off (a leftover from Direct3D " +
                               "9), which shows as thin lines along floor tiles, railings and props on " +
                               "some graphics cards.");
                    }

                    if (FixSettings.ResolutionFix)
                    {
                        p.Toggle("SaveScreenshots", "1080p save screenshots", true);
                        p.Note("The picture in the save list. On screens wider or taller than 2048 " +
                               "pixels the game keeps only their top-left corner; this shows what a " +
                               "1920x1080 screen would.");
                    }
                }
                catch (Exception ex) { Failed("Misc", ex); }
            }
        }

        /// <summary>
        /// One tab on the settings dialog: a page added to the dialog's tabs, with the rows
        /// the body builds on it. The page's height is lifted while the rows are built and
        /// put back afterwards.
        /// </summary>
        internal static void BuildTab(t1 options, string name, Func<cvh, List<int>> build)
        {
            try
            {
                // The page is named and added to the dialog's tab collection before the tabs are
                // fitted, so FitTabs counts it.
                var page = new cvh();
                ((euz)page).g(name);

                var tabs = (dpg)Tabs.GetValue(options);
                ((Collection<cvh>)tabs.n()).Add(page);
                FitTabs(options, tabs);
                // The dialog's page field now points at the new page, so the rows built next land
                // on it.
                Page.SetValue(options, page);

                // The page's current size is kept in clip so it can be put back once the rows are
                // built.
                var clip = ((euz)page).a3();
                ((euz)page).d(new esj(UnderrailDropdownScroll.W(clip), 100000));
                StartTab.Invoke(options, null);

                List<int> headings = null;
                // A failing body is logged and the tab is still finished; headings then stays
                // null.
                try { headings = build(page); }
                catch (Exception ex) { Failed(name + " tab", ex); }

                // These calls sit in their own try so a failure here is logged and the size is
                // still restored and the scrolling still attached.
                try
                {
                    EndTab.Invoke(options, null);
                    StartTab.Invoke(options, null);
                }
                catch (Exception ex) { Failed("tab end", ex); }

                ((euz)page).d(clip);
                // TabScroll receives the page with its restored size and the heading positions the
                // body returned.
                TabScroll.Attach(options, page, headings);
            }
            catch (Exception ex)
            {
                // Any other failure is logged as a warning and the dialog carries on; if it
                // happens after the page was added, the page stays among the tabs.
                Log.Warn("options: the " + name + " tab failed: " + ex);
            }
        }

        /// <summary>
        /// Narrows the tabs where they no longer fit across the tab strip.
        /// </summary>
        private static void FitTabs(t1 options, dpg tabs)
        {
            var count = ((Collection<cvh>)tabs.n()).Count;
            // No tabs means nothing to narrow, and it keeps the division below from dividing by
            // zero.
            if (count == 0) return;

            var size = tabs.q();
            var overlap = (esj)TabOverlap.Invoke(tabs, null);
            var width = UnderrailDropdownScroll.W(size);
            var height = UnderrailDropdownScroll.H(size);
            var shown = UnderrailDropdownScroll.W(overlap);
            // Two pixels less than the tab strip's own width is the room the tabs are fitted into.
            var screen = UnderrailDropdownScroll.W(((euz)tabs).a3()) - 2;
            Log.Write("options: tabs " + count + " x " + width + " (overlap " + shown + ") in " + screen +
                (screen < (width - shown) * count + shown ? ": narrowed" : ""));

            // Tabs overlap by shown, so count tabs of width fit fill screen; for example screen
            // 798, overlap 20 and 5 tabs give 778 / 5 + 20 = 175 in integer division.
            var fit = (screen - shown) / count + shown;
            // Tabs are only ever narrowed, never widened; tabs 200 wide become 175 in the example
            // above, keeping their height.
            if (fit < width)
                TabSize.Invoke(tabs, new object[] 
                {
                    new esj(fit, height)
                });
        }

        /// <summary>
        /// These one-line helpers give the other option code access to the dialog's private row
        /// building and its layout fields, through the handles looked up below.
        /// </summary>
        internal static void HeadingRow(t1 options, string title) => Heading.Invoke(options, new object[] { title });

        internal static int RowY(t1 options) => (int)RowField.GetValue(options);

        internal static void SetRowY(t1 options, int y) => RowField.SetValue(options, y);

        internal static int Left(t1 options) => (int)LeftField.GetValue(options);

        internal static avo Label(t1 options, int width) =>
            (avo)NewLabel.Invoke(options, new object[] { width });

        internal static void PlaceRow(t1 options, euz control) => Place.Invoke(options, new object[] { control });

        /// <summary>
        /// The separator is always added with false as its only argument.
        /// </summary>
        internal static void SeparatorRow(t1 options) =>
            Separator.Invoke(options, new object[] { false });

        /// <summary>
        /// The same row call as in Add, with a caller-made control.
        /// </summary>
        internal static void ControlRow(t1 options, string label, euz control) =>
            Row.Invoke(options, new object[] { label, control, null, false, true, 0, false });

        /// <summary>
        /// A button styled the way the dialog styles its own, widened to fit its text.
        /// </summary>
        internal static dak NewButton(t1 options, string text, Action click, bool compact = false)
        {
            var button = new dak();
            ((euz)button).g(text);
            // Styled first, so the size set below starts from the size the dialog's styling gives.
            StyleButton.Invoke(options, new object[] { button, wj.a() });

            var resources = dr3.a();
            // The font is looked up only when both the resources and the button's font name exist;
            // otherwise the size is left as styled.
            var font = resources == null || button.k() == null
                ? null : resources.GetResource<SpriteFont>(button.k());
            if (font != null)
            {
                // Measured text plus a margin of 40, or of SubsectionIndent when compact.
                var width = (int)font.MeasureString(((euz)button).ai()).X + (compact ? SubsectionIndent : 40);
                ((euz)button).d(new esj(compact ? width : Math.Max(
                    UnderrailDropdownScroll.W(((euz)button).a3()), width),
                    UnderrailDropdownScroll.H(((euz)button).a3())));
            }

            // Done after sizing, on the finished button.
            e4z.j(button);

            // click takes no arguments, so the sender and the event data are dropped.
            button.c(delegate (object sender, b25 e) { click();
            });

            return button;
        }

        /// <summary>
        /// One of the settings dialog's own sliders, lined up with the rows before it, that
        /// snaps to whole steps as it is moved.
        /// </summary>
        internal static oz SliderRow(t1 options, cvh page, string key, string label,
            int value, int min, int max, int step, bool percent = true, 
            Func<int, string> text = null)
        {
            // The slider's value is passed divided by 100, with a second step value of at least
            // 25, and no change handler of the caller's.
            Slider.Invoke(options, new object[]
            {
                key, label, value / 100f, min, max, step, Math.Max(step, 25), percent, null, text, false
            });

            // The dialog keeps its sliders in a dictionary under their keys; the "as" cast gives
            // null if the key holds something else.
            var slider = ((System.Collections.IDictionary)Sliders.GetValue(options))[key] as oz;
            AlignSlider(page, slider);

            // The value it was put out with, so Moved can tell whether the user changed it.
            if (slider != null)
            {
                // ConditionalWeakTable.Add throws on a key already present, so any earlier start
                // value for the same slider is removed first.
                SliderStart.Remove(slider);
                SliderStart.Add(slider, slider.l());
            }

            if (slider != null)
            {
                // Every change is snapped to the nearest whole step from min and clamped to the
                // range; with min 25 and step 25, 37 snaps back to 25 and 38 snaps to 50.
                slider.f((object sender, c1 e) =>
                {
                    var raw = slider.l();
                    var snapped = Math.Max(min, Math.Min(max,
                        min + (int)Math.Round((raw - min) / (double)step) * step));

                    // Only a value off the grid is written back.
                    if (snapped != raw) slider.e(snapped);
                });
            }

            return slider;
        }

        /// <summary>Whether the user has moved a slider since this program put it out.</summary>
        internal static bool Moved(oz slider) =>
            slider != null && (!SliderStart.TryGetValue(slider, out var start) || (int)start != slider.l());

        /// <summary>
        /// The combo factory is generic, so it is closed over StyleOnly before it can be invoked.
        /// </summary>
        private static readonly MethodInfo Combo = typeof(t1)
            .GetMethod("CreateComboBoxFromEnum", Private).MakeGenericMethod(typeof(StyleOnly));

        /// <summary>
        /// Several private methods share the name "a", so the row method is picked by its exact
        /// parameter list; Single throws while the class is first set up if not exactly one
        /// matches.
        /// </summary>
        private static readonly MethodInfo Row = typeof(t1).GetMethods(Private)
            .Single(m => m.Name == "a" && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(
                new[] { typeof(string), typeof(euz), typeof(euz), typeof(bool), typeof(bool), typeof(int), typeof(bool) }));

        private static readonly FieldInfo Page = typeof(t1).GetField("s", Private);
        private static readonly FieldInfo Tabs = typeof(t1).GetField("u", Private);
        private static readonly MethodInfo Heading = typeof(t1).GetMethod("a", Private, null, new[] { typeof(string) }, null);
        private static readonly MethodInfo Separator = typeof(t1).GetMethod("a", Private, null, new[] { typeof(bool) }, null);
        private static readonly MethodInfo Slider = typeof(t1).GetMethod("a", Private, null, new[]
        {
            typeof(string), typeof(string), typeof(float), typeof(int), typeof(int), typeof(int), typeof(int),
            typeof(bool), typeof(EventHandler<c1>), typeof(Func<int, string>), typeof(bool)
        }, null);
        private static readonly FieldInfo Sliders = typeof(t1).GetField("a9", Private);
        private static readonly MethodInfo EndTab = typeof(t1).GetMethod("f", Private, null, Type.EmptyTypes, null);
        private static readonly MethodInfo StartTab = typeof(t1).GetMethod("g", Private, null, Type.EmptyTypes, null);
        /// <summary>
        /// Only a method declared on dpg itself counts, not an inherited one of the same name and
        /// return type.
        /// </summary>
        private static readonly MethodInfo TabOverlap = typeof(dpg).GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .First(m => m.Name == "p" && m.DeclaringType == typeof(dpg) && m.ReturnType == typeof(esj));
        private static readonly MethodInfo TabSize = typeof(dpg).GetMethod("b", BindingFlags.Instance | BindingFlags.Public, null,
            new[] { typeof(esj) }, null);
        private static readonly FieldInfo RowField = typeof(t1).GetField("r", Private);
        private static readonly FieldInfo LeftField = typeof(t1).GetField("e", Private);
        private static readonly MethodInfo NewLabel = typeof(t1).GetMethod("a", Private, null, new[] { typeof(int) }, null);
        private static readonly MethodInfo Place = typeof(t1).GetMethod("b", Private, null, new[] { typeof(euz) }, null);
        /// <summary>
        /// The button styling method is static, unlike the other handles here.
        /// </summary>
        private static readonly MethodInfo StyleButton = typeof(t1).GetMethod("a",
            BindingFlags.Static | Private, null, new[] { typeof(dak), typeof(wj) }, null);
        /// <summary>Keyed and weakly held, so a value never outlives its slider.</summary>
        private static readonly ConditionalWeakTable<oz, object> SliderStart = new ConditionalWeakTable<oz, object>();

        /// <summary>The key capture field of the game's hotkey dialog, taken off that dialog.</summary>
        internal static clf NewKeyField(Hotkey slot)
        {
            // A whole hotkey dialog is built for the slot only to take its field.
            var dialog = new cbx(slot);
            var field = (clf)CaptureField.GetValue(dialog);
            // The field is detached from the hotkey dialog and set at the origin, so the caller
            // can place it in its own layout.
            Ui.Remove(UiElement.Of(field));
            UnderrailDropdownScroll.Move(field, 0, 0);
            return field;
        }

        /// <summary>
        /// The capture field is found by its type, not its name: the first private field that can
        /// hold a clf.
        /// </summary>
        private static readonly FieldInfo CaptureField =
            typeof(cbx).GetFields(Private).FirstOrDefault(f => typeof(clf).IsAssignableFrom(f.FieldType));

        /// <summary>
        /// Shared by NewTick and TickBox.
        /// </summary>
        private static readonly MethodInfo NewTickBox = typeof(t1).GetMethod("b", Private, null, new[] { typeof(bool) }, null);

        /// <summary>The toggle on its own, without a row.</summary>
        internal static cao NewTick(t1 options, bool value) => (cao)NewTickBox.Invoke(options, new object[] { value });

        /// <summary>
        /// A toggle with its label, in a row of its own.
        /// </summary>
        internal static cao TickBox(t1 options, string label, bool value)
        {
            // The row call differs from ControlRow only in its fourth argument, which is true
            // here.
            var tab = (cao)NewTickBox.Invoke(options, new object[] { value });
            Row.Invoke(options, new object[] { label, tab, null, true, true, 0, false });
            return tab;
        }
        /// <summary>
        /// The dialog method is found by its shape: the only public static "a" on bnr with twelve
        /// parameters, the first of them an esj.
        /// </summary>
        private static readonly MethodInfo Dialog = typeof(bnr)
            .GetMethods(BindingFlags.Static | BindingFlags.Public)
            .Single(m => m.Name == "a" && m.GetParameters().Length == 12 && m.GetParameters()[0].ParameterType == typeof(esj));

        /// <summary>An inset in percent of the screen's width (sides) or height, whatever
        /// spelling the settings hold it in.</summary>
        private static int InsetPercent(string text, bool sides)
        {
            // The text is brought to one spelling first, so "0.05", "5%" and " 5 % " all give the
            // value "5%".
            var inset = CurrentInset(text);
            if (inset == null || inset.Value == "0")
                return 0;

            double percent;
            // A percentage is rounded to whole percent, so 12.5% gives 12, under .NET's
            // round-half-to-even.
            if (inset.Value.EndsWith("%") &&
                double.TryParse(inset.Value.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out percent))
                return (int)Math.Round(percent);

            int pixels;
            // Pixels are converted against the side the inset applies to: width for the sides,
            // height for top and bottom.
            var screen = sides ? UiScaleFix.ScreenWidth : UiScaleFix.ScreenHeight;
            // For example 96px on a 1920-wide screen gives 96 * 100 / 1920 = 5; with no known
            // screen size the result is 0.
            if (inset.Value.EndsWith("px") &&
                int.TryParse(inset.Value.Substring(0, inset.Value.Length - 2), out pixels) && screen > 0)
                return (int)Math.Round(pixels * 100d / screen);

            return 0;
        }

        /// <summary>Moves a slider and the control after it right by half again the gap to the
        /// control before it, and widens that control by as much.</summary>
        private static void AlignSlider(cvh page, oz slider)
        {
            // No slider, or a slider that is not on the page or is its first control, is left
            // where it is.
            if (slider == null) return;

            var controls = ((euz)page).al().Cast<euz>().ToList();
            var index = controls.IndexOf(slider);
            if (index < 1) return;

            // Positions are read through the public Location property by reflection.
            var location = typeof(euz).GetProperty("Location");
            Func<euz, object> at = c => location.GetValue(c, null);

            // For example, a slider at x 300 after a control at x 200 gives a shift of round(1.5 *
            // 100) = 150.
            var shift = (int)Math.Round(1.5 * (UnderrailDropdownScroll.X(at(slider)) -
                UnderrailDropdownScroll.X(at(controls[index - 1]))));
            if (shift == 0) return;

            // The slider and the control right after it, if any, both move by the shift and keep
            // their y.
            foreach (var control in new euz[] { slider, index + 1 < controls.Count ? controls[index + 1] : null })
            {
                if (control != null)
                    UnderrailDropdownScroll.Move(control,
                        UnderrailDropdownScroll.X(at(control)) + shift, UnderrailDropdownScroll.Y(at(control)));
            }

            // The control before the slider grows by the same shift, so it still reaches up to the
            // slider.
            var before = controls[index - 1];
            before.d(new esj(UnderrailDropdownScroll.W(before.a3()) + shift, UnderrailDropdownScroll.H(before.a3())));
        }

        /// <summary>Moves the leftmost labels from the given control on in by SubsectionIndent,
        /// narrowing them by as much.</summary>
        internal static void Indent(cvh page, int from)
        {
            var location = typeof(euz).GetProperty("Location");
            // Controls before index from are left alone, so only the rows added since then are
            // indented.
            var controls = ((euz)page).al().Cast<euz>().Skip(from).ToList();
            if (controls.Count == 0) return;

            // The leftmost x among the labels, or 0 when there are none.
            var left = controls.OfType<avo>()
                .Select(c => UnderrailDropdownScroll.X(location.GetValue(c, null)))
                .DefaultIfEmpty(0).Min();

            foreach (var label in controls.OfType<avo>())
            {
                var at = location.GetValue(label, null);
                // Only labels at exactly the leftmost x move; with labels at 10 and 210, only the
                // one at 10 moves, to 34.
                if (UnderrailDropdownScroll.X(at) != left) continue;

                // Moved right by the indent and narrowed by as much, but never below a width of 1.
                UnderrailDropdownScroll.Move(label, left + SubsectionIndent, UnderrailDropdownScroll.Y(at));
                ((euz)label).d(new esj(Math.Max(1, UnderrailDropdownScroll.W(((euz)label).a3()) - SubsectionIndent),
                    UnderrailDropdownScroll.H(((euz)label).a3())));
            }
        }

        /// <summary>
        /// Gives other option code the same log line the rows of this tab use.
        /// </summary>
        internal static void TabFailed(string what, Exception ex) => Failed(what, ex);

        private static void Failed(string what, Exception ex) =>
            Log.Write("options: the " + what + " rows failed: " + ex);

        /// <summary>A confirmation box in the game's own toolkit.</summary>
        private sealed class Confirm : eyp
        {
            /// <summary>
            /// The interface values to write back when the player does not keep the change.
            /// </summary>
            private readonly Dictionary<string, string> previous;

            public Confirm(Dictionary<string, string> previous) => this.previous = previous;

            public void g0(string button)
            {
                // Only the Keep button's id keeps the new settings; any other id that reaches here
                // reverts them.
                if (button == "K")
                {
                    Log.Write("options: interface settings kept");

                    return;
                }

                // Each saved value is written back, including an empty string for a setting that
                // had none before.
                foreach (var pair in previous) FixSettings.SetValue(pair.Key, pair.Value);

                Log.Write("options: interface settings reverted");
                // Applied is called straight away with relayout raised, so the old values are laid
                // out at once; confirm is already null by then, so no second question is asked.
                relayout = true;
                Applied();
            }
        }

        /// <summary>
        /// The rows' reads and writes. Get answers in the rows' own units, a count of percent
        /// for the insets; Set writes an inset as a percentage. Accepted arms the confirmation
        /// for changed interface settings.
        /// </summary>
        private static class WorksStore
        {
            /// <summary>The interface settings as they were before the first change of a round.</summary>
            private static Dictionary<string, string> before;

            /// <summary>
            /// Values come back as the rows expect them: choice values, whole percentages for the
            /// insets, and "1" or "0" for toggles.
            /// </summary>
            internal static string Get(string key) => key == null ? FixSettings.Raw(key) : key switch
            {
                "UiScale" => CurrentScale().Value,
                "UiInsetX" => InsetPercent(FixSettings.UiInsetX, true).ToString(CultureInfo.InvariantCulture),
                "UiInsetY" => InsetPercent(FixSettings.UiInsetY, false).ToString(CultureInfo.InvariantCulture),
                "BackgroundFit" => FixSettings.BackgroundFit ? "1" : "0",
                "SaveScreenshots" => FixSettings.SaveScreenshots ? "1" : "0",
                "HalfPixelFix" => FixSettings.HalfPixelFix ? "1" : "0",
                "ZoomDefault" => FixSettings.ZoomDefault.ToString(CultureInfo.InvariantCulture),
                "ZoomMin" => FixSettings.ZoomMin.ToString(CultureInfo.InvariantCulture),
                "ZoomMax" => FixSettings.ZoomMax.ToString(CultureInfo.InvariantCulture),
                "MaxFps" => CurrentFps().Value,
                _ => FixSettings.Raw(key),
            };

            internal static void Set(string key, string value)
            {
                // The insets are written as a percentage.
                if (key == "UiInsetX" || key == "UiInsetY")
                    value = value == "0" ? "0" : value + "%";

                // The snapshot is taken on the first interface write of a round and covers all
                // three interface settings, so later writes in the same round cannot overwrite the
                // earlier values.
                if (before == null && Interface.Contains(key))
                    before = Interface.ToDictionary(k => k, k => FixSettings.Raw(k) ?? string.Empty);

                FixSettings.SetValue(key, value);
                // Keys are recorded so Accepted can tell which follow-up work the round needs.
                changed.Add(key);
                Log.Write("options: " + key + "=" + value);
            }

            internal static void Accepted()
            {
                // An interface change hands its snapshot to confirm for Applied to ask about, and
                // clears before so the next round takes a fresh one.
                if (before != null)
                {
                    confirm = before;
                    relayout = true;
                    before = null;
                }

                // These settings need a new layout too, but are not asked about.
                if (changed.Contains("BackgroundFit") || changed.Contains("ZoomDefault"))
                    relayout = true;

                // A new frame-rate cap is put in force at once, without a layout.
                if (changed.Contains("MaxFps"))
                    FrameRate.Reapply();

                // Cleared at the end of every round, whatever it held.
                changed.Clear();
            }

            private static readonly string[] Interface = { "UiScale", "UiInsetX", "UiInsetY" };

            /// <summary>
            /// Compared without case, so a key such as "maxfps" counts as "MaxFps".
            /// </summary>
            private static readonly HashSet<string> changed =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public static void Save(t1 options) => ModOptions.Save(options);

        /// <summary>
        /// After an apply that changed something that needs it: re-applies the display mode,
        /// lays the interface out again and asks whether to keep changed interface settings.
        /// </summary>
        public static void Applied()
        {
            // Does nothing unless Accepted or a revert asked for it; the flag is cleared before
            // the work, so an exception does not repeat it on the next call.
            if (!relayout) return;
            relayout = false;

            try
            {
                // The display mode is applied first and the fixed zoom last, after the layout
                // steps in between.
                UnderrailDisplayModes.Reapply();

                bl9.b();

                // The service step is skipped when no such service is registered.
                var service = bpo.GetService<ps>();
                if (service != null) service.anc();

                UnderrailDisplayModes.ApplyFixedZoom();

                Log.Write("options: interface laid out again");

                // If an earlier step throws, confirm is left as it is and the question waits for a
                // later layout.
                if (confirm != null)
                {
                    var previous = confirm;
                    // Cleared before asking, so the Applied run by a revert does not ask again.
                    confirm = null;
                    Ask(previous);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("applying UnderRailWorks options failed: " + ex);
            }
        }

        /// <summary>And put them back if the player doesn't keep them.</summary>
        private static void Ask(Dictionary<string, string> previous)
        {
            // The box is owned by the first cef on the host's screen, or by nothing when there is
            // none.
            euz owner = null;
            var host = bpo.GetService<bcm>();
            if (host != null && host.aau() != null)
                owner = host.aau().al().OfType<cef>().FirstOrDefault();

            // A 500 by 250 box with a countdown of ConfirmSeconds * 1000 = 15000 milliseconds and
            // two buttons whose ids K and R are what Confirm.g0 receives.
            Dialog.Invoke(null, new object[]
            {
                new esj(500, 250), new Confirm(previous), "Interface settings",
                "Do you want to keep the new interface settings? They will be put back in {0} second(s).",
                null, "R", null, null, ConfirmSeconds * 1000,
                new[] { new cpk("K", "Keep", true), new cpk("R", "Revert", true) }, owner, owner
            });
        }
    }
}
