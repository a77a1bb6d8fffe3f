/*
 * Exposes UI scaling and save-screenshot state to mods by forwarding to UiScaleFix and
 * SaveScreenshot, keeping no state of its own.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    // UI space to screen pixels.
    public static class Interface {
        public static float PixelsPerUnit => UiScaleFix.Scale;

        // A rectangle in the units mod code uses to this install's screen pixels.
        public static Rectangle ToPixels(Rectangle r) { return UiScaleFix.ToPixels(r); }

        // True while the engine is drawing the save screenshot.
        public static bool CapturingSaveScreenshot(GraphicsDevice g) { return SaveScreenshot.Capturing(g); }
    }
}
