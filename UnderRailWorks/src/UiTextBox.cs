/*
 * Keeps wrapped text boxes in two lists, Live for those being watched and Waiting, held weakly,
 * for those whose ag() is null. Poll moves boxes between the lists and raises Changed when a box's
 * text differs from the last text seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnderRailWorks {
    /// <summary>
    /// The engine's own single-line text entry. Polled rather than hooked: each poll compares the text with the last one seen.
    /// </summary>
    public sealed class UiTextBox : UiElement {
        private Hook<Action<TextChange>> changed;
        private string last = string.Empty;

        internal UiTextBox(c68 box) : base(box) {
        }

        public string Text {
            get {
                return Control.ai() ?? string.Empty;
            }
            set {
                Control.g((value ?? string.Empty));
                // Records the new text as already seen, so a change made through this setter never
                // raises Changed on the next poll.
                last = Text;
            }
        }

        public Hook<Action<TextChange>> Changed {
            get {
                // Created on first access; Poll reads the field directly, so a box nobody
                // subscribed to never gets a hook.
                return changed ?? (changed = new Hook<Action<TextChange>>("UiTextBox.Changed"));
            }
        }

        public void Focus() {
            Input.FocusBox(this);
        }

        internal static readonly List<UiTextBox> Live = new List<UiTextBox>();
        private static readonly List<WeakReference> Waiting = new List<WeakReference>();

        internal static void Poll() {
            // Boxes whose ag() is null move to Waiting as weak references, so Live no longer keeps
            // them reachable.
            foreach (UiTextBox b in Live.Where(b => b.Control.ag() == null).ToList()) {
                Live.Remove(b);
                Waiting.Add(new WeakReference(b));
            }
            // Walked backwards so RemoveAt does not shift entries not yet visited. Collected boxes
            // are dropped, and boxes whose ag() is set again go back to Live.
            for (int i = Waiting.Count - 1; i >= 0; i--) {
                UiTextBox b = Waiting[i].Target as UiTextBox;
                if (b == null) {
                    Waiting.RemoveAt(i);
                    continue;
                }
                if (b.Control.ag() != null) {
                    Waiting.RemoveAt(i);
                    Live.Add(b);
                }
            }
            // A copy is iterated so a handler that changes Live does not break the loop.
            foreach (UiTextBox b in Live.ToList()) {
                string text = b.Text;
                if (text == b.last) {
                    continue;
                }
                b.last = text;
                if (b.changed != null && b.changed.Any) {
                    var change = new TextChange { Box = b, Text = text };
                    b.changed.Run(h => h(change));
                }
            }
        }
    }

    public sealed class TextChange {
        internal TextChange() {
        }

        public UiTextBox Box { get; internal set; }

        public string Text { get; internal set; }
    }
}
