/*
 * Translates between DisplayResolution keys and pixel sizes so the game can run at a chosen or
 * desktop size while config.dat only gets a stock value. Stock is built once from the enum's own
 * names, and other keys come from two fixed sizes or from UnderrailDisplayModes. Load records the
 * stored value snapped to stock and, with the fix on, returns the running key from Wanted, which
 * is worked out once and cached. Save then returns the recorded stock value and moves any in-game
 * size change into FixSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TimelapseVertigo.Common.Settings;

namespace UnderRailWorks.Internal
{
    // Maps between the game's DisplayResolution values and the resolution the fix runs at, keeping the
    // saved setting on a value the game knows.
    public static class ResolutionStore
    {
        // name -> (width, height), read from the game's own values.
        static readonly Dictionary<DisplayResolution, KeyValuePair<int, int>> Stock =
            Enum.GetValues(typeof(DisplayResolution)).Cast<DisplayResolution>().ToDictionary(r => r, r =>
            {
                // Every enum name must be an underscore then WIDTHxHEIGHT, e.g. _1920x1080 gives
                // 1920 and 1080; any other name makes int.Parse throw when the class is first
                // used.
                var parts = r.ToString().Substring(1).Split('x');
                return new KeyValuePair<int, int>(int.Parse(parts[0]), int.Parse(parts[1]));
            });

        /// <summary>
        /// configValue is the stock value Load recorded and running the key the fix runs at; the
        /// have flags tell whether each is set, and Wanted fills desktopW and desktopH.
        /// </summary>
        static DisplayResolution configValue;
        static DisplayResolution running;
        static bool haveConfig, haveRunning;
        static int desktopW, desktopH;

        // The size a key stands for: a stock one, one of two wide ones, or a generated mode's.
        static bool Size(DisplayResolution key, out int w, out int h)
        {
            int v = (int)key;
            if (Stock.TryGetValue(key, out var s)) { w = s.Key; h = s.Value; return true; }
            // Keys 205 and 210 are not stock but have fixed sizes here; any other key is looked up
            // among the generated modes, and false means no size is known.
            if (v == 205) { w = 3840; h = 1080; return true; }
            if (v == 210) { w = 5120; h = 1440; return true; }
            return UnderrailDisplayModes.TryModeSize(key, out w, out h);
        }

        static DisplayResolution Key(int w, int h)
        {
            // A size matching a stock entry gives that key; any other goes to
            // UnderrailDisplayModes.ModeKey.
            foreach (var kvp in Stock)
                if (kvp.Value.Key == w && kvp.Value.Value == h) return kvp.Key;
            return UnderrailDisplayModes.ModeKey(w, h);
        }

        // The stock value for a key: itself if stock, else the largest stock size that fits inside it,
        // else the stock size nearest to it.
        static DisplayResolution NearestStock(DisplayResolution key)
        {
            // A stock key is returned unchanged, and a key with no known size falls back to
            // _1920x1080.
            if (Stock.ContainsKey(key) || !Size(key, out int w, out int h)) return Stock.ContainsKey(key) ? key : DisplayResolution._1920x1080;
            var bigEnough = Stock.Where(s => s.Value.Key <= w && s.Value.Value <= h).ToList();
            // Among stock sizes no wider and no taller than the key's, the largest area wins; e.g.
            // for 3840x1080 only sizes at most 1080 high qualify.
            if (bigEnough.Count > 0) return bigEnough.OrderByDescending(s => (long)s.Value.Key * s.Value.Value).ToList()[0].Key;
            // Reached only when every stock size is too big in some direction; the smallest sum of
            // width and height differences wins.
            return Stock.OrderBy(s => Math.Abs(s.Value.Key - w) + Math.Abs(s.Value.Value - h)).First().Key;
        }

        static DisplayResolution Wanted()
        {
            // Computed once; later calls return the cached key even if settings change, until Save
            // replaces it.
            if (haveRunning) return running;
            UnderrailDisplayModes.TryDesktopSize(out desktopW, out desktopH);
            // A null Width or Height means the desktop's; a non-positive result falls back to
            // _1920x1080.
            int w = FixSettings.Width ?? desktopW, h = FixSettings.Height ?? desktopH;
            running = w > 0 && h > 0 ? Key(w, h) : DisplayResolution._1920x1080;
            haveRunning = true;
            Log.Write(string.Format("resolution Width={0} Height={1} -> {2}x{3} (desktop {4}x{5})",
                FixSettings.Width == null ? "native" : w.ToString(), FixSettings.Height == null ? "native" : h.ToString(),
                w, h, desktopW, desktopH));
            return running;
        }

        // The default resolution: the one the fix runs at when it is on.
        public static DisplayResolution Default(DisplayResolution value)
        {
            return FixSettings.ResolutionFix ? Wanted() : value;
        }

        // The resolution read from the saved settings; remembered as a stock value, and replaced by the
        // one the fix runs at when it is on.
        public static DisplayResolution Load(DisplayResolution stored)
        {
            configValue = NearestStock(stored);
            haveConfig = true;
            if (!FixSettings.ResolutionFix) return configValue;
            Log.Write(string.Format("config.dat has {0}; it keeps {1}", stored, configValue));
            return Wanted();
        }

        // The value the game saves: the one it loaded, while a changed size goes into the fix's own settings.
        public static DisplayResolution Save(DisplayResolution current)
        {
            if (!FixSettings.ResolutionFix) return NearestStock(current);
            // Called first so that running, desktopW and desktopH are set before the comparison
            // and the desktop check below.
            Wanted();
            if (current != running)
            {
                running = current;
                if (Size(current, out int w, out int h))
                {
                    // Back at the desktop's size stores neither option.
                    FixSettings.SetSize(w == desktopW ? (int?)null : w, h == desktopH ? (int?)null : h);
                    Log.Write("resolution changed in game -> " + w + "x" + h);
                }
            }
            // The game file keeps what Load recorded; before any Load, the current value is
            // snapped to stock.
            return haveConfig ? configValue : NearestStock(current);
        }
    }
}
