/*
 * Helpers for the game's popups: showing one centered on the current screen, adding a word-wrapped
 * question above its contents, estimating a message popup's size, and holding focus on an asking
 * popup for a few frames. Fonts are resolved by name through the game's resource service, and a
 * classic font name is read by reflection when wj.a().c() is true. Popup fields are found by
 * reflection with loose name matching. KeepFocus only records the popup; Tick must run each frame
 * for it to take effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;

namespace UnderRailWorks.Internal {
    internal static class UiPopups {
        /// <summary>
        /// Adapts a callback to the game's eyp interface, forwarding the tag passed to g0.
        /// </summary>
        internal sealed class Reply : eyp {
            readonly Action<string> chosen;
            internal Reply(Action<string> chosen) { this.chosen = chosen; }
            public void g0(string tag) { chosen(tag); }
        }

        internal static void RawSplit(int total) {
            // Nothing is shown when there is no current screen.
            var screen = Screen(); if (screen == null) return;
            var popup = new tg(total);
            Show(popup, screen); popup.a9();
        }
        internal static euz Screen() { var s = bjn.b(); return s == null ? null : s.aau(); }
        static readonly FieldInfo ClassicFont = typeof(egg).GetField("b", BindingFlags.Public | BindingFlags.Static);
        static readonly MethodInfo LabelFont = typeof(d7w).GetMethod("a", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(string) }, null);
        internal static T Field<T>(object popup, string name) where T : class {
            var t = popup.GetType();
            // Tries the plain name, then the name with an m_ prefix, ignoring case in both.
            var f = t.GetField(name, BindingFlags.IgnoreCase | BindingFlags.NonPublic | BindingFlags.Instance)
                ?? t.GetField("m_" + name, BindingFlags.IgnoreCase | BindingFlags.NonPublic | BindingFlags.Instance);
            // When the direct match is missing or of the wrong type, every field is scanned with
            // leading m and _ characters stripped; this comparison is case-sensitive.
            if (f == null || !typeof(T).IsAssignableFrom(f.FieldType)) f = t.GetFields(BindingFlags.IgnoreCase | BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(x => x.Name.TrimStart('m', '_') == name && typeof(T).IsAssignableFrom(x.FieldType));
            // Returns null when nothing matches or the value is not a T.
            return f == null ? null : f.GetValue(popup) as T;
        }
        internal static void Answer(WorksMod mod, Action run) {
            // The answer runs under the mod's id; an exception is reported against that mod, or
            // only logged when there is no mod, and is not rethrown.
            try { ModScope.As(mod == null ? null : mod.Id, run, run); }
            catch (Exception e) {
                if (mod != null) ModErrors.Report(mod.Id, "a popup's answer", e, true);
                else Log.Write("ui: a popup's answer failed: " + e.Message);
            }
        }
        internal static void Show(euz popup, euz screen) {
            popup.bj();
            // Centers using integer division, so an odd leftover puts the popup one unit left or
            // up.
            UnderrailDropdownScroll.Move(popup, (UnderrailDropdownScroll.W(screen.a3()) - UnderrailDropdownScroll.W(popup.a3())) / 2, (UnderrailDropdownScroll.H(screen.a3()) - UnderrailDropdownScroll.H(popup.a3())) / 2);
        }
        static string PopupFont() {
            var w = wj.a();
            return w.c() ? ClassicFont.GetValue(null) as string : w.gm;
        }
        static Microsoft.Xna.Framework.Graphics.SpriteFont Font(string name) {
            var cne = dr3.a();
            return cne == null || name == null ? null : cne.GetResource<Microsoft.Xna.Framework.Graphics.SpriteFont>(name);
        }
        /// <summary>Mounts <paramref name="question"/> as a wrapped label at the top of the popup and moves the
        /// rest of the popup down, growing the popup by the label's height.
        /// Wrapping runs at the popup's width, breaking lines to fit.</summary>
        internal static void AddQuestion(euz popup, string question, string fontName = null) {
            if (string.IsNullOrEmpty(question)) return;
            fontName = fontName ?? PopupFont();
            // Without a font, lines are taken as 22 high and no line is ever broken, since the
            // width test needs a measurement.
            var font = Font(fontName); int margin = Ui.S(10), spacing = font == null ? 22 : font.LineSpacing;
            int width = UnderrailDropdownScroll.W(popup.a3());
            var lines = new List<string>();
            // Carriage returns are dropped, so CRLF text splits into paragraphs on line feeds
            // alone.
            foreach (var paragraph in question.Replace("\r", string.Empty).Split('\n')) {
                string line = string.Empty;
                foreach (var word in paragraph.Split(' ')) {
                    var trial = line.Length == 0 ? word : line + " " + word;
                    // A word moves to a new line only when the current line is non-empty, so one
                    // word wider than the space stays on its own over-long line.
                    if (line.Length > 0 && font != null && font.MeasureString(trial).X > width - 2 * margin) { lines.Add(line); line = word; }
                    else line = trial;
                }
                lines.Add(line);
            }
            // The height is the line count times the spacing: three lines at spacing 20 give 60.
            int height = lines.Count * spacing;
            var label = new avo();
            if (LabelFont != null) LabelFont.Invoke(label, new object[] { fontName });
            label.a((cab)(-1));
            label.g(string.Join("\r\n", lines.ToArray()));
            label.d(new esj(width - 2 * margin, height + 4));
            // The children are snapshotted before the label is added, so only the existing ones
            // shift down by the label height plus half a margin.
            foreach (euz child in popup.al().Cast<euz>().ToList())
                UnderrailDropdownScroll.Move(child, child.ah().X, child.ah().Y + height + margin / 2);
            // The width stays the same; the height grows by the same amount the children moved.
            popup.d(new esj(width, UnderrailDropdownScroll.H(popup.a3()) + height + margin / 2));
            popup.aox(label);
            // The label sits a margin in from the top-left, in the space freed above the children.
            UnderrailDropdownScroll.Move(label, margin, margin);
        }

        internal static esj MessageSize(string title, string text, int buttons) {
            var w = wj.a();
            // Classic mode uses a unit page scale; otherwise g4 scales each axis.
            var page = w.c() ? Vector2.One : w.g4;
            float width = 520 * page.X;
            var font = Font(w.c() ? ClassicFont.GetValue(null) as string : w.g5);
            int lines = WrappedLines(font, text ?? string.Empty, width - 40 * page.X - 8);
            float line = font == null ? 22 : font.LineSpacing;
            // Sums fixed paddings, a title line, the wrapped text lines and 35 per button, all in
            // scaled pixels.
            float content = 16 * page.Y + (line + 5) + 10 + lines * line + 10 * page.Y + buttons * 35 * page.Y + 10 * page.Y + 8;
            // The width is always 520, and the height is divided back by page.Y and rounded up.
            return new esj(520, (int)Math.Ceiling(content / page.Y));
        }

        /// <summary>How many lines the game's variable-width wrap (AddQuestion's) makes of <paramref name="text"/>
        /// at the popup's inner <paramref name="width"/>.</summary>
        static int WrappedLines(Microsoft.Xna.Framework.Graphics.SpriteFont font, string text, float width) {
            // Without a font, the estimate is 60 characters per line and at least one line: 61
            // characters give 2.
            if (font == null) return Math.Max(1, (text.Length + 59) / 60);
            int lines = 0;
            foreach (var paragraph in text.Split('\n')) {
                lines++;
                float at = 0, space = font.MeasureString(" ").X;
                foreach (var word in paragraph.Split(' ')) {
                    float w = font.MeasureString(word).X;
                    // Keeps a running width, adding a space's width between words, instead of
                    // measuring the whole trial line as AddQuestion does.
                    if (at > 0 && at + space + w > width) { lines++; at = w; }
                    else at += (at > 0 ? space : 0) + w;
                }
            }
            return lines;
        }

        // Keeps the asking popup refocused for ~30 frames.
        static e4u asking;
        /// <summary>
        /// Only one popup is tracked; a newer KeepFocus call replaces the previous one and restarts
        /// the count.
        /// </summary>
        static int askFrames;
        internal static void KeepFocus(e4u popup) {
            asking = popup; askFrames = 30;
        }

        internal static void Tick() {
            if (asking == null) return;
            var a = Field<c68>(asking, "b");
            // Tracking stops once asking.ag() returns null, field b cannot be found, or the count
            // runs out; this is checked before any refocusing.
            if (asking.ag() == null || a == null || --askFrames <= 0) { asking = null; return; }
            // asking.d() is called only on frames where bg() on the b field returns false.
            if (!a.bg()) asking.d();
        }
    }
}
