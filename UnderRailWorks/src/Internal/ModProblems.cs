/*
 * Gathers every kind of mod trouble into one list of "Name: text" lines and turns it into two
 * signals: the main menu Mods button's text colour, and a notice dialog. Lines is the only source.
 * ButtonText and Changed re-count it and tint Button, and Tell marks a notice as pending. Tick,
 * polled, shows the pending notice once no HUD, health screen or mod screen is in the way and a
 * popup screen exists. Lines already shown are kept in told, so a notice names only new trouble,
 * and Seen marks everything current as told. The notice's "Open Mods" choice sets a flag that a
 * later Tick acts on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using UnderRailWorks.Internal;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Keeps mod trouble from going unseen. Trouble can come later than
    /// startup, so this polls, remembers what it has already told, and tells
    /// only what is new: the main menu's Mods button turns red while there
    /// are problems, and a notice names them at the next clear moment.
    /// </summary>
    internal static class ModProblems
    {
        private static bool problems; // at the last reading of the main menu's Mods button
        private static zt tinted;     // the button instance the tint was made for
        /// <summary>
        /// Remembered per button object and read again whenever Button becomes a different
        /// instance.
        /// </summary>
        private static object normal; // and its own text colour before
        private static bool pending; // a notice is waiting to be shown
        private static bool showing; // one is on screen
        private static bool openMods; // the next clear moment opens UnderRailWorks' own mod screen
        /// <summary>The main menu's Mods button.</summary>
        internal static zt Button;

        /// <summary>Every problem to tell the player about, described plainly.</summary>
        internal static List<string> Lines()
        {
            // In order: failed loads, problems, switched-off parts, content errors of loaded mods,
            // the unattributed patch removal, and strays. Each line's text is also the key in told
            // and in Tick's untold test, so changing a format here means changing it there too.
            // SwitchedOff and ContentErrors are read under their own locks.
            List<string> all = new List<string>();
            foreach (ModInfo mod in ModLoader.Mods.Where(Failed))
                all.Add(mod.Name + ": " + mod.Error);
            foreach (ModInfo mod in ModLoader.Mods.Where(m => m.Problem != null))
                all.Add(mod.Name + ": " + mod.Problem);
            foreach (ModInfo mod in ModLoader.Mods)
                lock (mod.SwitchedOff)
                    foreach (string why in mod.SwitchedOff)
                        all.Add(mod.Name + ": " + why);
            foreach (ModInfo mod in ModLoader.Mods.Where(m => m.Loaded))
                lock (mod.ContentErrors)
                    foreach (string error in mod.ContentErrors)
                        all.Add(mod.Name + ": " + error);
            if (WorksPatches.Unattributed != null) all.Add(WorksPatches.Unattributed);
            foreach (ModInfo stray in ModLoader.Strays)
                all.Add(stray.Name + " (not a mod): " + stray.Error);
            return all;
        }

        /// <summary>
        /// A mod's own piece that the unpacking said no to, recorded on that mod so
        /// the notice and its log entry name it while the rest of the mod still runs.
        /// </summary>
        internal static void ContentError(string mod, string what, bool log = true)
        {
            // Logged even for a duplicate or unknown mod; only the first report of the same text
            // is recorded. The button is refreshed only while no Hud exists.
            if (log) Log.Error("mods: " + mod + ": " + what);
            ModInfo info = ModLoader.Find(mod);
            if (info == null) return;
            lock (info.ContentErrors)
            {
                if (info.ContentErrors.Contains(what)) return;
                info.ContentErrors.Add(what);
            }
            if (!Hud.Exists) Changed();
        }

        /// <summary>
        /// A mod's content that was taken in but says something worth the player
        /// knowing. Recorded on the mod, not told in the failure notice.
        /// </summary>
        internal static void ContentWarning(string mod, string what)
        {
            // Warnings are not in Lines, so they neither tint the button nor bring a notice.
            ModInfo info = ModLoader.Find(mod);
            if (info == null) return;
            lock (info.ContentWarnings)
                if (!info.ContentWarnings.Contains(what)) info.ContentWarnings.Add(what);
        }

        /// <summary>
        /// What the main menu's "Mods" button says: always "Mods". Counts the
        /// problems (logged only when the count changes); the colour set by
        /// <see cref="Tint"/> is what shows them.
        /// </summary>
        internal static string ButtonText()
        {
            int count = 0;
            // If Lines throws, the count stays 0 and the button goes plain.
            try { count = Lines().Count; }
            catch (Exception e) { Log.Warn("mods: counting problems: " + e.Message); }
            problems = count > 0;
            if (count != lastCount)
            {
                lastCount = count;
                Log.Write("mods: the main menu's Mods button " + (count == 0 ? "is plain" : "is red: " + count + (count == 1 ? " problem" : " problems")));
            }
            return "Mods";
        }

        /// <summary>
        /// Starts at -1 so the first count, even 0, is always logged.
        /// </summary>
        private static int lastCount = -1;

        /// <summary>
        /// Found by reflection; if the field is missing, Tint does nothing.
        /// </summary>
        private static readonly FieldInfo TextColour = typeof(zt).GetField("a", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Microsoft.Xna.Framework.Color Warning = new Microsoft.Xna.Framework.Color(0xE6, 0x3C, 0x28);
        private static string lastText = "Mods";

        private static void Tint()
        {
            if (Button == null || TextColour == null) return;
            // The colour the game gives this button on the way in is remembered, so
            // that turning the mark off writes the game's own back, not a literal.
            if (!ReferenceEquals(tinted, Button))
            {
                tinted = Button;
                normal = TextColour.GetValue(Button);
            }
            // With no problems, the remembered colour is written back.
            TextColour.SetValue(Button, problems ? (object)Warning : normal);
        }

        /// <summary>Re-reads the button's text and its colour.</summary>
        internal static void Changed()
        {
            try
            {
                if (Button != null)
                {
                    // The text is set first because ButtonText refreshes the problems flag that
                    // Tint reads.
                    Button.g(ButtonText());
                    Tint();
                }
            }
            catch (Exception e) { Log.Warn("mods: the Mods button: " + e.Message); }
        }

        private static readonly HashSet<string> told = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The player has seen every current problem: none of them brings a
        /// notice again.
        /// </summary>
        internal static void Seen()
        {
            // pending is cleared only if Lines succeeds; the button is refreshed either way.
            try { foreach (string line in Lines()) told.Add(line); pending = false; }
            catch (Exception e) { Log.Warn("mods: problems: " + e.Message); }
            Changed();
        }

        /// <summary>
        /// Marks a notice as pending when there is a problem not yet told and
        /// the game is not in play.
        /// </summary>
        internal static void Tell()
        {
            // Only marks the notice as pending; Tick decides when to show it.
            try { if (!Hud.Exists) if (Lines().Any(l => !told.Contains(l))) pending = true; }
            catch (Exception e) { Log.Warn("mods: problems: " + e.Message); }
        }

        /// <summary>
        /// Polled: opens the mod screen when the notice asked for it, and shows
        /// a pending notice once nothing is in the way.
        /// </summary>
        internal static void Tick()
        {
            // Checked before the pending notice, so after "Open Mods" the screen opens on the
            // first tick after the notice has closed.
            if (openMods && !showing)
            {
                // "Open Mods" was picked on the notice.
                openMods = false;
                try { ModManager.Open(); }
                catch (Exception e) { Log.Warn("mods screen: " + e.Message); }
            }
            // pending stays set while anything is in the way, so the notice waits rather than
            // being lost.
            if (!pending || showing || Hud.Exists || WorksHealth.Showing) return;
            if (UiPopups.Screen() == null || ModManager.IsOpen) return;

            // Cleared before the work, so an exception doesn't retry on every tick. If nothing is
            // new, it returns quietly.
            pending = false;
            try
            {
                List<string> fresh = Lines().Where(l => !told.Contains(l)).ToList();
                if (fresh.Count == 0) return;

                // Lists at most six names: with eight, the first six are followed by "and 2 more".
                Func<IEnumerable<string>, string> names = all =>
                {
                    var shown = all.ToList();
                    return string.Join(", ", shown.Take(6).ToArray()) +
                           (shown.Count > 6 ? " and " + (shown.Count - 6) + " more" : string.Empty);
                };
                Func<ModInfo, string, bool> untold = (m, why) => !told.Contains(m.Name + ": " + why);
                List<string> failed = ModLoader.Mods.Where(m => Failed(m) && untold(m, m.Error)).Select(m => m.Name).ToList();
                List<string> removed = ModLoader.Mods.Where(m => m.Problem != null && untold(m, m.Problem)).Select(m => m.Name).ToList();
                List<string> cut = ModLoader.Mods
                    .Where(m => { lock (m.SwitchedOff) return m.SwitchedOff.Any(s => untold(m, s)); })
                    .Select(m => m.Name).ToList();
                List<string> skipped = ModLoader.Mods
                    .Where(m => { if (!m.Loaded) return false; lock (m.ContentErrors) return m.ContentErrors.Any(s => untold(m, s)); }).Select(m => m.Name).ToList();
                List<string> strays = ModLoader.Strays.Where(m => !told.Contains(m.Name + " (not a mod): " + m.Error)).Select(m => m.Name).ToList();
                var whats = new List<string>();
                if (failed.Count > 0)
                    whats.Add("Not loaded: " + names(failed) + ".");
                if (removed.Count > 0)
                    whats.Add("Removed UnderRailWorks' own patches (put back; other mods' may be gone until a restart): " + names(removed) + ".");
                if (WorksPatches.Unattributed != null && !told.Contains(WorksPatches.Unattributed))
                    whats.Add("A mod removed UnderRailWorks' own patches (put back).");
                if (skipped.Count > 0)
                    whats.Add("Some of their content couldn't be added (the rest runs): " + names(skipped) + ".");
                if (cut.Count > 0)
                    whats.Add("Part of it kept failing and was switched off until a restart (the rest still runs): " + names(cut) + ".");
                if (strays.Count > 0)
                    whats.Add("In the Mods folder, but not mods: " + names(strays) + ".");

                // One sentence per kind of trouble, each on its own line, above a pointer to the
                // Mods screen.
                string text = string.Join("\n", whats.ToArray()) + "\n\nThe Mods screen says why and what to do.";
                // "Open Mods" opens the mod screen at the next clear moment; "OK" just closes.
                if (!Ui.Choose(null, "Mods", text, delegate(int pick)
                {
                    showing = false;
                    if (pick == 0) openMods = true;
                    Log.Write("mods: the notice closed (" + (pick == 0 ? "Open Mods" : "OK") + ")");
                }, "Open Mods", "OK"))
                {
                    // When Ui.Choose returns false nothing is marked told, so the same lines are
                    // offered again.
                    pending = true; // somebody is in the way: ask again later
                    return;
                }
                showing = true;
                // Only the lines read at the start are marked, so trouble that arose since still
                // counts as new.
                foreach (string line in fresh) told.Add(line);
                Log.Always("mods: told the player: " + text.Replace("\n\n", "\n").Replace("\n", " | "));
            }
            catch (Exception e) { Log.Warn("mods: telling the player: " + e.Message); }
        }

        /// <summary>
        /// A failure is an enabled mod that isn't loaded, wasn't switched off by the manager, has
        /// no restart pending, and has an error recorded.
        /// </summary>
        internal static bool Failed(ModInfo m) { return m.Enabled && !m.Loaded && !m.ManagedOff && !m.RestartPending && m.Error != null; }
    }
}
