/*
 * Engine control whose painting calls a mod's delegate with one reused UiCanvas, given the current
 * context and bounds on each frame.
 */
using System;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    internal sealed class UiCustomControl : euz {
        internal bool PassThrough;
        internal bool MouseOver;

        private readonly Action<UiCanvas> draw;
        private readonly UiCanvas canvas = new UiCanvas();
        private bool failed;

        internal UiCustomControl(Action<UiCanvas> draw) {
            this.draw = draw;
        }

        public override bool iz(Microsoft.Xna.Framework.Input.MouseState mouse) {
            // When PassThrough is set, iz returns false without consulting the base.
            return !PassThrough && base.iz(mouse);
        }

        /// <summary>
        /// The ik and nr overrides keep MouseOver in step before the base handling runs.
        /// </summary>
        protected override void ik(object sender, b25 args) {
            MouseOver = true;
            base.ik(sender, args);
        }

        protected override void nr(object sender, b25 args) {
            MouseOver = false;
            base.nr(sender, args);
        }

        public override void iv(e6d time, cp9 context) {
            if (!failed) {
                try {
                    canvas.Context = context;
                    canvas.Bounds = Ui.Bounds(this);
                    draw(canvas);
                } catch (Exception e) {
                    // Latched: after one exception the delegate is never called again for this
                    // control, while base.iv keeps running.
                    failed = true;
                    Log.Write("ui: a custom element failed to draw (switched off): " + e);
                }
            }
            base.iv(time, context);
        }
    }
}
