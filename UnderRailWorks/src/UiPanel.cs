/*
 * Panel wrapper over either the wrapper's own UiPanelControl, whose colours it sets directly, or
 * any other euz, on which only the alpha of Background has an effect.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    public class UiPanel : UiElement {
        internal UiPanel(euz panel) : base(panel) {
        }

        // the wrapper's own panel paints its own colours; the stock panel only takes a tint
        public Color Background {
            get {
                var c = Control as UiPanelControl;
                return c != null ? c.Background : new Color(12, 12, 12, Control.bo().A);
            }
            set {
                var c = Control as UiPanelControl;
                if (c != null) {
                    c.Background = value;
                } else {
                    // Only alpha carries over: a value.A of 128 tints by White times about 0.5,
                    // whatever the RGB.
                    Control.l(Color.White * (value.A / 255f));
                }
            }
        }

        public Color Border {
            get {
                var c = Control as UiPanelControl;
                // Other panels have no border colour; reads give Transparent and writes are
                // ignored.
                return c != null ? c.Border : Color.Transparent;
            }
            set {
                var c = Control as UiPanelControl;
                if (c != null) {
                    c.Border = value;
                }
            }
        }

        /// <summary>Removes every child element.</summary>
        public void Clear() {
            // Children where an() is true are kept. A copy of the list is taken first, because
            // removing children changes the collection.
            foreach (euz c in Control.al().OfType<euz>().Where(c => !c.an()).ToList()) {
                UnderrailDropdownScroll.Remove(Control, c);
                if (c.ag() != null) {
                    Ui.ParentSetter.Invoke(c, new object[] { null });
                }
            }
        }
    }
}
