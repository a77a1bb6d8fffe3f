/*
 * Fills the bounds with Background and then draws a one-pixel Frame in Border over it, so the
 * border stays on top, before the base paint runs.
 */
using System;
using Microsoft.Xna.Framework;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    /// <summary>
    /// The wrapper's own panel: its colours travel with the element, so each dialog's panel is independent and the engine's
    /// paint routine is never rewritten.
    /// </summary>
    internal sealed class UiPanelControl : euz {
        private readonly UiCanvas canvas = new UiCanvas();
        public Color Background = new Color(12, 12, 12, 225);
        public Color Border = new Color(181, 92, 0);

        public override void iv(e6d time, cp9 context) {
            try {
                canvas.Context = context;
                Rectangle bounds = Ui.Bounds(this);
                canvas.Fill(bounds, Background);
                canvas.Frame(bounds, Border);
            } catch (Exception e) {
                Log.Warn("ui: panel draw failed: " + e.Message);
            }
            base.iv(time, context);
        }
    }
}
