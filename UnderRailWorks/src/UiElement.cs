/*
 * Base wrapper over an engine euz control, shared by panels, text boxes and checkboxes; subclasses
 * cast Control to their engine type. Position reads go through UnderrailDropdownScroll helpers,
 * and Bounds through Ui.
 */
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    public class UiElement {
        internal readonly euz Control;

        internal UiElement(euz control) {
            this.Control = control;
        }

        /// <summary>
        /// Weakly keyed on the control, so Of returns the same UiElement for a control while the
        /// control lives, and the entry goes away with it.
        /// </summary>
        private static readonly ConditionalWeakTable<euz, UiElement> Handles
            = new ConditionalWeakTable<euz, UiElement>();

        internal static UiElement Of(euz control) {
            return control == null ? null : Handles.GetValue(control, c => new UiElement(c));
        }

        public bool Visible {
            get {
                return Control.aw();
            }
            set {
                // Hud.Defer may take the change over; only when it returns false is o(value)
                // applied at once.
                if (!Hud.Defer(this, value)) {
                    Control.o(value);
                }
            }
        }

        public bool Enabled {
            get {
                return Control.zd();
            }
            set {
                Control.ze(value);
            }
        }

        public int X {
            get {
                return UnderrailDropdownScroll.X(UnderrailDropdownScroll.LocationOf(Control));
            }
        }

        public int Y {
            get {
                return UnderrailDropdownScroll.Y(UnderrailDropdownScroll.LocationOf(Control));
            }
        }

        public int Width {
            get {
                return UnderrailDropdownScroll.W(Control.a3());
            }
        }

        public int Height {
            get {
                return UnderrailDropdownScroll.H(Control.a3());
            }
        }

        public Rectangle Bounds {
            get {
                return Ui.Bounds(Control);
            }
        }
    }
}
