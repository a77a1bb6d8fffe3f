/*
 * Drives all registered widgets once per frame, in a fixed order: lists, sliders, draggables,
 * choices, added clicks, then the tooltip. Registrations are weak references that are pruned when
 * their target is collected. Each loop walks a copy, so removing entries while iterating is
 * allowed. The tooltip keeps its state in static fields across frames: the element hovered, the
 * time spent on it and the panel shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace UnderRailWorks.Internal;

/// <summary>
/// Each frame, drives the list, slider, draggable and choice widgets, the clicks added to
/// elements, and tooltips on any element. Widgets and elements are held weakly, so a dropped
/// one falls out of the lists; a tooltip's text is tied to its element by a
/// <see cref="ConditionalWeakTable{TKey,TValue}"/> entry.
/// </summary>
internal static class Widgets {
	/// <summary>
	/// Keyed weakly, so a tip never keeps its element alive; TipElements exists because the table
	/// itself is not enumerated here.
	/// </summary>
	static readonly ConditionalWeakTable<UiElement, Tip> Tips = new();
	static readonly List<WeakReference> TipElements = new();
	static UiElement tipFor;
	static UiElement tipPanel;
	/// <summary>
	/// Seconds the pointer has stayed on tipFor; reset whenever the hovered element changes.
	/// </summary>
	static double hovered;

	sealed class Tip {
		public string Text;
	}

	/// <summary>
	/// A second call only replaces the text, so an element is never listed twice. Null text keeps
	/// the entry, but Tooltip ignores it.
	/// </summary>
	internal static void SetTooltip(UiElement e, string text) {
		if (e == null) return;
		Tip t;
		if (Tips.TryGetValue(e, out t)) { t.Text = text; return; }
		Tips.Add(e, new Tip { Text = text });
		TipElements.Add(new WeakReference(e));
	}

	internal static readonly List<WeakReference> Lists = new();
	internal static readonly List<WeakReference> Sliders = new();
	internal static readonly List<WeakReference> Choices = new();
	internal static readonly List<WeakReference> Draggables = new();
	static readonly ConditionalWeakTable<UiElement, UiDraggable> DraggableOf = new();

	/// <summary>
	/// ConditionalWeakTable.Add throws on an existing key, so the old entry is removed first and
	/// the last draggable wins.
	/// </summary>
	internal static void Keep(UiElement e, UiDraggable d) { DraggableOf.Remove(e); DraggableOf.Add(e, d); }

	/// Whether a draggable is kept for the element.
	internal static bool IsDraggable(UiElement e) { return e != null && DraggableOf.TryGetValue(e, out _); }

	/// Whether no shown sibling drawn after the panel, or after any of its parents, is under
	/// the mouse.
	static bool InFront(UiElement e, Point m) {
		// A point-only mouse state with every button released, built only to hand the position to
		// each sibling's check.
		var mouse = new MouseState(m.X, m.Y, 0, ButtonState.Released, ButtonState.Released,
			ButtonState.Released, ButtonState.Released, ButtonState.Released);
		for (euz c = e.Control; c != null && c.ag() != null; c = c.ag()) {
			var children = c.ag().al().Cast<euz>().ToList();
			// IndexOf gives -1 when the control is not found, so i starts at 0 and the i > 0 test
			// skips that level.
			for (int i = children.IndexOf(c) + 1; i > 0 && i < children.Count; i++)
				if (children[i].aw() && children[i].iz(mouse)) return false;
		}
		return true;
	}

	/// <summary>
	/// Only a left press that lands inside the handle starts a drag, while a left or right press
	/// anywhere on the frontmost panel raises it.
	/// </summary>
	static void TickDraggables(Point m) {
		bool pressed = Input.MousePressed(MouseButton.Left);
		bool right = Input.MousePressed(MouseButton.Right);
		foreach (var r in Draggables.ToList()) {
			var d = r.Target as UiDraggable;
			if (d == null) { Draggables.Remove(r); continue; }
			// Dropping the drag here skips Ended, so a hidden panel is neither remembered nor
			// reported as moved.
			if (!Live(d.Element)) { if (d.drag != null) d.drag = null; continue; }
			if (d.drag != null) {
				bool active;
				// An exception in the drag's update is logged and ends the drag like a normal
				// release.
				try { active = d.drag.Update(); }
				catch (Exception ex) { Log.Write("ui: drag: " + ex.Message); active = false; }
				if (!active) d.Ended();
				continue;
			}
			if ((!pressed && !right) || !d.Element.Bounds.Contains(m) || !InFront(d.Element, m)) continue;
			if (d.ToFront) Ui.ToFront(d.Element);
			if (!pressed || !d.Enabled) continue;
			var b = d.Element.Bounds;
			var h = d.HandleNow();
			if (!new Rectangle(b.X + h.X, b.Y + h.Y, h.Width, h.Height).Contains(m)) continue;
			d.from = new Point(d.Element.X, d.Element.Y);
			d.drag = UiDrag.Begin(d.Element);
			// Keep is captured here, so installing one mid-drag only takes effect on the next
			// drag.
			d.drag.Keep = d.Keep ?? d.DefaultKeep;
		}
	}

	sealed class Click {
		public WeakReference Element;
		public Action<Point> Run;
		/// <summary>
		/// The mod's own delegate, kept only to find which mod a failure belongs to; Run is what is
		/// called.
		/// </summary>
		public Delegate Code;
	}

	static readonly List<Click> Clicks = new();

	internal static void AddClick(UiElement e, Action<Point> run, Delegate code) {
		Clicks.Add(new Click { Element = new WeakReference(e), Run = run, Code = code });
	}

	static bool Live(UiElement e) { return e != null && Ui.IsShown(e); }

	internal static void Tick(double seconds) {
		Point m = Input.Mouse;

		foreach (var r in Lists.ToList()) {
			var list = r.Target as UiList;
			if (list == null) { Lists.Remove(r); continue; }
			if (!Ui.IsHot(list.Element)) continue;
			Rectangle b = list.Element.Bounds;
			// Each wheel step moves three rows, and a positive wheel value scrolls up. First is
			// clamped at 0 only.
			if (Input.Wheel != 0) list.First = Math.Max(0, list.First - Input.Wheel * 3);
			if (Input.MousePressed(MouseButton.Left)) {
				// A 2-pixel top inset. For example, bounds Y 100, RowHeight 20 and mouse Y 145
				// give row (145 - 100 - 2) / 20 = 2. A row is selected only if it is below the
				// visible row count and maps to an existing item.
				int row = (m.Y - b.Y - 2) / list.RowHeight;
				int item = list.First + row;
				if (row >= 0 && row < Math.Max(1, (b.Height - 4) / list.RowHeight)
					&& item < list.Items.Count) list.Select(item);
			}
		}

		foreach (var r in Sliders.ToList()) {
			var slider = r.Target as UiSlider;
			if (slider == null) { Sliders.Remove(r); continue; }
			// A hidden slider stops dragging, so it does not jump when shown again.
			if (!Live(slider.Element)) { slider.Dragging = false; continue; }
			Rectangle b = slider.Element.Bounds;
			if (Input.MousePressed(MouseButton.Left) && Ui.IsHot(slider.Element))
				slider.Dragging = true;
			if (slider.Dragging) {
				// A Track with positive width is used; otherwise the whole element is the track.
				Rectangle track = slider.Track.Width > 0 ? slider.Track : b;
				int thumb = Math.Max(6, Ui.S(10));
				// Maps the thumb's centre onto the range. For example, track X 100, width 210,
				// thumb 10, Min 0 and Max 50 with the mouse at 205 give (205 - 100 - 5) / 200 =
				// 0.5, so the value is 25. Max(1, …) avoids a division by zero on a track no wider
				// than the thumb.
				slider.Set(slider.Min + (slider.Max - slider.Min)
					* Math.Max(0, Math.Min(1, (double) (m.X - track.X - thumb / 2) / Math.Max(1, track.Width - thumb))));
				// The drag follows the mouse off the element while the button is held, and ends
				// after a final Set on release.
				if (!Input.MouseDown(MouseButton.Left)) slider.Dragging = false;
			}
		}

		TickDraggables(m);

		foreach (var r in Choices.ToList()) {
			var choice = r.Target as UiChoice;
			if (choice == null) { Choices.Remove(r); continue; }
			if (!Ui.IsHot(choice.Element)) continue;
			if (Input.MousePressed(MouseButton.Left)) choice.Next(1);
			else if (Input.MousePressed(MouseButton.Right)) choice.Next(-1);
		}

		// Only the first handler whose element is hot runs for a press, so registration order
		// decides between overlapping elements.
		if (Input.MousePressed(MouseButton.Left)) {
			foreach (var c in Clicks.ToList()) {
				var e = c.Element.Target as UiElement;
				if (e == null) { Clicks.Remove(c); continue; }
				if (!Ui.IsHot(e)) continue;
				Rectangle b = e.Bounds;
				// Handlers receive the point relative to the element's top left corner.
				var local = new Point(m.X - b.X, m.Y - b.Y);
				// A click is a mod's code: run it inside that mod, so a failure in it is the
				// mod's, not the game's.
				try { ModScope.As(null, c.Code, () => c.Run(local)); }
				catch (Exception ex) {
					// The mod is found from the type that declares the delegate's method; when
					// none is found the failure is only logged.
					var id = ModErrors.ModOf(c.Code.Method.DeclaringType);
					if (id != null) ModErrors.Report(id, "a click", ex, true);
					else Log.Write("ui: click: " + ex.Message);
				}
				break;
			}
		}

		Tooltip(seconds, m);
	}

	/// <summary>
	/// The last hot, attached element with tip text, in list order, becomes the target. A new
	/// target resets the timer and hides any panel. After 0.5 seconds one panel is built and stays
	/// until the target changes.
	/// </summary>
	static void Tooltip(double seconds, Point m) {
		UiElement hot = null;
		TipElements.RemoveAll(r => !r.IsAlive);
		foreach (var r in TipElements.ToList()) {
			var e = r.Target as UiElement;
			if (e == null || !Attached(e)) continue;
			Tip t;
			if (Tips.TryGetValue(e, out t) && t.Text != null && Ui.IsHot(e)) hot = e;
		}
		if (hot != tipFor) { tipFor = hot; hovered = 0; Hide(); }
		if (hot == null) return;

		hovered += seconds;
		// A shown panel is never rebuilt, so text changed while it is showing appears only on the
		// next hover.
		if (hovered < 0.5 || tipPanel != null) return;
		UiElement root = TipRoot(hot);
		if (root == null) return;
		Tip tip;
		if (!Tips.TryGetValue(hot, out tip) || tip.Text == null) return;

		var lines = Ui.Wrap(tip.Text, Ui.S(320));
		// Width is the widest wrapped line plus 16, capped at 340 scaled; height is 4 pixels of
		// padding above and below each block of lines.
		int lh = Ui.LineHeight, pw = Math.Min(Ui.S(340), lines.Max(Ui.TextWidth) + 16);
		int ph = 8 + lines.Count * lh;
		tipPanel = Ui.Custom(pw, ph, c => {
			c.Fill(c.Bounds, new Color(8, 8, 8, 235));
			c.Frame(c.Bounds, Look.Orange);
			for (int i = 0; i < lines.Count; i++) c.Text(lines[i], c.Bounds.X + 8, c.Bounds.Y + 4 + i * lh, Look.Text);
		});
		// Placed 16 right of and 20 below the cursor, pulled back to stay 4 pixels inside the
		// root, then clamped at 0, so a tip bigger than the root sits at its origin.
		int x = Math.Min(root.Width - pw - 4, m.X + 16), y = Math.Min(root.Height - ph - 4, m.Y + 20);
		Ui.Add(root, tipPanel, Math.Max(0, x), Math.Max(0, y));
		tipPanel.Control.o(true);
	}

	/// The element a panel is layered on: the HUD root, the options overlay, or the game's own
	/// screen it sits on.
	static UiElement TipRoot(UiElement e) {
		// The first HUD or options control found on the walk wins. Otherwise the last control
		// reached is used if it is a screen, and the HUD root if it is not.
		euz top = null;
		for (euz c = e.Control; c != null; c = c.ag()) {
			if (c == (euz) Hud.Current) return Hud.Root;
			if (c == (euz) UiHooks.CurrentOptions) return UiElement.Of(UiHooks.CurrentOptions);
			top = c;
		}
		return top != null && Ui.IsScreen(top) ? UiElement.Of(top) : Hud.Root;
	}

	/// Whether an element is still layered somewhere we would show a panel on: the HUD root,
	/// the options overlay, or one of the game's own screen roots.
	static bool Attached(UiElement e) {
		// True as soon as the HUD or options control is met; otherwise the chain's last control
		// must be a screen. False is reached only when the element has no control.
		for (euz c = e.Control; c != null; c = c.ag()) {
			if (c == (euz) Hud.Current || c == (euz) UiHooks.CurrentOptions) return true;
			if (c.ag() == null) return Ui.IsScreen(c);
		}
		return false;
	}

	static void Hide() {
		// Clearing tipPanel also lets a later hover build a new panel.
		if (tipPanel != null) Ui.Remove(tipPanel);
		tipPanel = null;
	}

	/// What the tip code last saw, for diagnostics.
	internal static string TipState() {
		Tip t;
		// Newlines are flattened so the diagnostic stays on one line.
		string text = tipFor != null && Tips.TryGetValue(tipFor, out t) ? t.Text : null;
		return (tipPanel == null ? "none shown" : "shown") +
			"; for " + (tipFor == null ? "nothing" : "\"" + (text ?? string.Empty).Replace("\n", " ") +
				"\" (shown " + Ui.IsShown(tipFor) + ", hot " + Ui.IsHot(tipFor) + ")") +
			(tipPanel != null ? "; panel shown " + Ui.IsShown(tipPanel) : string.Empty) +
			"; chain " + Chain(tipFor) +
			"; windows " + string.Join(", ", UiWindows.Open.Select(w =>
				(w.Id ?? "?") + (w.IsOpen ? string.Empty : "(closed)") +
					(tipFor != null && tipFor.Control.ag() == w.Control ? "*" : string.Empty)).ToArray());
	}

	/// An element's parents down to the screen, with each one's shown and detached state.
	static string Chain(UiElement e) {
		// Each step adds "(hidden)" when the control is not shown, and the chain's last control is
		// tagged "[screen]" or "[detached]".
		var parts = new List<string>();
		for (euz c = e == null ? null : e.Control; c != null; c = c.ag())
			parts.Add(c.GetType().Name + (c.aw() ? string.Empty : "(hidden)") +
				(c.ag() == null ? Ui.IsScreen(c) ? "[screen]" : "[detached]" : string.Empty));
		return string.Join(" < ", parts.ToArray());
	}
}
