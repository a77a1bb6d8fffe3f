/*
 * Defines the public objects behind two widgets, a click-cycled choice and a draggable panel, plus
 * the payloads their hooks pass. The per-frame widget tick calls their internal members. Next
 * moves a choice on a click. HandleNow decides where a press may start a drag. DefaultKeep limits
 * the dragged position unless Keep is set. Ended closes a drag, remembers a moved window and fires
 * Moved. Hooks are built on first read of their public property, and firing checks the private
 * field, so an event nobody subscribed to builds no hook and no payload.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using UnderRailWorks.Internal;

namespace UnderRailWorks;

/// A setting the player picks by clicking: each click goes to the next option, and wraps.
public sealed class UiChoice {
	internal UiElement Element;
	private Hook<System.Action<ChoiceChange>> changed;
	internal UiChoice() {}
	/// <summary>The backing element; position it like any other.</summary>
	public UiElement View { get { return Element; } }
	/// <summary>The options, in order. Left-click goes forward, right-click back.</summary>
	public IList<string> Options { get; internal set; }
	/// <summary>The chosen option's index into <see cref="Options"/>.</summary>
	public int Index { get; set; }
	/// <summary>Runs when the player picks an option.</summary>
	public Hook<System.Action<ChoiceChange>> Changed {
		get { return changed ?? (changed = new Hook<System.Action<ChoiceChange>>("UiChoice.Changed")); }
	}

	internal void Next(int step) {
		// With no options the index is left as it is and nothing fires, which also avoids a modulo
		// by zero.
		if (Options.Count == 0) return;
		// The second modulo folds negative results back into range: with 3 options, index 0 and
		// step -1 give (-1 % 3 + 3) % 3 = 2, and index 2 and step 1 give 0. An out-of-range Index
		// set by a caller is folded the same way.
		Index = ((Index + step) % Options.Count + Options.Count) % Options.Count;
		// Fires on every click even when the index did not change, as with a single option.
		if (changed != null && changed.Any) {
			var change = new ChoiceChange { Choice = this, Index = Index };
			changed.Run(h => h(change));
		}
	}
}

/// What <see cref="UiChoice.Changed"/> passes.
public sealed class ChoiceChange {
	internal ChoiceChange() {}
	/// <summary>The choice that changed.</summary>
	public UiChoice Choice { get; internal set; }
	/// <summary>What it changed <see cref="UiChoice.Index"/> to.</summary>
	public int Index { get; internal set; }
}

/// Drag a panel by grabbing part of it (see <see cref="Handle"/>).
///
/// Pressing on the panel raises it to the front (<see cref="ToFront"/>); while it moves it is
/// kept reachable on the screen, and a window that was moved is passed to
/// <see cref="UiWindows.Remember"/>. To take over the keeping, install your own <see cref="Keep"/>.
public sealed class UiDraggable {
	/// <summary>
	/// Non-null exactly while a drag runs. The tick sets it when a left press lands on the handle,
	/// and Ended clears it, as does the tick when the panel stops being shown.
	/// </summary>
	internal UiDrag drag;
	/// <summary>
	/// Position at the start of the drag; Ended compares the final position with it to decide
	/// whether Moved fires.
	/// </summary>
	internal Point from;
	private Hook<System.Action<PanelMove>> moved;

	internal UiDraggable() {}

	/// <summary>The panel that moves.</summary>
	public UiElement Element { get; internal set; }
	/// <summary>Raise the panel to the front when it is clicked. Default on.</summary>
	public bool ToFront { get; set; } = true;
	/// <summary>Whether the drag starts at all. Default on.</summary>
	public bool Enabled { get; set; } = true;
	/// <summary>The part of the panel to grab, relative to its top left corner.
	/// Null means, for a window, its title row without the close button's corner; for any
	/// other panel, the whole panel. See <see cref="UiDraggable.TitleBar"/>.</summary>
	public Rectangle? Handle { get; set; }
	/// <summary>Gets the panel and the position it is dragged to, and returns where it may go.
	///
	/// Install before the drag starts. Null keeps the panel reachable on the screen.</summary>
	public System.Func<UiElement, Point, Point> Keep { get; set; }
	/// <summary>True while a drag is in progress.</summary>
	public bool Dragging { get { return drag != null; } }
	/// <summary>Runs when a drag that moved the panel ends, with where it was and where it is.
	/// The position is already remembered by then, for a window.</summary>
	public Hook<System.Action<PanelMove>> Moved {
		get { return moved ?? (moved = new Hook<System.Action<PanelMove>>("UiDraggable.Moved")); }
	}

	/// <summary>Make the top strip the handle, for a panel that is not a window: <paramref name="titleHeight"/>
	/// tall, leaving out a close button of the same height at the corner.</summary>
	public UiDraggable TitleBar(int titleHeight) {
		// The width is taken once, so the handle does not follow later resizes. For example, width
		// 200 and title 22 give a 178 by 22 strip, and a panel narrower than the title gets a
		// zero-width handle.
		Handle = new Rectangle(0, 0, System.Math.Max(0, Element.Width - titleHeight), titleHeight);
		return this;
	}

	/// <summary>
	/// Order of precedence: an explicit Handle, then a window's title row without a
	/// TitleHeight-square corner, then the whole panel. It is read when a press is tested and again
	/// by DefaultKeep on each step of a drag.
	/// </summary>
	internal Rectangle HandleNow() {
		if (Handle.HasValue) return Handle.Value;
		var window = Element as UiWindow;
		if (window != null) return new Rectangle(0, 0, System.Math.Max(0, Element.Width - window.TitleHeight), window.TitleHeight);
		return new Rectangle(0, 0, Element.Width, Element.Height);
	}

	/// <summary>
	/// Keeps at least grip pixels, which is 60 scaled or the whole width if the panel is narrower,
	/// inside w horizontally, and the handle's bottom inside h. For example, w 1000, width 300 and
	/// grip 60 allow X from -240 to 940; h 700 and a handle bottom of 22 allow Y from 0 to 678.
	/// </summary>
	internal Point DefaultKeep(UiElement e, Point at) {
		var c = e.Control.ag();
		if (c == null) return at;
		int w = UnderrailDropdownScroll.W(c.a3()), h = UnderrailDropdownScroll.H(c.a3());
		int grip = System.Math.Min(e.Width, Ui.S(60));
		// Max(1, …) keeps the limit meaningful for an empty handle.
		int barBottom = System.Math.Max(1, HandleNow().Bottom);
		return new Point(
			System.Math.Max(grip - e.Width, System.Math.Min(w - grip, at.X)),
			System.Math.Max(0, System.Math.Min(h - barBottom, at.Y)));
	}

	/// <summary>
	/// Runs when the drag's update reports it is over or throws. A window is remembered after any
	/// drag that moved, even one that ended back at its start, and this happens before Moved so
	/// handlers see the stored position. Moved fires only if the end position differs from from.
	/// </summary>
	internal void Ended() {
		bool moving = drag != null && drag.Moved;
		drag = null;
		var now = new Point(Element.X, Element.Y);
		var win = Element as UiWindow;
		if (moving && win != null) UiWindows.Remember(win);
		if (!moving || now == from || moved == null || !moved.Any) return;
		var move = new PanelMove { Draggable = this, From = from, To = now };
		moved.Run(h => h(move));
	}
}

/// What <see cref="UiDraggable.Moved"/> passes.
public sealed class PanelMove {
	internal PanelMove() {}
	/// <summary>The draggable that moved.</summary>
	public UiDraggable Draggable { get; internal set; }
	/// <summary>Where the panel was when the drag began.</summary>
	public Point From { get; internal set; }
	/// <summary>Where it was left.</summary>
	public Point To { get; internal set; }
}
