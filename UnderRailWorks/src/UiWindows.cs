/*
 * Keeps the list of mods' open windows and drives them on each interface tick. Tick drops shut
 * windows and runs the other per-tick helpers. It then logs each window's fit once, hides or shows
 * the main menu's buttons, closes the newest window on Escape, and moves a window while its title
 * bar is dragged, saving the new spot when the button is let go. Install puts KeyPressed in front
 * of a game key handler, so Escape is taken from the game while a window is open. Open is shared
 * by all of these, and its last entry is treated as the newest window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
	/// <summary>
	/// Mods' open windows. Escape shuts the newest one. A window is dragged by its title bar, and its place is kept in the
	/// mod's settings. Each window is checked once for whether its parts fit inside it. Ticked with the rest of the interface.
	/// </summary>
	internal static class UiWindows {
		internal static readonly FieldInfo FrameField = typeof(a9t).GetField("f", BindingFlags.Public | BindingFlags.Instance);
		internal static readonly FieldInfo TitleField = typeof(a9t).GetField("i", BindingFlags.Public | BindingFlags.Instance);
		/// <summary>
		/// Windows in the order they were added. Entries can already be shut until the next prune,
		/// which is why readers check IsOpen or prune first.
		/// </summary>
		internal static readonly List<UiWindow> Open = new List<UiWindow>();
		/// <summary>
		/// Windows CheckFit has already logged. Tick removes shut ones, so a window that is shown
		/// again is checked again.
		/// </summary>
		private static readonly HashSet<UiWindow> Checked = new HashSet<UiWindow>();
		private static readonly FieldInfo KeyField = typeof(ane).GetField("a");
		/// <summary>
		/// Drag state: the window being moved, the mouse point where the drag began, and the
		/// window's position at that moment.
		/// </summary>
		private static UiWindow dragging;
		private static Point dragStart;
		private static Point windowStart;

		/// <summary>
		/// Tests IsOpen rather than the count, because Open can still hold windows shut since the
		/// last prune.
		/// </summary>
		internal static bool HoldEscape { get { return Open.Any(w => w.IsOpen); } }

		/// <summary>Escape shuts the newest of a mod's open windows before the game sees the key.</summary>
		internal static bool KeyPressed(ane __1) {
			try {
				// Harmony prefix, where __1 binds to the handler's second argument. Returning true
				// runs the game's method as usual; returning false skips it. Any key but Escape,
				// or Escape while text is being typed, passes through.
				if (Open.Count == 0 || __1 == null || Input.Typing || Convert.ToInt32(KeyField.GetValue(__1)) != (int)Keys.Escape) {
					return true;
				}
				// Shut windows are pruned first so Escape isn't spent on a window that is already
				// gone. If none remain, the game gets the key.
				Open.RemoveAll(w => !w.IsOpen);
				if (Open.Count == 0) {
					return true;
				}
				Open[Open.Count - 1].Close(); // the newest window wins
				return false;
			}
			catch (Exception e) {
				Log.Warn("windows: " + e.Message);
				// On any failure the key is passed on, so an error here never swallows input.
				return true;
			}
		}

		internal static void Install(Harmony harmony) {
			BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
			// The target is dka's method named a that takes an object and an ane. First throws if
			// there is none, so Install fails instead of silently patching nothing.
			MethodInfo keyPressed = typeof(dka).GetMethods(any).First(m => m.Name == "a" && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == typeof(object) && m.GetParameters()[1].ParameterType == typeof(ane));
			harmony.Patch(keyPressed, prefix: new HarmonyMethod(typeof(UiWindows).GetMethod("KeyPressed", BindingFlags.NonPublic | BindingFlags.Static)));
		}

		/// <summary>
		/// The menu screen the buttons were last set for, and whether they were hidden then.
		/// ShowButtons is called only when one of these changes.
		/// </summary>
		private static object buttonsMenu;
		private static bool buttonsHidden;

		/// <summary>While a mod's window that doesn't keep the main menu is open, the main menu's own buttons are hidden.</summary>
		private static void MenuButtons() {
			a8k screen = Hud.Exists ? null : UiPopups.Screen() as a8k;
			if (screen == null) {
				// With a HUD, or no menu screen, the remembered screen is forgotten, so the
				// buttons are set again when a menu next appears.
				buttonsMenu = null;
				return;
			}
			// One window without KeepMainMenu is enough to hide the buttons. With none open they
			// are shown again.
			bool hide = Open.Any(w => !w.KeepMainMenu);
			if (screen == buttonsMenu && hide == buttonsHidden) {
				return; // the same menu, hidden or shown as the last time it was looked at
			}
			buttonsMenu = screen;
			buttonsHidden = hide;
			MainMenu.ShowButtons(!hide);
		}

		/// <summary>Logs once per window whether its visible parts fit inside it, and whether it is bigger than the screen.</summary>
		private static void CheckFit(UiWindow w) {
			if (!Checked.Add(w)) {
				return;
			}
			euz root = w.Control;
			// Parts are compared against 0 and the window's own size. For example, in a 400x300
			// window, a part at 390,10 sized 20x20 ends at x 410 and is listed.
			int overW = UnderrailDropdownScroll.W(root.a3());
			int overH = UnderrailDropdownScroll.H(root.a3());
			List<string> odd = new List<string>();
			foreach (euz part in root.al().Cast<euz>()) {
				if (!part.aw()) {
					continue; // hidden: not there
				}
				object at = UnderrailDropdownScroll.LocationOf(part);
				int x = UnderrailDropdownScroll.X(at), y = UnderrailDropdownScroll.Y(at);
				int w2 = UnderrailDropdownScroll.W(part.a3()), h = UnderrailDropdownScroll.H(part.a3());
				if (x < 0 || y < 0 || x + w2 > overW || y + h > overH) {
					odd.Add((string.IsNullOrEmpty(part.ai()) ? part.GetType().Name : "\"" + part.ai() + "\"") + " at " + x + "," + y + " " + w2 + "x" + h);
				}
				else if (part is avo && !string.IsNullOrEmpty(part.ai()) && Ui.TextWidth(part.ai()) > w2 + 1) {
					odd.Add("\"" + part.ai() + "\" is wider than its label (" + Ui.TextWidth(part.ai()) + " > " + w2 + ")");
				}
			}
			// The screen size comes from the HUD if there is one, else from the current popup
			// screen. With neither, the size check is skipped.
			UiElement where = Hud.Root ?? (UiPopups.Screen() == null ? null : UiElement.Of(UiPopups.Screen()));
			bool bigger = where != null && (overW > where.Width || overH > where.Height);
			string title = root is a9t ? root.ai() : string.Empty;
			if (odd.Count > 0) {
				// At most six misfits are named, but the count covers them all.
				Log.Write("ui: window \"" + title + "\" (" + (w.Mod == null ? "UnderRailWorks" : w.Mod.Id) + ", " + overW + "x" + overH + "): " + odd.Count +
					" part(s) don't fit inside it: " + string.Join("; ", odd.Take(6).ToArray()));
			}
			if (bigger) {
				Log.Write("ui: window \"" + title + "\" (" + (w.Mod == null ? "UnderRailWorks" : w.Mod.Id) + ") is " + overW + "x" + overH + ", bigger than the screen (" +
					where.Width + "x" + where.Height + ")");
			}
			if (odd.Count == 0 && !bigger) {
				Log.Write("ui: window \"" + title + "\" (" + (w.Mod == null ? "UnderRailWorks" : w.Mod.Id) + ", " + overW + "x" + overH + ") fits");
			}
		}

		/// <summary>Shut windows are dropped. Open ones are checked, shut with Escape over the main menu, and dragged by their title bar.</summary>
		internal static void Tick() {
			// Shut windows leave Open and Checked before anything else, so the fit check, Escape
			// and dragging only see live windows. Each helper below has its own catch, so one
			// failing doesn't stop the rest of the tick.
			UiPopups.Tick();
			Open.RemoveAll(w => !w.IsOpen);
			Checked.RemoveWhere(w => !w.IsOpen);
			foreach (UiWindow w in Open.ToList()) {
				try {
					CheckFit(w);
				}
				catch (Exception e) {
					Log.Warn("ui: checking a window: " + e.Message);
				}
			}
			try {
				MenuButtons();
			}
			catch (Exception e) {
				Log.Warn("windows: the main menu's buttons: " + e.Message);
			}
			try {
				MainMenuPage.Tick();
			}
			catch (Exception e) {
				Log.Warn("main menu: page: " + e.Message);
			}
			try {
				Camera.Tick();
			}
			catch (Exception e) {
				Log.Warn("camera: " + e.Message);
			}
			Saves.ProbeTick();

			// With no window open, Escape over the main menu closes the current main menu page.
			// That is skipped when the screen holds a bnr, e4u or tg child.
			if (Open.Count == 0) {
				dragging = null;
				MainMenuPage page = MainMenuPage.Current;
				if (page != null && !Hud.Exists && !Input.Typing && Input.Pressed(Keys.Escape)) {
					euz screen = UiPopups.Screen();
					if (screen is a8k && !screen.al().Cast<euz>().Any(c => c is bnr || c is e4u || c is tg)) {
						page.Close();
					}
				}
				return;
			}
			// Closes the newest window and ends the tick, so no drag can start on the same frame.
			if (!Hud.Exists && !Input.Typing && Input.Pressed(Keys.Escape)) {
				euz screen = UiPopups.Screen();
				if (screen is a8k && !screen.al().Cast<euz>().Any(c => c is bnr || c is e4u || c is tg)) {
					Open[Open.Count - 1].Close();
					return;
				}
			}
			Point mouse = Input.Mouse;
			// Only a fresh left press starts a drag. Windows are tried newest first, and the first
			// one under the mouse takes the click even off its title bar, so a window behind it
			// never starts dragging.
			if (dragging == null && Input.MousePressed(MouseButton.Left)) {
				for (int i = Open.Count - 1; i >= 0; i--) {
					Rectangle b = Open[i].Bounds;
					if (!b.Contains(mouse)) {
						continue;
					}
					int titleH = Open[i].TitleHeight;
					// For example, a window at 100,50, 300 wide with a 20-pixel title bar, drags
					// from x 100 to 379 and y 50 to 69.
					if (mouse.Y < b.Y + titleH && mouse.X < b.Right - titleH && !Widgets.IsDraggable(Open[i])) { // the title bar, short of the close button at its right end
						dragging = Open[i];
						dragStart = mouse;
						windowStart = new Point(dragging.X, dragging.Y);
					}
					break;
				}
			}
			if (dragging != null) {
				if (!dragging.IsOpen) {
					dragging = null;
				}
				else {
					// The window follows the mouse's offset from the press, then KeepInside limits
					// it. A drag from 100,50 pressed at 150,60 with the mouse now at 180,90 asks
					// for 130,80.
					Point p = Ui.KeepInside(dragging, windowStart.X + mouse.X - dragStart.X, windowStart.Y + mouse.Y - dragStart.Y);
					Ui.Move(dragging, p.X, p.Y);
					// The window is moved once more on the frame the button is released, and then
					// its spot is saved.
					if (!Input.MouseDown(MouseButton.Left)) {
						Remember(dragging); // where the title bar was let go of
						dragging = null;
					}
				}
			}
		}

		/// <summary>Where a window is now, kept in the mod's settings.</summary>
		internal static void Remember(UiWindow w) {
			string at = Ui.Place(w);
			// Nothing is saved when Place gives null, or for a window with no mod.
			if (at == null || w.Mod == null) {
				return;
			}
			w.Mod.Settings.WorksSet("window." + w.Id, at);
			w.Mod.Settings.Remove("window." + w.Id);
		}

		/// <summary>The game's HUD is gone: every open window is shut.</summary>
		internal static void HudGone() {
			// Each window is closed. The list is then cleared at once rather than waiting for the
			// next prune, and any drag is dropped.
			foreach (UiWindow w in Open.ToList()) {
				w.Close();
			}
			Open.Clear();
			dragging = null;
		}
	}
}
