/*
 * Builds and runs the Mods window. Open lays out the mod list, the detail panel and the buttons,
 * then Refresh and ShowDetails redraw them from shared static state. The player's edits stay only
 * in that state until Accept hands them to ModReloader and ModLoader: want holds on or off per
 * mod, order holds the load order of mods that will run, and orderChanged, automatic and profile
 * record how the order was set. Switch, Move, ToTop, AutomaticOrder, UseProfile and Rescan each
 * change that state and end with Refresh. DrawRow and DrawIcon read the rows and iconTexture that
 * Refresh and Header prepare. Main-menu rebuilds are only flagged here; Tick carries them out once
 * the window is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks.Internal;

// The Mods screen: one list of every folder in the Mods folder, on or off, and the load order; pick a
// mod to see what it is and switch it on or off. Switch, reorder and Accept work in the running game
// (ModReloader does it; anything that can't go this way is reported); Rescan reads the folder again.
internal static class ModManager
{
   /// <summary>
   /// Good marks a loaded state and updates, Bad marks problems, Quiet is for secondary text, Plain
   /// is for descriptions, and White is for a loaded mod with no failures or problem.
   /// </summary>
   private static readonly Color Good = new Color(130, 200, 100), Bad = new Color(225, 90, 70),
      Quiet = new Color(150, 140, 125), Plain = new Color(215, 215, 205), White = Color.White;
   // A change waiting for Accept or for a restart.
   private static readonly Color Pending = new Color(235, 190, 80);

   /// <summary>
   /// Added to a mod's messages when its folder has a data subfolder, after Accept switches it on,
   /// or switches it off while ModScope reports nothing left behind.
   /// </summary>
   private const string DataNote = "Its game files (its data folder) are fully in use after a restart: the game reads most of them once, at start.";

   /// <summary>
   /// Null while the screen is closed. The Closed handler clears it along with list, details,
   /// iconTexture and rows, and Refresh and ShowDetails return at once when their list is null.
   /// </summary>
   private static UiWindow window;
   private static UiList list;
   private static UiList details;
   /// <summary>
   /// Created in Open. ShowDetails shows, hides or relabels the four buttons, and Refresh writes
   /// the note, the one-line status above the button rows.
   /// </summary>
   private static UiElement switchButton, upButton, downButton, topButton, note;
   // The selected mod's icon with the name and author beside it.
   private static UiElement icon, nameLabel, authorLabel;
   /// <summary>
   /// The selected mod's icon at iconPixels, set by Header and drawn by DrawIcon. iconPixels is the
   /// icon's on-screen side multiplied by UiScaleFix.Scale, never below 8.
   /// </summary>
   private static Texture2D iconTexture;
   private static int iconPixels;
   // The list's own icons: the row's height, and the width it's drawn at on screen.
   private static int rowIcon, rowIconPixels;

   // What the window is showing: every folder and stray, in the order they're listed; the selection;
   // whether a switch or a move hasn't been Accepted yet; what each folder will be after that.
   private static List<Row> rows = new List<Row>();
   /// <summary>
   /// Matches rows and the list items index for index, so list selection i is the mod shown[i].
   /// </summary>
   private static List<ModInfo> shown = new List<ModInfo>();
   /// <summary>
   /// Whether each mod should be on once accepted. A mod with no entry falls back to its current
   /// state through Wants.
   /// </summary>
   private static Dictionary<ModInfo, bool> want = new Dictionary<ModInfo, bool>();
   /// <summary>
   /// Holds only mods that will run. Refresh drops the ones switched off, failed or gone, and adds
   /// newly wanted ones at the end.
   /// </summary>
   private static List<ModInfo> order = new List<ModInfo>();
   /// <summary>
   /// At most one text per mod, shown in its details. A text starting with "Couldn't" is drawn in
   /// Bad.
   /// </summary>
   private static readonly Dictionary<ModInfo, string> messages = new Dictionary<ModInfo, string>();
   private static ModInfo selected;
   private static bool orderChanged;
   // Whether the load order shown came from Automatic order: Accept then saves no player order.
   private static bool automatic;
   // The profile whose order the screen last loaded, used again by Accept. Null when the order
   // didn't come from a profile.
   private static string profile;

   internal static bool IsOpen
   {
      get { return window != null && window.IsOpen; }
   }

   /// <summary>
   /// While a restart is pending, Enabled (the state after the restart) decides; otherwise being
   /// loaded does. For example, Loaded true, Enabled false and no restart gives true, so wanting it
   /// off counts as a change, and a newly found enabled mod, not loaded yet, counts as off.
   /// </summary>
   private static bool IsOn(ModInfo m)
   {
      return m.RestartPending ? m.Enabled : m.Loaded;
   }

   /// <summary>
   /// Uses the player's recorded choice, or else the current state, so a mod with no entry in want
   /// never reads as changed.
   /// </summary>
   private static bool Wants(ModInfo m)
   {
      bool on;
      return want.TryGetValue(m, out on) ? on : IsOn(m);
   }

   // Whether Accept would switch this mod.
   private static bool Changed(ModInfo m)
   {
      return Wants(m) != IsOn(m);
   }

   // Switched on, nothing pending, and still not loaded.
   private static bool Failed(ModInfo m)
   {
      // Such a mod is kept out of order and listed as "(not loaded)" in Bad.
      return m.Enabled && ! m.Loaded && ! Changed(m) && ! m.RestartPending;
   }

   /// <summary>
   /// Returns without opening when the window is already open, when Hud.Exists, or when the current
   /// screen isn't an a8k.
   /// </summary>
   internal static void Open()
   {
      if (window != null && window.IsOpen) { return; }
      if (Hud.Exists) { return; }
      var screenObject = UiPopups.Screen();
      if (! (screenObject is a8k)) { return; }
      UiElement screen = UiElement.Of(screenObject);

      // The window is at most 760 by 480 scaled units, and at most the screen size less 40 units
      // on each side.
      int gap = Ui.S(10);
      int width = Math.Min(Ui.S(760), screen.Width - Ui.S(40));
      int height = Math.Min(Ui.S(480), screen.Height - Ui.S(40));
      window = Ui.OpenWindow(null, "mods", "Mods", width, height, false);
      if (window == null) { return; }
      // The placement helpers clamp to screen themselves; measure in the same size it drew.
      width = window.Width;
      height = window.Height;
      // Drops every reference the screen holds so the next Open starts fresh. ModIcons.Release
      // frees the icon textures, which is why DrawRow and DrawIcon check IsDisposed.
      window.Closed.Add((string)null, delegate(WindowClose e)
      {
         window = null;
         list = null;
         details = null;
         iconTexture = null;
         rows = new List<Row>();
         ModIcons.Release();
         ModProblems.Seen();
      });

      // Starts from the current state: every mod wants what it has now, and the order is the
      // loaded mods by LoadIndex, so nothing counts as changed until the player acts.
      want = ModLoader.Mods.ToDictionary(m => m, IsOn);
      order = ModLoader.Mods.Where(m => m.Loaded).OrderBy(m => m.LoadIndex).ToList();
      orderChanged = false;
      automatic = false;
      profile = null;
      messages.Clear();

      UiElement profiles = Ui.Button("Profiles...", () => Profiles());
      // Settings the player can't change: nothing to save a profile of
      if (ModLoader.Managed) { Ui.Show(profiles, false); }
      UiElement autoButton = Ui.Button("Automatic order", () => AutomaticOrder());
      UiElement rescan = Ui.Button("Refresh", () => Rescan());
      Ui.Tooltip(rescan, "Looks in the Mods folder again: new mods are listed (on when you accept), removed ones go, changed DLLs are loaded again.");
      UiElement accept = Ui.Button("Accept", () => Accept());
      // No question back: nothing here wrote to the game but an Accept.
      UiElement cancel = Ui.Button("Cancel", delegate
      {
         if (window != null) { window.Close(); }
      });
      // Accept and Cancel at the bottom right; the other buttons to their left when they fit,
      // otherwise on a row above
      int bh = new[] { profiles, autoButton, rescan, accept, cancel }.Max(b => b.Height);
      // bh is the tallest of the bottom buttons, so buttons sharing a row share a baseline.
      int vgap = Ui.S(6);
      int low = height - gap - bh;
      int acceptX = width - gap - cancel.Width - vgap - accept.Width;
      Ui.Add(window, cancel, width - gap - cancel.Width, low);
      Ui.Add(window, accept, acceptX, low);
      UiElement[] top = ModLoader.Managed ? new[] { autoButton, rescan } : new[] { profiles, autoButton, rescan };
      int topUsed = top.Sum(b => b.Width) + vgap * (top.Length - 1);
      // The left group stays on the bottom row when the left gap, its width and two spacings fit
      // left of Accept. For example, gap 10, buttons 90, 80 and 70 and vgap 6 give 10 + 252 + 12 =
      // 274, so the group stays on the bottom row when acceptX is at least 274; otherwise it moves
      // up by one button height plus vgap.
      int topY = gap + topUsed + vgap * 2 <= acceptX ? low : low - bh - vgap;
      int tx = gap;
      foreach (UiElement b in top)
      {
         Ui.Add(window, b, tx, topY);
         tx += b.Width + vgap;
      }
      note = Ui.Label(string.Empty, width - 2 * gap);
      // The note sits one line height plus 6 units above the higher of the two button rows.
      int noteY = Math.Min(low, topY) - Ui.LineHeight - Ui.S(6);
      Ui.Add(window, note, gap, noteY);
      Ui.SetColor(note, Quiet);

      int top0 = window.Top + Ui.S(4);
      // A little narrower than the details' half; the detail panel keeps everything else.
      int width2 = (width - 3 * gap) * 2 / 5;
      int height2 = noteY - Ui.S(6);
      // The row's icon (the mod's logo) at the row's height, so it draws one-to-one; sized the
      // player's way like the detail icon.
      rowIcon = 2 * Ui.LineHeight;
      rowIconPixels = Math.Max(8, (int) Math.Round(rowIcon * UiScaleFix.Scale));
      // Each list row is two text lines plus 6 units, matching rowIcon with a little padding.
      list = Ui.List(width2, height2 - top0, 2 * Ui.LineHeight + Ui.S(6));
      list.DrawRow = DrawRow;
      list.Separators = true;
      Ui.Add(window, list.View, gap, top0);
      list.Selected.Add((string)null, delegate(ListSelect e)
      {
         // Indices outside shown are ignored; a valid index becomes the selection and redraws the
         // details.
         int i = e.Selection;
         if (i < 0 || i >= shown.Count) { return; }
         selected = shown[i];
         ShowDetails();
      });

      switchButton = Ui.Button("Switch off", () => Switch());
      upButton = Ui.Button("Up", delegate { Move(-1); });
      downButton = Ui.Button("Down", delegate { Move(1); });
      topButton = Ui.Button("To top", () => ToTop());
      int px = gap * 2 + width2;
      int pw = width - px - gap;
      // Buttons the detail panel's width won't hold on one line wrap onto another row, so a narrower
      // window doesn't lose them off the right.
      UiElement[] shortButtons = new[] { switchButton, upButton, downButton, topButton };
      int gapS = Ui.S(6);
      int rowH = shortButtons.Max(b => b.Height);
      // Greedy wrapping: a button starts a new row when the current row already holds one and
      // adding the button with its gap would pass pw. A button wider than pw still goes alone on
      // its own row.
      var rowsOut = new List<List<UiElement>> { new List<UiElement>() };
      int rowUsed = 0;
      foreach (UiElement b in shortButtons)
      {
         if (rowsOut[rowsOut.Count - 1].Count > 0 && rowUsed + gapS + b.Width > pw)
         {
            rowsOut.Add(new List<UiElement>());
            rowUsed = 0;
         }
         rowUsed += (rowsOut[rowsOut.Count - 1].Count > 0 ? gapS : 0) + b.Width;
         rowsOut[rowsOut.Count - 1].Add(b);
      }
      // The wrapped rows end at height2. For example, two rows of height 30 with gapS 6 start at
      // height2 - 66.
      int bottomY = height2 - rowsOut.Count * rowH - (rowsOut.Count - 1) * gapS;
      for (int r = 0; r < rowsOut.Count; r++)
      {
         int sx = px;
         foreach (UiElement b in rowsOut[r])
         {
            Ui.Add(window, b, sx, bottomY + r * (rowH + gapS));
            sx += b.Width + gapS;
         }
      }
      // A square for the mod's logo sized the player's way, at a side that leaves the details list
      // and the buttons below it room; the drawn picture scales down to fit
      int iconSide = Math.Min(pw / 3,
         Math.Max(2 * (Ui.LineHeight + 4), Math.Min(Ui.S(64), (bottomY - top0) / 4)));
      // iconSide is the smallest of pw / 3 and the larger of two line heights plus 8 and the
      // smaller of 64 units and a quarter of the space above the buttons. For example, pw 420,
      // LineHeight 16 and 200 units of space give min(140, max(40, min(64, 50))) = 50.
      iconPixels = Math.Max(8, (int) Math.Round(iconSide * UiScaleFix.Scale));
      icon = Ui.Custom(iconSide, iconSide, DrawIcon);
      Ui.Add(window, icon, px, top0);
      int tx0 = px + iconSide + gap;
      int tw = Math.Max(Ui.S(40), pw - iconSide - gap);
      nameLabel = Ui.Label(string.Empty, tw);
      authorLabel = Ui.Label(string.Empty, tw);
      // Centres the two labels vertically against the icon, but never above the icon's top edge.
      int ny = top0 + Math.Max(0, (iconSide - 2 * nameLabel.Height) / 2);
      Ui.Add(window, nameLabel, tx0, ny);
      Ui.Add(window, authorLabel, tx0, ny + nameLabel.Height);
      Ui.SetColor(nameLabel, White);
      Ui.SetColor(authorLabel, Quiet);
      // The details below the icon, above the buttons
      int detailsY = top0 + iconSide + Ui.S(6);

      // The details fill the space from 6 units below the icon to 6 units above the first button
      // row.
      details = Ui.List(pw, bottomY - Ui.S(6) - detailsY, 0);
      Ui.Add(window, details.View, px, detailsY);
      // The details are for reading, not for picking
      details.Selected.Add((string)null, delegate(ListSelect e) { e.List.Selection = -1; });

      // Ahead of the first DrawRow: the icon sizes are asked for before the first frame's draw
      ModIcons.Want(rowIconPixels, iconPixels);
      // Starts on the first mod in load order, or the first known mod when none is loaded, or null
      // when there are no mods.
      selected = order.FirstOrDefault() ?? ModLoader.Mods.FirstOrDefault();
      Refresh();
   }

   private static void Refresh()
   {
      // Brings want, order, shown, rows and the note up to date with ModLoader's current lists,
      // then redraws the details. Every action ends here.
      if (list == null) { return; }

      // A folder that's appeared since the window opened starts in the state it's in; a removed one goes
      foreach (ModInfo m in ModLoader.Mods) if (! want.ContainsKey(m)) { want[m] = IsOn(m); }
      // The keys are copied with ToList first, because a Dictionary can't be changed while it is
      // being enumerated.
      foreach (ModInfo m in want.Keys.Where(m => ! ModLoader.Mods.Contains(m)).ToList()) { want.Remove(m); }

      // The order keeps the mods that will run; ones switched on join at the end.
      order.RemoveAll(m => ! Wants(m) || Failed(m) || ! ModLoader.Mods.Contains(m));
      // Newly wanted mods are appended sorted by LoadIndex, with mods not loaded yet last.
      foreach (ModInfo m in ModLoader.Mods.Where(m => Wants(m) && ! Failed(m) && ! order.Contains(m))
         .OrderBy(m => m.Loaded ? m.LoadIndex : int.MaxValue))
      {
         order.Add(m);
      }

      // The load order first, then the rest by name, then the strays
      shown = order.Concat(ModLoader.Mods.Where(m => ! order.Contains(m)).OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase))
         .Concat(ModLoader.Strays).ToList();

      var items = new List<string>();
      var colours = new List<Color>();
      rows = new List<Row>();
      for (int i = 0; i < shown.Count; i++)
      {
         // The cases are checked in order of priority: stray, waiting for Accept, waiting for a
         // restart, loaded, off in the mod manager, off, and enabled but not loaded. Only rows of
         // mods that are or will be on keep their number.
         ModInfo m = shown[i];
         bool on = Wants(m);
         string prefix = (i + 1) + ". ";
         string caption = null;
         Color colour;

         if (m.Stray) { prefix = string.Empty; caption = "(not a mod)"; colour = Bad; }
         else if (Changed(m))
         {
            if (! on) { prefix = string.Empty; }
            caption = on ? "(on when accepted)" : "(off when accepted)";
            colour = Pending;
         }
         // A mod that only starts with the game: the switch takes effect after a restart.
         else if (m.RestartPending)
         {
            if (! on) { prefix = string.Empty; }
            caption = on ? "(on after a restart)" : "(off after a restart)";
            colour = Pending;
         }
         else if (m.Loaded)
         {
            colour = m.Failures > 0 || m.Problem != null ? Bad : White;
         }
         // Turned off by the player's mod manager
         else if (m.ManagedOff)
         {
            prefix = string.Empty;
            caption = "(off in mod manager)";
            colour = Quiet;
         }
         else if (! m.Enabled)
         {
            prefix = string.Empty;
            caption = "(off)";
            colour = m.Problem != null ? Bad : Quiet;
         }
         // Enabled but not running, and nothing pending
         else
         {
            prefix = string.Empty;
            caption = "(not loaded)";
            colour = Bad;
         }

         // DrawRow draws from rows; items and colours are built alongside it, index for index.
         rows.Add(new Row { Prefix = prefix, Name = m.Name,
            Note = caption, Version = m.Stray || m.Version == null ? null : m.VersionText,
            Stray = m.Stray, Icon = m.Stray ? null : ModIcons.For(m, rowIconPixels, true) });
         items.Add(prefix + m.Name + (caption != null ? "  " + caption : string.Empty));
         colours.Add(colour);
      }

      list.Items = items;
      list.ItemColors = colours;
      // Set to -1 when nothing is selected or the selected mod is no longer in shown.
      list.Selection = selected == null ? -1 : shown.IndexOf(selected);

      // Scroll only when the selection's off screen
      int visible = Math.Max(1, (list.View.Height - 4) / Math.Max(1, list.RowHeight));
      // visible is the number of whole rows in the view height less 4. For example, a 300-unit
      // view with 38-unit rows gives 296 / 38 = 7, and a selection of 20 that is off screen sets
      // First to 17.
      if (list.Selection >= 0 && (list.Selection < list.First || list.Selection >= list.First + visible))
      {
         list.First = Math.Max(0, list.Selection - visible / 2);
      }

      // The number of mods whose wanted state differs from their current one.
      int pending = ModLoader.Mods.Count(Changed);
      Ui.SetColor(note, Quiet);
      // Patched game code that isn't counted for any mod (see WorksPatches.Unattributed)
      if (WorksPatches.Unattributed != null)
      {
         // The note's priority is unattributed patches, then an empty Mods folder, then pending
         // changes, then a managed install, then an update or the usage hint.
         Ui.SetText(note, Fit(WorksPatches.Unattributed, note.Width));
         Ui.SetColor(note, Bad);
         Ui.Tooltip(note, WorksPatches.Unattributed);
      }
      else if (shown.Count == 0) { Ui.SetText(note, "No mods installed: each mod is a folder in the game's Mods folder."); }
      else if (pending > 0 || orderChanged) { Ui.SetText(note, (pending > 0
         ? pending + (pending == 1 ? " mod" : " mods") + " to switch" : "Load order changed")
         + ": Accept makes the changes" + (orderChanged ? " (the order from the next start)" : string.Empty) + "."); }
      else if (ModLoader.Managed)
      {
         Ui.SetText(note, "Your mod manager installs and updates these; switch and order them here.");
      }
      else
      {
         KeyValuePair<string, string> update;
         // The Key of an Updates.Available entry is the new version and its Value is the text
         // shown after it.
         Ui.SetText(note, Updates.Available.TryGetValue("UnderRailWorks", out update)
            ? "UnderRailWorks " + update.Key + " is out: " + update.Value
            : "Mods switch on and off when you accept, without a restart. Their settings: Options -> Works.");
      }

      ShowDetails();
   }

   // About the selected mod (what its manifest says, its state and problems), and underneath what it
   // needs and what needs it, so a switch can be read against the consequences without leaving the screen.
   private static void ShowDetails()
   {
      // Builds the panel as text lines with colours, and also fills the header and decides which
      // buttons show. Returns at once while the window isn't built.
      if (details == null) { return; }

      var lines = new List<KeyValuePair<string, Color>>();
      ModInfo m = selected;
      // what's left of the panel after the side padding and the scrollbar
      int width = details.View.Width - Ui.S(16);

      // Word-wrapped to the panel's width
      Action<string, Color> put = delegate(string text, Color color)
      {
         // Each wrapped piece becomes its own row in the same colour.
         foreach (string one in Ui.Wrap(text, width)) { lines.Add(new KeyValuePair<string, Color>(one, color)); }
      };

      // The mod's name and author draw at the top of the window, beside the picture
      string name = m == null ? string.Empty : m.Stray ? m.Name
         : m.Name + (m.Version != null ? "  " + m.VersionText : string.Empty);
      // Left empty for strays, for mods with no author, and when nothing is selected, so Header
      // clears the label.
      string author = m != null && ! m.Stray && m.Author != null ? "by " + m.Author : string.Empty;
      Header(m, name, author);

      if (m == null) { put("No mod selected.", Quiet); }
      else if (m.Stray) { put("In the Mods folder, but not a mod: " + m.Error, Bad); put("Fix it in the Mods folder, then press Refresh.", Quiet); }
      else
      {
         // A requirement that doesn't parse adds no line. A requirement that does parse is drawn
         // in Bad when ModLoader.WorksTooOld returns a reason.
         if (WorksVersion.Parse(m.Works) != null)
         {
            put("Needs UnderRailWorks " + WorksVersion.Parse(m.Works).Short() + " or newer",
               ModLoader.WorksTooOld(m) != null ? Bad : Quiet);
         }

         lines.Add(new KeyValuePair<string, Color>(string.Empty, Plain));

         if (Changed(m)) { put(Wants(m) ? "Switched on when you accept" : "Switched off when you accept", Pending); }
         // A loaded mod shows its place only while the order is unmoved, because a moved order
         // applies from the next start. For example, third in order reads "Loaded, 3rd in the load
         // order".
         string state = m.Loaded
            ? "Loaded" + (order.Contains(m) && ! orderChanged ? ", " + Ordinal(order.IndexOf(m) + 1) + " in the load order" : string.Empty)
            : m.ManagedOff ? "Off in your mod manager (switch it on there)"
            : ! m.Enabled ? "Off" : "Not loaded" + (m.Error != null ? ": " + m.Error : string.Empty);
         // Waiting for a restart: switched off, the code still runs until the game starts again
         if (m.RestartPending) { state = m.Enabled ? "Switched on: it starts when you next start the game" : "Switched off: it keeps running until you restart the game"; }
         // Pending while a restart waits, Good when loaded, Quiet when off by choice, and Bad when
         // enabled but not loaded.
         put(state, m.RestartPending ? Pending : (m.Loaded ? Good : (! m.Enabled || m.ManagedOff ? Quiet : Bad)));
         if (m.Problem != null) { put("Problem: " + m.Problem, Bad); }
         if (m.NeedsRestart)
         {
            // The line names the mod's Patcher when it has one; otherwise it gives the other
            // reason the mod starts only with the game.
            put("It starts only with the game (" + (m.Patcher != null ? "it changes the game's code before the game loads"
               : "it has no way to stop") + "): switching it on or off needs a restart.", Quiet);
         }

         string message;
         if (messages.TryGetValue(m, out message))
         {
            // messages holds the results of Switch, Rescan, Accept and UseProfile for this mod.
            put(message, message.StartsWith("Couldn't") ? Bad : Quiet);
         }

         // A mod switched on, above one it needs: moving it (Up/Down) is how the load order is set
         if (Wants(m))
         {
            // Lists required mods placed after this one in order. A required mod not in order has
            // index -1, so it is never listed.
            List<ModInfo> above = m.Requires.Select(d => ModLoader.Find(d.Id))
               .Where(d => d != null && order.IndexOf(d) > order.IndexOf(m)).ToList();
            if (above.Count > 0)
            {
               put("Above " + string.Join(", ", above.Select(d => d.Name).ToArray()) + ", which it needs: it will still load after it.", Bad);
            }
         }

         KeyValuePair<string, string> hasUpdate;
         if (Updates.Available.TryGetValue(m.Id, out hasUpdate))
         {
            put("Update: " + hasUpdate.Key + " is out (this is " + m.VersionText + "): " + hasUpdate.Value, Good);
         }

         if (m.Loaded)
         {
            if (m.Warning != null) { put("Note: " + m.Warning, Quiet); }

            List<string> left;
            // Each list is copied while locked on itself, and the text is built from that copy.
            lock (m.LeftOut) { left = m.LeftOut.ToList(); }
            if (left.Count > 0)
            {
               // Shows at most four names. For example, six left-out items show the first four and
               // "and 2 more".
               put("Partly supported: left out " + string.Join(", ", left.Take(4).ToArray()) + (left.Count > 4 ? " and " + (left.Count - 4) + " more" : string.Empty)
                  + " (.NET Framework only, not in .NET 10). If something in the mod doesn't work, this may be why.", Bad);
            }

            // ...which, unlike the left-out list above, often drag a mod down with them when they're
            // executed. Named, so a player looking at a broken mod can see why.
            List<string> cannot;
            lock (m.CantRun) { cannot = m.CantRun.ToList(); }
            if (cannot.Count > 0)
            {
               put("Probably won't work: " + string.Join(", ", cannot.Take(3).ToArray()) + (cannot.Count > 3 ? " and " + (cannot.Count - 3) + " more" : string.Empty)
                  + " use .NET Framework parts .NET 10 doesn't have and can't run (they fail when used).", Bad);
            }

            // Errors from inside the mod itself: caught, but still the mod's own code failing at run
            // time, and the player can see it here instead of only in UnderRailWorks.log
            if (m.Failures > 0)
            {
               // LastFailure is shown beside the count so the most recent error can be read
               // without the log.
               put("Errors this session: " + m.Failures + " (last: " + m.LastFailure + "); see UnderRailWorks.log", Bad);
            }

            List<string> off;
            lock (m.SwitchedOff) { off = m.SwitchedOff.ToList(); }
            foreach (string o in off)
            {
               put("Switched off: " + o + ". The rest of the mod still runs; restart the game to try again.", Bad);
            }

            List<string> failed;
            lock (m.ContentErrors) { failed = m.ContentErrors.ToList(); }
            // At most six content errors are listed, then a count of the rest.
            foreach (string f in failed.Take(6)) { put(f, Bad); }
            if (failed.Count > 6) { put("... and " + (failed.Count - 6) + " more (UnderRailWorks.log)", Bad); }

            List<string> warnings;
            lock (m.ContentWarnings) { warnings = m.ContentWarnings.ToList(); }
            // At most four content warnings are listed, then a count of the rest.
            foreach (string w in warnings.Take(4)) { put("Note: " + w, Quiet); }
            if (warnings.Count > 4) { put("... and " + (warnings.Count - 4) + " more notes (UnderRailWorks.log)", Quiet); }

            List<string> overlaps;
            lock (m.Overlaps) { overlaps = m.Overlaps.ToList(); }
            if (overlaps.Count > 0)
            {
               // Shows at most four overlaps, joined with semicolons, then a count of the rest.
               put("Patches game code also patched by others (they may skip or change each other's patches): "
                  + string.Join("; ", overlaps.Take(4).ToArray())
                  + (overlaps.Count > 4 ? "; and " + (overlaps.Count - 4) + " more (UnderRailWorks.log)" : string.Empty), Quiet);
            }
         }

         if (! string.IsNullOrEmpty(m.Description))
         {
            lines.Add(new KeyValuePair<string, Color>(string.Empty, Plain));
            // Each paragraph of the description is trimmed and wrapped on its own.
            foreach (string para in m.Description.Split('\n')) { put(para.Trim(), Plain); }
         }

         lines.Add(new KeyValuePair<string, Color>(string.Empty, Plain));

         // Drawn in Bad only when some requirement has a Problem and this mod is wanted on.
         if (m.Requires.Count > 0)
         {
            // Quiet when everything's in place; red when something's missing
            put("Requires: " + string.Join(", ", m.Requires.Select(Describe).ToArray()),
               m.Requires.Any(d => Problem(d) != null) && Wants(m) ? Bad : Quiet);
         }
         if (m.Optional.Count > 0) { put("Works with: " + string.Join(", ", m.Optional.Select(Describe).ToArray()), Quiet); }
         if (m.Incompatible.Count > 0) { put("Not with: " + string.Join(", ", m.Incompatible.Select(d => d.Id).ToArray()), Quiet); }

         // Only dependents that are wanted on are listed, because only they would be affected by
         // switching this mod off.
         List<ModInfo> needed = Dependents(m).Where(Wants).ToList();
         if (needed.Count > 0) { put("Needed by: " + string.Join(", ", needed.Select(d => d.Name).ToArray()), Quiet); }

         // Where this mod's own settings live, once its page is there to be found
         if (m.Loaded && ModOptions.HasPage(m.Id)) { put("Settings: Options -> Works -> " + m.Name, Quiet); }

         // Missing fields are dropped, and the rest share one line, three spaces apart.
         List<string> endLine = new[] { m.Homepage, m.License == null ? null : "Licence: " + m.License,
            m.Game == null ? null : "Made for UnderRail " + m.Game }.Where(l => l != null).ToList();
         if (endLine.Count > 0) { put(string.Join("   ", endLine), Quiet); }
      }

      // The keys and colours are split into two lists, kept in the same order.
      details.Items = lines.Select(l => l.Key).ToList();
      details.ItemColors = lines.Select(l => l.Value).ToList();

      // The same text the details panel shows, in the log, for a mod a player reports
      if (m != null)
      {
         // Only non-empty pieces are logged, joined with single spaces.
         Log.Debug("mods screen: card " + m.Id + ": " + string.Join(" ",
            new[] { name, author }.Concat(lines.Select(l => l.Key)).Where(k => k.Length > 0).ToArray()));
      }
      // A new card always starts scrolled to the top with no row picked.
      details.First = 0;
      details.Selection = -1;

      bool any = m != null && ! m.Stray;
      // A manager's settings are the manager's: a switch here wouldn't take
      Ui.Show(switchButton, any && ! m.ManagedOff);
      if (any) { Ui.SetText(switchButton, Wants(m) ? "Switch off" : "Switch on"); }
      // Up and Down show for any mod in order when the order has two or more mods; Move ignores a
      // step past either end.
      Ui.Show(upButton, any && order.Contains(m) && order.Count > 1);
      Ui.Show(downButton, any && order.Contains(m) && order.Count > 1);
      // To top shows only when the mod is in order and not already first.
      Ui.Show(topButton, any && order.Contains(m) && order.IndexOf(m) > 0);
   }

   // One row of the list: the mod's icon at the left (scaled down to fit the row) and the name, with
   // the note and the version drawn at their own ends of a second line, both at `colour`.
   private static void DrawRow(UiCanvas c, int index, Rectangle r, Color colour)
   {
      // An index outside rows draws nothing.
      if (index < 0 || index >= rows.Count) { return; }
      Row v = rows[index];
      int line = Ui.LineHeight;
      int pic = Math.Min(rowIcon, r.Height - 2);
      int pad = Ui.S(4);
      // The text starts after the full rowIcon slot, even when the picture is drawn smaller.
      int textX = r.X + pad + rowIcon + pad;
      int width = Math.Max(Ui.S(20), r.Right - pad - textX);
      // Centres the two text lines in the row, and starts at the top when the row is shorter than
      // two lines.
      int top = r.Y + Math.Max(0, (r.Height - 2 * line) / 2);

      Texture2D art = v.Icon;
      if (art != null && ! art.IsDisposed)
      {
         int longSide = Math.Max(art.Width, art.Height);
         // Scales the longer side of the icon to pic and keeps its shape. For example, a 64x32
         // icon at pic 32 draws at 32x16, centred in the slot.
         int w = pic * art.Width / longSide, h = pic * art.Height / longSide;
         c.DrawTexture(art, new Rectangle(r.X + pad + (rowIcon - w) / 2, r.Y + (r.Height - h) / 2, w, h), Color.White);
      }

      c.Text(Fit(v.Prefix + v.Name, width), textX, top, colour);

      // The version drops out first if the two won't share a line, rather than the note being cut
      string release = v.Version, note = v.Note;
      int releaseWidth = release == null ? 0 : Ui.TextWidth(release);
      int gap = Ui.S(8);
      // The version is dropped when the note, the gap and the version together are wider than the
      // text area.
      if (note != null && releaseWidth > 0 && Ui.TextWidth(note) + gap + releaseWidth > width)
      {
         release = null;
         releaseWidth = 0;
      }
      if (note != null) { c.Text(Fit(note, width - (releaseWidth > 0 ? releaseWidth + gap : 0)), textX, top + line, colour); }
      if (release != null)
      {
         // The version is right-aligned and drawn in Quiet on otherwise White rows.
         c.Text(Fit(release, width), r.Right - pad - Math.Min(releaseWidth, width), top + line, colour == White ? Quiet : colour);
      }
   }

   // The name and the author draw at the top of the window beside the selected mod's icon.
   private static void Header(ModInfo m, string name, string author)
   {
      // Does nothing before Open has built the icon.
      if (icon == null) { return; }
      bool any = m != null && ! m.Stray;
      Ui.Show(icon, any);
      iconTexture = any ? ModIcons.For(m, iconPixels, false) : null;

      // One line each beside it (the S(4) left so the cut doesn't take a letter with it).
      string fit = Fit(name, nameLabel.Width - Ui.S(4));
      Ui.SetText(nameLabel, fit);
      // The full name goes into the tooltip only when Fit shortened it.
      Ui.Tooltip(nameLabel, fit != name ? name : null);
      Ui.SetText(authorLabel, Fit(author, authorLabel.Width - Ui.S(4)));
   }

   // The icon centred and scaled down to fit, the same way the row draws one
   // (ModIcons releases the texture when the window closes).
   private static void DrawIcon(UiCanvas c)
   {
      Texture2D art = iconTexture;
      // Draws nothing when there is no texture or it has been released.
      if (art == null || art.IsDisposed) { return; }

      Rectangle bounds = c.Bounds;
      int longSide = Math.Max(art.Width, art.Height);
      // For example, 64-unit square bounds and a 100x50 picture give 64x32, drawn 16 units down.
      int w = bounds.Width * art.Width / longSide;
      int h = bounds.Height * art.Height / longSide;
      c.DrawTexture(art, new Rectangle(bounds.X + (bounds.Width - w) / 2, bounds.Y + (bounds.Height - h) / 2, w, h), Color.White);
   }

   // For a single-line Ui.Label, so it can't wrap and the ellipses say something was there
   private static string Fit(string text, int width)
   {
      // Removes one character at a time until the text plus "..." fits, always keeping at least
      // one character, so a very narrow width still returns a letter followed by "...".
      if (Ui.TextWidth(text) <= width) { return text; }
      while (text.Length > 1 && Ui.TextWidth(text + "...") > width) { text = text.Substring(0, text.Length - 1); }
      return text.TrimEnd() + "...";
   }

   private static string Ordinal(int n)
   {
      // Numbers ending in 11 to 13 take "th": 1st, 2nd, 3rd, 11th, 12th, 13th, 21st, 112th.
      int tens = n % 100;
      string suffix = tens >= 11 && tens <= 13 ? "th" : n % 10 == 1 ? "st" : n % 10 == 2 ? "nd" : n % 10 == 3 ? "rd" : "th";
      return n + suffix;
   }

   // Why a dependency isn't met (null when it is), given what's switched on:
   // nothing installed; a version too old; present but off.
   private static string Problem(ModDependency d)
   {
      // The checks run in order: not installed, version below the minimum, then off in the
      // player's wanted state.
      ModInfo m = ModLoader.Find(d.Id);
      if (m == null) { return "not installed"; }
      if (! m.AtLeast(d)) { return "version " + (m.Version == null ? "?" : m.VersionText) + " installed"; }
      return Wants(m) ? null : "off";
   }

   private static string Describe(ModDependency d)
   {
      ModInfo m = ModLoader.Find(d.Id);
      string issue = Problem(d);
      // For example, an installed mod that is wanted off, with a minimum version, reads as its
      // name, the version with "+", then "(off)".
      return (m != null ? m.Name : d.Id)
         + (d.Min != null ? " " + d.MinText + "+" : string.Empty)
         + (issue == null ? string.Empty : " (" + issue + ")");
   }

   // Everything that needs `mod`, switched on or not
   private static List<ModInfo> Dependents(ModInfo mod)
   {
      // Matches on the required Id, ignoring case, and leaves out the mod itself.
      return ModLoader.Mods.Where(m => ! ReferenceEquals(m, mod)
         && m.Requires.Any(d => d.Id.Equals(mod.Id, StringComparison.OrdinalIgnoreCase))).ToList();
   }

   // On or off: switched on, what it needs comes on with it; switched off, what needs it goes off too.
   private static void Switch()
   {
      ModInfo m = selected;
      if (m == null) { return; }

      bool on = ! Wants(m);
      want[m] = on;
      // Clears an older message about this mod so its card reflects the new switch.
      messages.Remove(m);

      // Walks the requirements breadth-first. Switching on pulls in installed requirements not
      // already wanted; switching off pulls wanted dependents. Each pulled mod is marked before it
      // is queued, so it is never pulled twice and a cycle ends.
      var queue = new Queue<ModInfo>(new[] { m });
      while (queue.Count > 0)
      {
         ModInfo now = queue.Dequeue();
         var pulled = on
            ? now.Requires.Select(d => ModLoader.Find(d.Id)).Where(d => d != null && ! Wants(d)).ToList()
            : Dependents(now).Where(Wants).ToList();
         foreach (ModInfo d in pulled)
         {
            want[d] = on;
            messages[d] = (on ? "Switched on with " + m.Name + ", which needs it." : "Switched off with " + m.Name + ", which it needs.");
            queue.Enqueue(d);
         }
      }

      Refresh();
   }

   private static void Move(int by)
   {
      // Swaps the selected mod with its neighbour and does nothing past either end. A manual move
      // also clears automatic, so Accept saves the order.
      int at = order.IndexOf(selected);
      int to = at + by;
      if (at < 0 || to < 0 || to >= order.Count) { return; }
      order[at] = order[to];
      order[to] = selected;
      orderChanged = true;
      automatic = false;
      Refresh();
   }

   private static void ToTop()
   {
      // Does nothing when the mod is already first or not in order.
      int at = order.IndexOf(selected);
      if (at <= 0) { return; }
      order.RemoveAt(at);
      order.Insert(0, selected);
      orderChanged = true;
      automatic = false;
      Refresh();
   }

   // The order ModLoader works out on its own, with the player's saved order left out of it.
   private static void AutomaticOrder()
   {
      // PlayerOrder is emptied only for this one call, and finally puts it back even if Order
      // throws, so the saved order survives.
      List<string> playerOrder = ModLoader.PlayerOrder;
      try
      {
         ModLoader.PlayerOrder = new List<string>();
         order = ModLoader.Order(order.ToList());
      }
      finally { ModLoader.PlayerOrder = playerOrder; }

      orderChanged = true;
      automatic = true;
      Refresh();
   }

   private static void Rescan()
   {
      List<ModInfo> gone;
      // New mods start wanted when enabled and error-free, with a message saying so. Refresh then
      // drops the mods in gone from want and order.
      var added = ModLoader.Rescan(out gone);
      foreach (ModInfo m in added)
      {
         want[m] = m.Enabled && m.Error == null;
         messages[m] = m.Error != null ? "New: can't load: " + m.Error
            : m.Enabled ? "New: switched on when you accept." : "New (switched off).";
      }

      // Changed folders: their DLLs are loaded again
      int changed = ModReloader.RequestChanged();
      Notify.Log("Mods: " + (added.Count == 0 && gone.Count == 0 && changed == 0 ? "nothing new in the Mods folder."
         : added.Count + " new, " + gone.Count + " removed" + (changed > 0 ? ", " + changed + " changed (loading again)" : string.Empty) + "."));

      // A newly added mod is selected so its "New" message is in view.
      if (added.Count > 0) { selected = added[0]; }
      Refresh();
   }

   // Whether the mod's folder has a data folder of game files.
   private static bool HasData(ModInfo m)
   {
      // Checks only for a "data" folder inside the mod's folder; the files in it are not looked
      // at.
      return Directory.Exists(Path.Combine(m.Folder, "data"));
   }

   // Applies what the window shows (a mod that can't be switched is reported, and the rest still go
   // through) and the order, writes it for the next start, and closes.
   private static void Accept()
   {
      // A profile loaded on this screen is made current before anything switches.
      if (profile != null) { ModLoader.UseProfile(profile); }

      // Off first, then on in load order, the order written, the menu caught up
      bool menu = false, refused = false, restart = false;
      // The list is copied first, because each SwitchOff changes the states the filter reads.
      foreach (ModInfo m in ModLoader.Mods.Where(m => ! Wants(m) && IsOn(m)).ToList())
      {
         if (! IsOn(m)) { continue; }     // switched off along with one before it

         bool shown = TouchesMenu(m);
         string refusal = ModReloader.SwitchOff(m, null);
         if (refusal != null) { messages[m] = "Couldn't switch it off: " + refusal; refused = true; continue; }
         // A mod that stops only at a restart skips the menu and stays messages, and only triggers
         // the restart notice.
         if (m.RestartPending) { restart = true; continue; }
         menu |= shown;

         // What stays in the running game until a restart, so the note says whichever is true of this mod
         string[] stays = ModScope.LeftBy(m.Id);
         if (stays.Length > 0) { messages[m] = "Its " + string.Join(", ", stays) + " stay in the game until you restart it."; }
         else if (HasData(m)) { messages[m] = DataNote; }
      }

      // A mod counts as off when it is not loaded, or when it is loaded but set to stop at the
      // next restart. Wanted ones are switched on in load order.
      Func<ModInfo, bool> off = m => ! m.Loaded || (m.RestartPending && ! m.Enabled);
      foreach (ModInfo m in order.Where(m => off(m) && Wants(m)).ToList())
      {
         if (! off(m)) { continue; }      // switched on along with one before it

         string refusal = ModReloader.SwitchOn(m, null);
         if (refusal != null) { messages[m] = "Couldn't switch it on: " + refusal; refused = true; continue; }
         messages.Remove(m);
         if (HasData(m)) { messages[m] = DataNote; }

         menu |= TouchesMenu(m);
         if (m.RestartPending) { restart = true; }
      }

      // The game files of the loaded mods are put in use again
      try { DataOverlayFiles.Use(ModLoader.All.Where(m => m.Loaded)); }
      catch (Exception e) { Log.Warn("data: " + e.Message); }

      // An automatic order saves none, so the next start works it out again
      if (orderChanged)
      {
         // An automatic order saves null. Otherwise the saved order holds only the mods that are
         // on after the switching above.
         ModLoader.SetPlayerOrder(automatic ? null
            : order.Where(IsOn).Select(m => m.Id).ToList());
      }
      Log.Write("mods: Mods screen accepted" + (refused ? " (some failed)" : string.Empty));

      if (restart) { Notify.Log("Mods: some of these start only with the game: restart it for them to switch."); }
      if (menu) { rebuildMenu = true; }

      if (refused)
      {
         // Left open on what actually happened, with the messages saying what failed.
         want = ModLoader.Mods.ToDictionary(m => m, IsOn);
         orderChanged = false;
         Refresh();
         Notify.Log("Mods: some mods couldn't be switched; see the Mods screen.");
         return;
      }

      if (window != null) { window.Close(); }
   }

   // Whether the mod adds to or changes the main menu, so the menu is built again.
   private static bool TouchesMenu(ModInfo m)
   {
      // Checks for main-menu buttons, replaced assets, menu items the mod owns, and music it
      // leaves behind.
      return MainMenu.HasButtons(m.Id) || AssetStore.Replaces(m.Id) || MainMenu.Created.HasOwner(m.Id)
         || ModScope.LeftBy(m.Id).Contains("music");
   }

   // A change to the main menu is marked rather than done at once: the rebuild waits for the screen
   // to close (Tick, below).
   private static bool rebuildMenu;

   internal static void MenuChanged()
   {
      // Only sets the flag; Tick does the rebuild.
      rebuildMenu = true;
   }

   internal static void Tick()
   {
      // Does nothing until a rebuild is flagged and the window is closed. The flag is cleared
      // before the rebuild, so a throw isn't retried on every tick.
      if (! rebuildMenu || (window != null && window.IsOpen)) { return; }
      rebuildMenu = false;
      try { MainMenu.Rebuild(); }
      catch (Exception e) { Log.Warn("main menu: building it again failed: " + e.Message); }
   }

   // Save the screen's mods (on or off, whatever's shown) and their order under a name the player types,
   // bring a saved set back, or delete one.
   private static void Profiles()
   {
      // Offers at most six profiles. Option 0 saves, options 1 to n use a profile, n + 1 deletes
      // when there are any, and Cancel matches no branch.
      var names = ModLoader.Profiles().Take(6).ToList();
      var options = new List<string> { "Save as profile..." };
      options.AddRange(names.Select(n => "Use \"" + n + "\""));
      if (names.Count > 0) { options.Add("Delete a profile..."); }
      options.Add("Cancel");

      // The profile in use: the save box is offered under its name so it needn't be retyped
      string current = ModLoader.CurrentProfile;
      Ui.Choose(null, "Profiles", "A profile is a saved set of mods and their order."
         + (current != null ? " In use: " + current + "." : string.Empty), delegate(int i)
      {
         if (i == 0)
         {
            Ui.Ask(null, "Profile name:", current ?? "My mods", delegate(string name)
            {
               // Saves what the screen shows, even before Accept: the wanted state of every mod
               // and the current order.
               bool saved = ModLoader.SaveProfile(name,
                  ModLoader.Mods.Select(m => new KeyValuePair<string, bool>(m.Id, Wants(m))),
                  order.Select(m => m.Id).ToList());
               Notify.Log(saved ? "Mods: profile \"" + ModLoader.ProfileName(name) + "\" saved." : "Mods: couldn't save that profile.");
            }, "Save", " -_'()");
         }
         else if (i >= 1 && i <= names.Count)
         {
            UseProfile(names[i - 1]);
         }
         else if (names.Count > 0 && i == names.Count + 1)
         {
            Ui.Choose(null, "Delete a profile", "Delete which profile? (The mods themselves stay.)", delegate(int k)
            {
               // The index check stops Cancel, the last option, from deleting anything.
               if (k < names.Count && ModLoader.DeleteProfile(names[k]))
               {
                  Notify.Log("Mods: profile \"" + names[k] + "\" deleted.");
               }
            }, names.Concat(new[] { "Cancel" }).ToArray());
         }
      }, options.ToArray());
   }

   // The profile's switches and order go onto the screen; Accept does the switching and the ordering.
   private static void UseProfile(string name)
   {
      ModProfile stored = ModLoader.ReadProfile(name);
      // A profile that can't be read changes nothing.
      if (stored == null) { return; }

      foreach (KeyValuePair<string, bool> pick in stored.Switches)
      {
         ModInfo m = ModLoader.Find(pick.Key);
         // Only mods whose wanted state differs from the profile's are changed and given a
         // message. Ids with no installed mod are skipped.
         if (m != null && Wants(m) != pick.Value)
         {
            want[m] = pick.Value;
            messages[m] = "Switched " + (pick.Value ? "on" : "off") + " by the profile \"" + name + "\".";
         }
      }
      List<string> wanted = stored.Order.ToList();
      // For example, a profile order of b, a with wanted mods a, b and c gives b, a, c, with
      // unnamed mods then sorted by LoadIndex.
      Func<ModInfo, int> place = m =>
      {
         int i = wanted.FindIndex(id => id.Equals(m.Id, StringComparison.OrdinalIgnoreCase));
         return i < 0 ? int.MaxValue : i;     // the mods the profile didn't name come after them
      };
      order = ModLoader.Mods.Where(Wants).OrderBy(place).ThenBy(m => m.Loaded ? m.LoadIndex : int.MaxValue).ToList();
      // A profile's own order is saved on Accept
      orderChanged = wanted.Count > 0;
      automatic = false;
      // Accept uses this profile again
      profile = name;
      Refresh();
   }

   /// <summary>
   /// Holds what DrawRow needs for one list row. Version is null for strays and mods without one,
   /// and Icon is null for strays.
   /// </summary>
   private sealed class Row
   {
      public string Prefix;
      public string Name;
      public string Note;
      public string Version;
      public Texture2D Icon;
      public bool Stray;
   }
}
