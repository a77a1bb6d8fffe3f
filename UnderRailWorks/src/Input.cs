/*
 * Keeps two snapshots each of keyboard and mouse, shifted once per frame by Tick, so held state
 * reads from the newer one and press and release edges compare the two. Tick also follows which
 * control the game has focused. It remembers the last focus that belongs to none of our boxes,
 * hands focus back there when a click lands outside our focused box, and recomputes Typing by
 * walking the game's interface tree. FocusBox shares that remembered focus from the other side.
 * Tick must run every frame for edges and Typing to stay current.
 */
using System;
using Microsoft.Xna.Framework.Input;

namespace UnderRailWorks
{
    // Keyboard and mouse readings for the frame, with the mouse taken in the game's scaled
    // screen numbers. Edges compare this frame with the one before.
    public static class Input
    {
        /// <summary>
        /// Both start as default states with no keys down, so a key already held on the first Tick
        /// reads as Pressed on that frame.
        /// </summary>
        private static KeyboardState now;
        private static KeyboardState before;

        // What was focused before we focused one of our own boxes, so it goes back there when
        // they give it up.
        private static System.WeakReference lastFocus;

        private static MouseState mouseNow;
        private static MouseState mouseBefore;

        /// <summary>
        /// Must run once per frame: a second call in the same frame makes before equal to now, so
        /// every Pressed, MousePressed and MouseReleased reads false.
        /// </summary>
        internal static void Tick()
        {
            before = now;
            now = Keyboard.GetState();
            mouseBefore = mouseNow;
            mouseNow = UnderRailWorks.Internal.UiScaleFix.GetMouse();

            // What the game has focused.
            var service = bpo.GetService<d1a>();
            // With no service, focusedNow stays null, so no box of ours is found and nothing is
            // remembered this frame.
            var focusedNow = service == null ? null : service.aa7();

            // The box of ours whose control that is, if any; only identity tells them apart.
            var ours = focusedNow == null ? null
                : System.Linq.Enumerable.FirstOrDefault(UiTextBox.Live, b => b.Control == focusedNow);

            // Only focus that belongs to none of our boxes is remembered, so handing focus back
            // never returns it to one of our own boxes.
            if (ours == null && focusedNow != null) lastFocus = new System.WeakReference(focusedNow);

            // A click outside our focused box gives focus back to what had it before, as long as
            // that control is still in place.
            if (ours != null && mouseNow.LeftButton == ButtonState.Pressed && mouseBefore.LeftButton != ButtonState.Pressed)
            {
                // Only a fresh left press counts, so holding the button down outside the box gives
                // focus back once, not every frame.
                if (!ours.Bounds.Contains(Mouse))
                {
                    var was = lastFocus == null ? null : lastFocus.Target as euz;
                    // service cannot be null here, since ours is only found when focusedNow came
                    // from a service. When the weakly held control was collected, is not a euz, or
                    // its ag() is null, aa4 is given null instead of that control.
                    service.aa4(was == null || was.ag() == null ? null : was);

                    // Cleared at once rather than waiting for the next keyboard change.
                    Typing = false;
                }
            }

            // On frames with no key change Typing is left alone, keeping whatever FocusBox or a
            // click outside the box set.
            if (!now.Equals(before))
            {
                // When the keyboard changes, typing is whether a text box in the game's
                // interface has focus.
                Typing = FocusedText(Root());
            }
        }

        // True while a text box has focus, so key handlers can keep out of the way of typing.
        public static bool Typing { get; private set; }

        // Focuses one of our boxes, keeping what was there so it can be put back.
        internal static void FocusBox(UiTextBox box)
        {
            var service = bpo.GetService<d1a>();
            // With no service or no box nothing changes, Typing included.
            if (service == null || box == null) return;

            var current = service.aa7();
            // Same rule as in Tick: one of our own boxes is never stored as the place to hand
            // focus back to.
            if (current != null && !System.Linq.Enumerable.Any(UiTextBox.Live, b => b.Control == current))
                lastFocus = new System.WeakReference(current);

            service.aa4(box.Control);
            // Set straight away, so key handlers step aside before the first key reaches the box.
            Typing = true;
        }

        private static euz Root()
        {
            var ui = bpo.GetService<bcm>();
            return ui == null ? null : ui.aau();
        }

        // Whether a focused text box sits at c or anywhere under it.
        private static bool FocusedText(euz c)
        {
            // A null root, or a node whose aw() is false, ends that branch without searching
            // anything beneath it.
            if (c == null || !c.aw()) return false;
            // Depth-first: the first match returns true without visiting later siblings.
            if (c is t3 && c.bg()) return true;
            foreach (var child in c.al()) if (FocusedText(child)) return true;
            return false;
        }

        // Where the mouse is, in their screen's own numbers.
        public static Microsoft.Xna.Framework.Point Mouse
        {
            get { return new Microsoft.Xna.Framework.Point(mouseNow.X, mouseNow.Y); }
        }

        // How far the wheel moved this frame, in steps. Down is negative, as in XNA.
        public static int Wheel
        {
            // ScrollWheelValue is a running total, so the step count is its change since the last
            // Tick divided by 120, truncated toward zero: going from 360 to 120 gives -240 / 120 =
            // -2, while a change of 60 gives 0 and that part is lost.
            get { return (mouseNow.ScrollWheelValue - mouseBefore.ScrollWheelValue) / 120; }
        }

        public static bool MouseDown(MouseButton b) { return Pressed(mouseNow, b); }

        // The button went down this frame.
        public static bool MousePressed(MouseButton b)
        {
            return Pressed(mouseNow, b) && !Pressed(mouseBefore, b);
        }

        public static bool MouseReleased(MouseButton b)
        {
            // Came up this frame: held at the previous Tick, not held now.
            return !Pressed(mouseNow, b) && Pressed(mouseBefore, b);
        }

        private static bool Pressed(MouseState m, MouseButton b)
        {
            // Any value other than Left or Right is read as the middle button.
            var s = b == MouseButton.Left ? m.LeftButton
                : b == MouseButton.Right ? m.RightButton
                : m.MiddleButton;
            return s == ButtonState.Pressed;
        }

        public static bool Down(Microsoft.Xna.Framework.Input.Keys key)
        {
            // Held now, whether or not it was already held last frame.
            return now.IsKeyDown(key);
        }

        // Went down on this very frame.
        public static bool Pressed(Microsoft.Xna.Framework.Input.Keys key)
        {
            return now.IsKeyDown(key) && !before.IsKeyDown(key);
        }
    }
}
