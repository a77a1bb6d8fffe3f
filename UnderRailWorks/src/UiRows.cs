/*
 * Stacks rows downward inside a parent element, each row holding a label plus optional
 * right-aligned buttons. Add places buttons from the right edge leftward, sizes the label to the
 * space left, then centers everything vertically once the row's height is known; Bottom advances
 * by that height. Every element created is tracked, so Clear can remove them all and reset Bottom
 * to the starting y.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace UnderRailWorks {
    /// <summary>A column of rows laid out top-down in an element's own coordinates, for building a
    /// scrollable page: plain labels and rows of buttons. <see cref="Bottom"/> is the next free y.
    /// <see cref="Clear"/> removes every row.
    /// </summary>
    public sealed class UiRows {
        private readonly UiElement parent;
        /// <summary>
        /// height is the minimum row height, passed to In as rowHeight.
        /// </summary>
        private readonly int x, y, width, height;
        private readonly List<UiElement> made = new();
        private UiRows(UiElement parent, int x, int y, int width, int height) {
            this.parent = parent; this.x = x; this.y = y; this.width = width; this.height = height;
            Bottom = y;
        }

        public int Count { get; private set; }
        public static UiRows In(UiElement parent, int x, int y, int width, int rowHeight) { return new UiRows(parent, x, y, width, rowHeight); }
        /// <summary>
        /// Only packages the text and click action; the button element itself is created when the
        /// row is added.
        /// </summary>
        public static RowButton Button(string text, Action click) { return new RowButton { Text = text, Click = click }; }

        public void Clear() {
            foreach (var e in made) Ui.Remove(e);
            made.Clear(); Count = 0; Bottom = y;
        }

        /// <summary>The row below the last one added (where the action row goes).</summary>
        public int Bottom { get; private set; }

        /// <summary>Adds a row: its text filling the row up to the buttons, so a line of buttons
        /// never crosses a longer label; <c>null</c> entries in <paramref name="buttons"/> are
        /// skipped.</summary>
        public void Add(string text, Color? color = null, params RowButton[] buttons) {
            if (Count == 0) Bottom = y;
            int rowTop = Bottom, right = x + width, rowH = Ui.LineHeight + 4;
            var done = new List<UiElement>();
            // Buttons are taken in reverse, so the last one ends at the right edge and each
            // earlier one steps left by its width plus an 8-unit gap; a null array counts as no
            // buttons.
            foreach (var b in (buttons ?? new RowButton[0]).Reverse()) {
                if (b == null) continue;
                var button = Ui.Button(b.Text, b.Click);
                right -= button.Width;
                Ui.Add(parent, button, right, rowTop);
                made.Add(button); done.Add(button); rowH = Math.Max(rowH, button.Height);
                right -= 8;
            }
            // The row is at least rowHeight high and at least its tallest item plus 4: with
            // LineHeight 16 and rowHeight 20, h is 24.
            int h = Math.Max(height, rowH + 4);
            // The label is never narrower than 20, even when buttons fill the row.
            var line = Ui.Label(text ?? string.Empty, Math.Max(20, right - x));
            Ui.SetColor(line, color.HasValue ? color.Value : Look.Text);
            Ui.Add(parent, line, x, rowTop + (h - line.Height) / 2);
            // Buttons were placed at the row top, so they are re-centered once the final height is
            // known.
            foreach (var button in done) Ui.Move(button, button.X, rowTop + (h - button.Height) / 2);
            made.Add(line); Count++; Bottom = rowTop + h;
        }

        public sealed class RowButton {
            internal string Text;
            internal Action Click;
            internal RowButton() { }
        }
    }
}
