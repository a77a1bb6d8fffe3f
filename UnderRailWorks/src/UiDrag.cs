/*
 * Captures the mouse and element positions once, at Begin. Each Update then places the element at
 * its start plus the mouse's total travel since then.
 */
using System;
using Microsoft.Xna.Framework;

namespace UnderRailWorks {
    /// <summary>
    /// Dragging an element by its body. A drag is polled: the element follows the mouse's travel while
    /// the left button stays down, kept on the screen unless a custom `Keep` says otherwise.
    /// </summary>
    public sealed class UiDrag {
        private readonly Point mouseStart;
        private readonly Point elementStart;

        private UiDrag(UiElement element) {
            Element = element;
            mouseStart = Input.Mouse;
            elementStart = new Point(element.X, element.Y);
        }

        public UiElement Element { get; set; }

        public Func<UiElement, Point, Point> Keep { get; set; }

        /// <summary>
        /// Measured from where the mouse was at Begin, not from the last frame.
        /// </summary>
        public Point Offset {
            get {
                Point m = Input.Mouse;
                return new Point(m.X - mouseStart.X, m.Y - mouseStart.Y);
            }
        }

        public bool Moved { get; private set; }

        public static UiDrag Begin(UiElement element) {
            return element == null ? null : new UiDrag(element);
        }

        // True while the drag should go on; the element has already moved to that frame's position.
        public bool Update() {
            Point d = Offset;
            // Example: an element at (100, 50) with the mouse moved from (400, 300) to (430, 290)
            // gives (130, 40), before Keep or KeepInside adjusts it.
            var wanted = new Point(elementStart.X + d.X, elementStart.Y + d.Y);
            var kept = Keep != null ? Keep(Element, wanted) : Ui.KeepInside(Element, wanted.X, wanted.Y);
            if (kept.X != Element.X || kept.Y != Element.Y) {
                Ui.Move(Element, kept.X, kept.Y);
                // Set only when the position actually changes, so a press released without travel
                // leaves Moved false.
                Moved = true;
            }
            return Input.MouseDown(MouseButton.Left);
        }
    }
}
