/*
 * Wraps a game window control as a titled panel whose closing runs once. Close uses removal from
 * UiWindows.Open as its guard, takes the panel down, and then fires Closed. The title height is
 * read by reflection from the wrapped control.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace UnderRailWorks;

/// A bordered, titled window of your own, on top of the current screen.
///
/// Drag it by its titlebar; a window that was moved is passed to
/// <see cref="UiWindows.Remember"/>. <see cref="Closed"/> runs when it closes, and
/// <see cref="UiWindows.Open"/> holds the windows that are open.
public sealed class UiWindow : UiPanel {
	internal bool OverScreen;

	/// <summary>The mod behind it.</summary>
	internal WorksMod Mod;

	/// <summary>The window's id.</summary>
	internal string Id;
	private Hook<System.Action<WindowClose>> closed;

	internal UiWindow(a9t window) : base(window) {}

	/// <summary>The titlebar's height, in logical pixels: dragging by it moves the window.</summary>
	public int TitleHeight {
		// Falls back to 22 when the control is not of the expected window type.
		get { var w = Control as a9t; return w == null ? 22 : (int) UiWindows.TitleField.GetValue(w); }
	}
	/// <summary>Logical pixels below the window's top edge where its child should start (the
	/// titlebar plus margin).</summary>
	public int Top { get { return TitleHeight + 4; } }
	/// <summary>Whether the window is still shown, i.e. still a child of its screen.</summary>
	public bool IsOpen { get { return Control.ag() != null; } }
	public bool KeepMainMenu { get; set; }
	/// <summary>Runs when the window is closed, by Escape, by its X, or by calling Close.</summary>
	public Hook<System.Action<WindowClose>> Closed {
		get { return closed ?? (closed = new Hook<System.Action<WindowClose>>("UiWindow.Closed")); }
	}

	/// <summary>Close the window: take it down, and run Closed. Closing twice does nothing.</summary>
	public void Close() {
		// Remove returns false for a window that is not listed, so a second call, or a call on a
		// window never added, returns here with nothing fired.
		if (!UiWindows.Open.Remove(this)) return;
		Ui.Remove(this);
		// The hook is detached before it runs, so it is released once the window has closed.
		var run = closed;
		closed = null;   // a close runs once: the OnClose hook and a click can both get here
		if (run != null && run.Any) { var c = new WindowClose { Window = this }; run.Run(h => h(c)); }
	}
}

/// What <see cref="UiWindow.Closed"/> passes.
public sealed class WindowClose {
	internal WindowClose() {}
	/// <summary>The window that closed.</summary>
	public UiWindow Window { get; internal set; }
}
