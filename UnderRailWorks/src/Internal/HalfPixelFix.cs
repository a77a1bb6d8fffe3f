/*
 * Overwrites the projection's translation terms M41 and M42 with -1 and 1 while the setting is on,
 * and otherwise returns the matrix untouched.
 */
using Microsoft.Xna.Framework;

namespace UnderRailWorks.Internal {
    /// <summary>Takes the half-pixel offset out of the world batch's projection while the
    /// HalfPixelFix setting is on.</summary>
    public static class HalfPixelFix {
        static bool on;
        static int seen = -1;
        static bool logged;

        public static Matrix Projection(Matrix stock) {
            // Re-read whenever the settings change.
            if (seen != FixSettings.Changes) { seen = FixSettings.Changes; on = FixSettings.HalfPixelFix; logged = false; }
            if (!on) return stock;
            // Logs once per settings change, including the translation values being replaced.
            if (!logged) { logged = true; Log.Write("world drawing: the half-pixel offset taken out of the world batch's projection (HalfPixelFix=1; was " + stock.M41 + ", " + stock.M42 + ")"); }
            stock.M41 = -1; stock.M42 = 1;
            return stock;
        }
    }
}
