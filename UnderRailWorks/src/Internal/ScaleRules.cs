/*
 * Works out where the interface is drawn and at what scale, from the UiScaleFix, UiScale and inset
 * settings. Layout turns each inset into pixels with Inset, clamps it, splits it evenly between
 * the two edges and takes the scale from Ui. Ui can also be called on its own.
 */
using System.Globalization;

namespace UnderRailWorks.Internal
{
    /// <summary>How the interface fits the screen: its scale and the space at the screen's edges that stays clear of it. The game
    /// world keeps the whole screen; the interface sits clear of the edges.</summary>
    public static class ScaleRules
    {
        /// <summary>
        /// Divisor for the auto scale: the shorter screen side divided by this, floored. So
        /// 3840x2160 gives 1 and 7680x4320 gives 2.
        /// </summary>
        const double TallestBuiltIn = 2160d;

        /// <summary>Screen space the interface is drawn in: its scale K and the screen less the insets (each at most three quarters
        /// of the screen), centred. With the fix off: scale 1 and the whole screen.</summary>
        public static Area Layout(int width, int height)
        {
            if (!FixSettings.UiScaleFix) return new Area { K = 1, Width = width, Height = height };
            int insetX = Inset(FixSettings.UiInsetX, width), insetY = Inset(FixSettings.UiInsetY, height);
            // Each inset is kept between 0 and three quarters of its side: at most 1440 on a
            // 1920-wide screen, and a negative setting becomes 0.
            insetX = System.Math.Max(0, System.Math.Min(insetX, width * 3 / 4));
            insetY = System.Math.Max(0, System.Math.Min(insetY, height * 3 / 4));
            // Example: width 2560 with UiInsetX=10% gives inset 256, Left 128 and Width 2304. An
            // odd inset leaves its extra pixel on the right.
            return new Area { K = Ui(width, height), Left = insetX / 2, Top = insetY / 2, Width = width - insetX, Height = height - insetY };
        }

        /// <summary>An inset a setting gave: a decimal (part of the screen) or a percentage (the same thing), in screen pixels with px
        /// after the number or on its own. What doesn't parse reads as none.</summary>
        static int Inset(string text, int length)
        {
            text = (text ?? string.Empty).Trim().ToLowerInvariant();
            if (text.Length == 0) return 0;
            var culture = CultureInfo.InvariantCulture;
            // '10%' on a 1920-wide screen gives 192; a percentage that doesn't parse gives 0.
            if (text.EndsWith("%")) return double.TryParse(text.TrimEnd('%').Trim(), NumberStyles.Float, culture, out double percent) ? (int)System.Math.Round(length * percent / 100) : 0;
            // '256px' and '256' both reach the whole-number parse below. A decimal with a dot or a
            // comma, such as 0,1, is a share of the side: 0.1 of 1920 is 192.
            if (text.EndsWith("px")) text = text.Substring(0, text.Length - 2).Trim();
            else if (text.Contains(".") || text.Contains(",")) return double.TryParse(text.Replace(',', '.'), NumberStyles.Float, culture, out double share) ? (int)System.Math.Round(length * share) : 0;
            // Anything else that isn't a whole number, such as auto or 1.5px, gives 0.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int pixels) ? pixels : 0;
        }

        public static float Ui(int width, int height)
        {
            if (!FixSettings.UiScaleFix) return 1f;
            int? setting = FixSettings.UiScale;
            // A set percentage becomes a factor clamped to 0.5..8, so 150 gives 1.5 and 1000 gives
            // 8. Auto, 0 and words come back from UiScale as null and fall through to the auto
            // rule.
            if (setting is int percent) return System.Math.Max(0.5f, System.Math.Min(8f, percent / 100f));
            // auto: whole multiples by the screen's shorter side, 1 below twice the tallest built-in size.
            return (float)System.Math.Max(1d, System.Math.Floor(System.Math.Min(width, height) / TallestBuiltIn));
        }

        public struct Area
        {
            /// <summary>
            /// The scale factor from Ui, 1 with the fix off. Left, Top, Width and Height give the
            /// interface's area in screen pixels.
            /// </summary>
            public float K;
            public int Left;
            public int Top;
            public int Width;
            public int Height;
        }
    }
}
