/*
 * Supplies the game's table of display modes and fits each mode's interface and zoom to the
 * screen. Extend adds every mode the default graphics adapter reports, within the allowed size
 * range, as new entries keyed by the packed width and height. ScaleForUi sets each entry's
 * interface tiers and SetFixedZoom its fixed zoom, once per entry as recorded in scaled and
 * zoomed. Original saves the stock values before anything changes them, which lets Reapply restore
 * them and run both passes again. The zoom helpers convert between stored zoom and the values
 * shown, using the current mode's size, ScaleRules.Ui and the zoom settings.
 */
namespace UnderRailWorks.Internal {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;

    /// <summary>
    /// The display modes offered in the settings. With the resolution fix on, every mode the
    /// display reports is added to the game's table. Every mode's UI size tiers and fixed zoom are
    /// adjusted to the area ScaleRules lays out, and the stock values are kept so they can be
    /// restored.
    /// </summary>
    public static class UnderrailDisplayModes {

        /// <summary>
        /// Serializes Extend, so concurrent callers cannot add modes to the table twice.
        /// </summary>
        private static readonly object Gate = new object();
        internal static readonly Type AdapterType = typeof(GraphicsAdapter);
        /// <summary>
        /// The game's first-seen values for each entry, written by Original before ScaleForUi or
        /// SetFixedZoom change anything.
        /// </summary>
        private static readonly Dictionary<egd, Stock> stock = new Dictionary<egd, Stock>();
        /// <summary>
        /// Entries whose tiers are already set; Reapply clears it so they can be derived again.
        /// </summary>
        private static readonly HashSet<egd> scaled = new HashSet<egd>();
        private static readonly HashSet<egd> zoomed = new HashSet<egd>();
        /// <summary>
        /// Reads public field "a" of the object that os.aq1().g() returns; ApplyFixedZoom and
        /// Screen unbox the value as a mode key.
        /// </summary>
        private static readonly FieldInfo ResolutionField = typeof(cnt).GetField("a");

        // The smallest mode added from the display's list.
        private const int MinWidth = 1024;
        private const int MinHeight = 720;
        /// <summary>
        /// Set only after a read that reported at least one mode, so a failed or empty read is
        /// retried on the next call.
        /// </summary>
        private static bool extended;

        // A mode key holds the width in its high 16 bits and the height in its low 16 bits.
        public const int MaxModeWidth = 32767;
        /// <summary>
        /// Width is capped at 32767 so that shifting it left by 16 keeps the packed key from
        /// turning negative.
        /// </summary>
        public const int MaxModeHeight = 65535;
        /// <summary>
        /// The last table handed to ScaleForUi, kept so Reapply can redo that table.
        /// </summary>
        private static Dictionary<TimelapseVertigo.Common.Settings.DisplayResolution, egd> lastTable;
        // Zoom settings are in standard units: the shorter side against 1080.
        private const double StandardHeight = 1080d;

        /// <summary>
        /// Enumerated lazily through reflection, so any failure shows up while Extend iterates,
        /// inside its try block.
        /// </summary>
        private static IEnumerable<KeyValuePair<int, int>> ReadModes() {
            Type t = AdapterType;
            object adapter = t.GetProperty("DefaultAdapter", BindingFlags.Static | BindingFlags.Public)
                              .GetValue(null, null);
            var modes = (System.Collections.IEnumerable)t
                .GetProperty("SupportedDisplayModes").GetValue(adapter, null);
            foreach (object mode in modes) {
                Type mt = mode.GetType();
                yield return new KeyValuePair<int, int>(
                    (int)mt.GetProperty("Width").GetValue(mode, null),
                    (int)mt.GetProperty("Height").GetValue(mode, null));
            }
        }

        /// <summary>Packs a mode size into the game's key structure: width high, height low.</summary>
        public static TimelapseVertigo.Common.Settings.DisplayResolution
            ModeKey(int w, int h) { return (TimelapseVertigo.Common.Settings.DisplayResolution)((w << 16) | h); }
        public static bool TryModeSize(
            TimelapseVertigo.Common.Settings.DisplayResolution key, out int w, out int h) {
            int packed = (int)key;
            w = packed >> 16;
            h = packed & 0xFFFF;
            // Unpacks any key; it returns true only for sizes of at least 1024 x 720, and Get
            // treats other keys as 1920 x 1080.
            return w >= MinWidth && h >= MinHeight;
        }

        public static string Label(egd e) {
            // Shows the plain size when the resolution fix is on or e.e.X is above 20; otherwise
            // adds e.e.X and e.e.Y after the size.
            return FixSettings.ResolutionFix || e.e.X > 20
                ? string.Format("{0} x {1}", e.a, e.b)
                : string.Format("{0} x {1} ({2}:{3})", e.a, e.b, e.e.X, e.e.Y);
        }

        /// <summary>
        /// The desktop's current resolution, read from the default graphics adapter.
        /// </summary>
        public static bool TryDesktopSize(out int w, out int h) {
            // Starts from zero, so a partial read that set only the width still returns false.
            w = h = 0;
            try {
                Type t = AdapterType;
                object adapter = t.GetProperty("DefaultAdapter", BindingFlags.Static | BindingFlags.Public)
                                  .GetValue(null, null);
                object mode = t.GetProperty("CurrentDisplayMode").GetValue(adapter, null);
                w = (int)mode.GetType().GetProperty("Width").GetValue(mode, null);
                h = (int)mode.GetType().GetProperty("Height").GetValue(mode, null);
            }
            catch (Exception ex) { Log.Warn("could not read the desktop resolution: " + ex.Message); }
            return w > 0 && h > 0;
        }

        /// <summary>The game's size tiers for a window area.</summary>
        private static void Tiers(
            int w, int h,
            out TimelapseVertigo.Common.Settings.UiSize uiSize,
            out TimelapseVertigo.Common.Settings.InterfaceElementSize2 elements) {
            // For example, 2560 x 1440 gives UI tier 4 and element tier 3; 1920 x 1080 gives 3 and
            // 2; 1366 x 768 gives 2 and 1.
            uiSize = h > 1200 ? (TimelapseVertigo.Common.Settings.UiSize)4
                : h <= 800 || w < 1200 ? (TimelapseVertigo.Common.Settings.UiSize)2
                : (TimelapseVertigo.Common.Settings.UiSize)3;
            if (h > 1440) { elements = (TimelapseVertigo.Common.Settings.InterfaceElementSize2)4; }
            else if (h > 1080) { elements = (TimelapseVertigo.Common.Settings.InterfaceElementSize2)3; }
            else if (h == 1080) { elements = (TimelapseVertigo.Common.Settings.InterfaceElementSize2)2; }
            else { elements = h < 800 || w < 1200 ? (TimelapseVertigo.Common.Settings.InterfaceElementSize2)1 : (TimelapseVertigo.Common.Settings.InterfaceElementSize2)2; }
        }

        private static egd Make(
            TimelapseVertigo.Common.Settings.DisplayResolution key, int w, int h) {
            TimelapseVertigo.Common.Settings.UiSize ui;
            TimelapseVertigo.Common.Settings.InterfaceElementSize2 elements;
            Tiers(w, h, out ui, out elements);
            // The fixed zoom: 2 above 1440, 1.5 from 1080, else 1.
            float grid = h > 1440 ? 2f : h >= 1080 ? 1.5f : 1f;
            return new egd(key, w, h, ui, ui, elements, grid);
        }

        private static Stock Original(egd e) {
            Stock s;
            // Records the values only the first time an entry is seen, so later changes never
            // replace the stock copy.
            if (!stock.TryGetValue(e, out s)) { stock[e] = s = new Stock { F = e.f, G = e.g, C = e.c, H = e.h }; }
            return s;
        }

        /// <summary>Puts every listed mode back to how the game reported it, then applies the current settings again.</summary>
        public static void Reapply() {
            if (lastTable == null) { return; }
            // Restores before clearing and reapplying. Without the zoom fix, SetFixedZoom derives
            // the zoom from the entry's current value, so a second pass without the restore would
            // divide an already divided value.
            foreach (egd e in lastTable.Values) {
                Stock o = Original(e);
                e.f = o.F; e.g = o.G; e.c = o.C; e.h = o.H;
            }
            scaled.Clear();
            zoomed.Clear();
            ScaleForUi(lastTable);
            SetFixedZoom(lastTable);
        }

        /// <summary>
        /// Hands the current mode's fixed zoom to the game's settings.
        /// </summary>
        public static void ApplyFixedZoom() {
            var os = bpo.GetService<cnk>();
            if (os == null || os.aq1() == null) { return; }
            TimelapseVertigo.Common.Settings.DisplayResolution
                current = (TimelapseVertigo.Common.Settings.DisplayResolution)ResolutionField.GetValue(os.aq1().g());
            // The value set by SetFixedZoom for this mode is passed to ar1.
            egd e = efw.a(current);
            os.ar1(e.h, true);
        }

        private static void ScaleForUi(
            Dictionary<TimelapseVertigo.Common.Settings.DisplayResolution, egd> table) {
            // Remembered even for the entries skipped below, so Reapply covers the whole table.
            lastTable = table;
            // Once per entry (Reapply undoes the record), derived from the stock values.
            foreach (egd e in table.Values) {
                if (!scaled.Add(e)) { continue; }
                // Saves the stock values before the first change to this entry.
                Original(e);
                ScaleRules.Area area = ScaleRules.Layout(e.a, e.b);
                // A layout at scale 1 that fills the mode leaves the game's own tiers in place.
                if (area.K == 1f && area.Width == e.a && area.Height == e.b) { continue; }
                // The game's UI size tiers for the area laid out, in unscaled pixels.
                TimelapseVertigo.Common.Settings.UiSize ui;
                TimelapseVertigo.Common.Settings.InterfaceElementSize2 elements;
                // For example, an area of 3840 x 2160 at K = 2 is tiered as 1920 x 1080: UI tier
                // 3, element tier 2.
                Tiers((int)Math.Round(area.Width / area.K), (int)Math.Round(area.Height / area.K),
                      out ui, out elements);
                e.f = ui;
                e.g = ui;
                e.c = elements;
            }
        }

        // The shorter side of a mode in standard units.
        private static double Standard(int w, int h) { return Math.Min(w, h) / StandardHeight; }

        public static float MinZoom() {
            int w, h; Screen(out w, out h);
            // Without the zoom fix, the minimum is 1 before the division by ScaleRules.Ui.
            double standard = FixSettings.ZoomFix ? Standard(w, h) * FixSettings.ZoomMin / 100.0 : 1.0;
            return (float)(standard / ScaleRules.Ui(w, h));
        }

        public static float MaxZoom() {
            int w, h; Screen(out w, out h);
            // The larger of the two settings is used, so the maximum never falls below MinZoom.
            // Without the fix, the maximum is 3 above a width of 1920 and 2 otherwise.
            double standard = FixSettings.ZoomFix ? Standard(w, h) * Math.Max(FixSettings.ZoomMin, FixSettings.ZoomMax) / 100.0 : (w > 1920 ? 3.0 : 2.0);
            return (float)(standard / ScaleRules.Ui(w, h));
        }

        /// <summary>One zoom adjustment step for the current screen.</summary>
        public static float ZoomStep(float step) {
            int w, h; Screen(out w, out h);
            double standard = FixSettings.ZoomFix ? Math.Min(w, h) / StandardHeight : 1.0;
            return (float)(step * standard / ScaleRules.Ui(w, h));
        }

        /// <summary>Stored value to shown value.</summary>
        public static float ShownZoom(float stored) {
            int w, h; Screen(out w, out h);
            // The inverse of the scaling in MinZoom: a stored MinZoom shows as ZoomMin / 100 with
            // the fix on, because the Ui and standard factors cancel.
            double drawn = stored * ScaleRules.Ui(w, h);
            return (float)(FixSettings.ZoomFix ? drawn / Standard(w, h) : drawn);
        }

        // Per mode: the region drawn differs per mode, and the value is stored in drawn px.
        private static void SetFixedZoom(Dictionary<TimelapseVertigo.Common.Settings.DisplayResolution, egd> table) {
            foreach (egd e in table.Values) {
                if (!zoomed.Add(e)) { continue; }
                Original(e);
                // Without the zoom fix, this divides the stock zoom from Make or the game, which
                // is why Reapply restores that value before running this again.
                double standard = FixSettings.ZoomFix ? Standard(e.a, e.b) * FixSettings.ZoomDefault / 100.0 : e.h;
                e.h = (float)(standard / ScaleRules.Ui(e.a, e.b));
            }
        }

        private static void Screen(out int w, out int h) {
            // Kept as 1920 x 1080 when the service or its settings are missing, or when the lookup
            // throws.
            w = 1920; h = 1080;
            try {
                var os = bpo.GetService<cnk>();
                if (os == null || os.aq1() == null) { return; }
                egd e = efw.a((TimelapseVertigo.Common.Settings.DisplayResolution)ResolutionField.GetValue(os.aq1().g()));
                w = e.a; h = e.b;
            }
            catch { }
        }

        private static void Extend(
            Dictionary<TimelapseVertigo.Common.Settings.DisplayResolution, egd> table) {
            lock (Gate) {
                if (extended) { return; }
                // Lines are gathered and written after the work; slot 0 is replaced by the count
                // once the loop finishes.
                var log = new List<string> { string.Empty };   // [0] is the count, flushed at the end
                try {
                    // Width and height are packed into a long so that sizes already in the table,
                    // or reported twice, are added only once.
                    var known = new HashSet<long>(table.Values.Select(
                        delegate(egd e) { return ((long)e.a << 32) | (uint)e.b; }));
                    int reported = 0;
                    foreach (KeyValuePair<int, int> m in ReadModes()) {
                        reported++;
                        int w = m.Key, h = m.Value;
                        // Out-of-range modes are logged and skipped, which keeps the packed key
                        // within the bounds TryModeSize checks.
                        if (w < MinWidth || h < MinHeight || w > MaxModeWidth || h > MaxModeHeight) {
                            log.Add(string.Format("skip {0}x{1} (out of range)", w, h));
                            continue;
                        }
                        if (!known.Add(((long)w << 32) | (uint)h)) { continue; }
                        var key = ModeKey(w, h);
                        // New entries go through Make, so they get tiers and a fixed zoom for
                        // their own size.
                        table[key] = Make(key, w, h);
                        log.Add(string.Format("added {0}x{1}", w, h));
                    }
                    extended = reported > 0;
                    log[0] = string.Format("{0} display modes reported", reported);
                }
                catch (Exception ex) { log.Add("failed to read display modes: " + ex); }
                foreach (string line in log) { Log.Write(line); }
            }
        }

        /// <summary>
        /// The register list: the listed modes the game supports, plus every mode the display
        /// reports when the fix is on. Reuses the game's entry objects when present.
        /// </summary>
        public static List<egd> List(
            Dictionary<TimelapseVertigo.Common.Settings.DisplayResolution, egd> table) {
            // Both passes run before the list is built; each skips entries it has already handled.
            ScaleForUi(table);
            SetFixedZoom(table);
            if (!FixSettings.ResolutionFix) {
                // Without the fix, only modes named in the game's enumeration are listed, in the
                // order of its values.
                return Enum.GetValues(typeof(TimelapseVertigo.Common.Settings.DisplayResolution))
                    .Cast<TimelapseVertigo.Common.Settings.DisplayResolution>()
                    .Where(table.ContainsKey).Select(delegate(TimelapseVertigo.Common.Settings.DisplayResolution r) { return table[r]; }).ToList();
            }
            Extend(table);
            // With the fix, every entry is listed, sorted by width and then by height.
            return table.Values.OrderBy(delegate(egd e) { return e.a; }).ThenBy(delegate(egd e) { return e.b; }).ToList();
        }

        /// <summary>Entry for a mode value; unknown values get the nearest known mode rather than a throw.</summary>
        public static egd Get(
            Dictionary<TimelapseVertigo.Common.Settings.DisplayResolution, egd> table,
            TimelapseVertigo.Common.Settings.DisplayResolution key) {
            // Runs both passes once if nothing has been scaled yet, so an entry is never returned
            // with unadjusted values.
            if (scaled.Count == 0) { ScaleForUi(table); SetFixedZoom(table); }
            egd e;
            if (table.TryGetValue(key, out e)) { return e; }
            if (FixSettings.ResolutionFix) {
                Extend(table);
                // Entries just added by Extend are scaled and zoomed before the second lookup.
                ScaleForUi(table);
                SetFixedZoom(table);
                if (table.TryGetValue(key, out e)) { return e; }
            }
            int w, h;
            if (!TryModeSize(key, out w, out h)) { w = 1920; h = 1080; }
            // Nearest by the sum of the width and height differences: for 1600 x 900, an entry of
            // 1680 x 1050 scores 230 and beats 1366 x 768, which scores 366.
            return table.Values.OrderBy(delegate(egd x) {
                return Math.Abs(x.a - w) + Math.Abs(x.b - h);
            }).First();
        }

        /// <summary>
        /// The stock copy of the four entry fields that ScaleForUi and SetFixedZoom change.
        /// </summary>
        private sealed class Stock {
            public TimelapseVertigo.Common.Settings.UiSize F, G;
            public TimelapseVertigo.Common.Settings.InterfaceElementSize2 C;
            public float H;
        }
    }
}
