/*
 * Holds the interface palette and the data side of two widgets, a list and a slider, each wrapping
 * a UiElement. Both raise events through a Hook created on first access, and build the event
 * object only when something is hooked, so an unwatched widget allocates nothing per change.
 * Selection and value are stored before handlers run, so a handler that reads the widget sees the
 * new state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace UnderRailWorks {
    /// <summary>The game's own look: light text on a dark panel with an orange frame.</summary>
    internal static class Look {
        internal static readonly Color Orange = new(181, 92, 0);
        internal static readonly Color Light = new(230, 160, 60);
        internal static readonly Color Text = new(215, 215, 205);
        /// <summary>
        /// Alpha 225 of 255 makes the panel slightly see-through.
        /// </summary>
        internal static readonly Color Dark = new(12, 12, 12, 225);
        internal static readonly Color Hot = new(90, 50, 10);
    }

    /// <summary>A list of lines — from a list of strings or one drawn row at a time — built with
    /// <see cref="Ui.List"/>. <see cref="First"/> is the top line; <see cref="Selected"/> is
    /// raised with a pressed line's index.</summary>
    public sealed class UiList {
        internal UiElement Element;
        public IList<string> Items { get; set; } = new List<string>();

        /// <summary>The pressed line's index, or -1 with none (the line to draw as chosen).</summary>
        public int Selection { get; set; } = -1;

        /// <summary>An optional color per line, by index; lines past its end keep the list's color.</summary>
        public IList<Color> ItemColors { get; set; }
        internal int RowHeight;

        /// <summary>When set, every line is drawn by this method — into the line's own rect, at its
        /// own color — instead of as a label; the list then only scrolls and raises its events.</summary>
        internal Action<UiCanvas, int, Rectangle, Color> DrawRow;
        internal bool Separators;
        public int First { get; set; }

        private Hook<Action<ListSelect>> selected;
        /// <summary>
        /// Created on first access and named after the type and the event.
        /// </summary>
        public Hook<Action<ListSelect>> Selected => selected ??= new Hook<Action<ListSelect>>(nameof(UiList) + "." + nameof(Selected));

        internal UiList() { }
        public UiElement View { get { return Element; } }

        /// <summary>
        /// Any index is stored as given; nothing here checks it against Items.
        /// </summary>
        internal void Select(int i) {
            Selection = i;
            if (selected != null && selected.Any) {
                var e = new ListSelect { List = this, Selection = i };
                selected.Run(h => h(e));
            }
        }
    }

    /// <summary>The Select event data: the list and which line was pressed.</summary>
    public sealed class ListSelect {
        internal ListSelect() { }
        public UiList List { get; internal set; }
        public int Selection { get; internal set; }
    }

    /// <summary>A horizontal track with a draggable knob, built with <see cref="Ui.Slider"/>. The
    /// value jumps by <see cref="Step"/> and is clamped to the range; read a change with
    /// the <see cref="Changed"/> event.</summary>
    public sealed class UiSlider {
        internal UiElement Element;
        /// <summary>The amount the value moves in; 0 leaves it continuous.</summary>
        public double Step { get; set; } = 1;
        private Hook<Action<SliderChange>> changed;
        internal bool Dragging;
        internal Rectangle Track;

        internal UiSlider() { }
        public UiElement View { get { return Element; } }
        public double Min { get; internal set; }
        public double Max { get; internal set; }
        /// <summary>
        /// Setting Value directly skips snapping, clamping and the Changed event; only Set applies
        /// all three.
        /// </summary>
        public double Value { get; set; }

        public Hook<Action<SliderChange>> Changed => changed ??= new Hook<Action<SliderChange>>(nameof(UiSlider) + "." + nameof(Changed));

        internal void Set(double v) {
            // Snaps to the nearest step counted from Min, then clamps: with Min 0, Max 10 and Step
            // 3, input 8 gives 9, and input 11 gives 12, clamped to 10; Math.Round sends halves to
            // the even step.
            v = Math.Max(Min, Math.Min(Max, Step > 0 ? Math.Round((v - Min) / Step) * Step + Min : v));
            // An unchanged value raises nothing, so dragging within one step fires no event.
            if (v == Value) return;
            Value = v;
            if (changed != null && changed.Any) {
                var e = new SliderChange { Slider = this, Value = v };
                changed.Run(h => h(e));
            }
        }
    }

    /// <summary>The Change event data: the slider and the new value.</summary>
    public sealed class SliderChange {
        internal SliderChange() { }
        public UiSlider Slider { get; internal set; }
        public double Value { get; internal set; }
    }
}
