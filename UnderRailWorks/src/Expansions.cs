/*
 * Hides chosen installed expansions from the game by working on dk2's static fields through
 * reflection. Reset clears the cached flags and id sets so that dk2.b() builds them again. Apply
 * then strips the switched-off ids from that set and from the set in field h, and rewrites both
 * flags. Installed caches the full sorted list on its first read, doing Reset and Apply around
 * that read. SwitchOff holds one mod's off set at a time and raises GameEvents.ExpansionsChanged
 * when the active list changes; Forget and MainMenu switch everything back on when that mod goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    // The game's expansions (known ones: xpbl, xphw), switched off by a mod: the game's expansion flags and its record of installed ids are
    // cleared and rebuilt without the switched-off ids. Switching off only works while no hud is up.
    public static class Expansions
    {
        /// <summary>
        /// Only fields declared on dk2 itself are searched, public or not; inherited fields are not
        /// found.
        /// </summary>
        private const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Each flag field is tried under two names; when neither exists the field stays null and
        /// Reset and Apply skip it.
        /// </summary>
        private static readonly FieldInfo FlagXpbl = typeof(dk2).GetField("a", Static) ?? typeof(dk2).GetField("m_a", Static); // Xpbl
        private static readonly FieldInfo FlagXphw = typeof(dk2).GetField("b", Static) ?? typeof(dk2).GetField("m_b", Static); // Xphw
        /// <summary>
        /// Reset clears this field, and the private SwitchOff refuses to run when it was not found.
        /// </summary>
        private static readonly FieldInfo SetG = typeof(dk2).GetField("g", Static);
        private static readonly FieldInfo SetH = typeof(dk2).GetField("h", Static);  // null: the record can't be adjusted, so switching off fails

        // The ids that are switched off; lower case.
        private static readonly HashSet<string> off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The mod whose off set is in effect; null: nothing switched off.
        private static string offBy;

        // The installed ids, sorted, once the game has read them.
        private static List<string> installed;

        // The expansions could not be switched back on while the hud was up: do it once the main menu is back.
        private static bool restoreAtMenu;

        // The game's expansion ids (lower case).
        public static IList<string> Known { get { return new List<string> { "xpbl", "xphw" }; } }

        // The expansion's name as the game gives it; the id itself when the game has none.
        public static string Name(string id)
        {
            // The id is lower-cased before the game is asked, so "XPBL" and "xpbl" ask with the
            // same key; a null id gives an empty name, so Name(null) returns null.
            var name = id == null ? string.Empty : dk2.d(id.ToLowerInvariant());
            return string.IsNullOrEmpty(name) ? id : name;
        }

        // Is the expansion installed and not switched off.
        public static bool Has(string nameOrId)
        {
            // Active is rebuilt on every call from Installed minus the off set, so the answer
            // follows a SwitchOff at once.
            return Active.Contains(ModLoader.ExpansionId(nameOrId));
        }
        public static bool Expedition { get { return Has("xpbl"); } }
        public static bool HeavyDuty { get { return Has("xphw"); } }

        // Installed in the game, switched off or not. Before the game's service is there, the data folder's Expansions folder is looked at.
        public static bool IsInstalled(string nameOrId)
        {
            // Unlike Has, this ignores the off set: an installed expansion that is switched off
            // still counts.
            return Installed.Contains(ModLoader.ExpansionId(nameOrId));
        }
        public static IList<string> Installed
        {
            get
            {
                // Until the service lookup succeeds, the answer comes from files named exactly
                // xpbl or xphw in data/Expansions under the base directory; nothing is cached, so
                // every call checks the disk again.
                if (installed == null && bpo.GetService<d67>() == null) return Known.Where(id => File.Exists(Path.Combine(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), "Expansions"), id))).ToList();
                if (installed == null)
                {
                    // Reset must come first: if the game's set were read while Apply had already
                    // stripped ids from it, those ids would be cached as not installed and could
                    // never be switched back on.
                    Reset(); // the game reads its full set
                    installed = dk2.b().OrderBy(x => x).ToList();
                    Apply();                                                    // and then leaves out what's off
                }
                return installed.AsReadOnly();
            }
        }

        // Installed and not switched off.
        public static IList<string> Active { get { return Installed.Where(x => !off.Contains(x)).ToList(); } }

        // Switched off.
        public static IList<string> Off { get { return off.ToList(); } }

        // Switches off the given ids (only installed ones count; none switches every expansion back on). False while the hud is up or when the
        // game's record can't be adjusted. A mod's switch replaces any other mod's.
        public static bool SwitchOff(WorksMod mod, IEnumerable<string> ids)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            return SwitchOff(mod.Id, ids);
        }
        public static bool AllOn(WorksMod mod)
        {
            return SwitchOff(mod, new string[0]);
        }
        private static bool SwitchOff(string mod, IEnumerable<string> ids)
        {
            if (Hud.Exists || SetG == null || SetH == null) return false;
            var all = Installed;
            var before = Active;
            // The active list before the change is joined into a string so it can be compared
            // afterwards; with xpbl and xphw on it is "xpbl,xphw".
            var key = string.Join(",", before.ToArray());
            if (offBy != null && mod != null && !string.Equals(offBy, mod, StringComparison.OrdinalIgnoreCase) && off.Count > 0) Log.Write("expansions: " + mod + " replaces " + offBy + "'s switched-off expansions");
            off.Clear();
            // Example: with xpbl and xphw installed, the ids XPHW and foo give an off set of only
            // xphw, because foo is not installed; null ids and a null list are ignored.
            foreach (var id in ids ?? new string[0]) if (id != null && all.Contains(id.ToLowerInvariant())) off.Add(id.ToLowerInvariant());
            // offBy is cleared when nothing ends up off, so a later Forget for this mod finds
            // nothing to restore.
            offBy = off.Count == 0 ? null : mod;
            // An explicit switch replaces any restore that Forget left pending.
            restoreAtMenu = false;
            // Reset before Apply lets ids dropped from the off set come back: the game rebuilds
            // its full set, and only the current off ids are then removed.
            Reset();
            Apply();
            // Continuing the example, the active list goes from "xpbl,xphw" to "xpbl", so handlers
            // get Before with both and Active with xpbl; no event is made when the strings match
            // or no handler is attached.
            if (string.Join(",", Active.ToArray()) != key && GameEvents.ExpansionsChanged.Any) { var e = new ExpansionChange { Before = before, Active = Active }; GameEvents.ExpansionsChanged.Run(h => h(e)); }
            Log.Write("expansions: " + (off.Count == 0 ? "all installed on (" + string.Join(", ", all.ToArray()) + ")" : "switched off " + string.Join(", ", off.ToArray()) + " for " + mod + "; on " + string.Join(", ", Active.ToArray())));
            return true;
        }

        // A mod went away: what it switched off is switched back on, or once the main menu is back when that can't be done now.
        internal static void Forget(string mod)
        {
            if (offBy == null || !string.Equals(offBy, mod, StringComparison.OrdinalIgnoreCase)) return;
            Log.Write("expansions: " + mod + " is gone: every installed expansion on again" + (Hud.Exists ? " once the main menu is back" : string.Empty));
            // SwitchOff is not tried while the hud is up, and it returns false when SetG or SetH
            // is missing; either way the restore waits for MainMenu.
            if (Hud.Exists || !SwitchOff((string)null, null)) restoreAtMenu = true;
        }

        // The main menu's back: expansions left switched off are switched back on.
        internal static void MainMenu()
        {
            // A null mod with no ids empties the off set; when this is refused again,
            // restoreAtMenu stays set and the next main menu tries once more.
            if (restoreAtMenu) SwitchOff((string)null, null);
        }

        // Clears the game's cached expansion fields so that it reads them again.
        private static void Reset()
        {
            if (SetG != null) SetG.SetValue(null, null);
            if (SetH != null) SetH.SetValue(null, null);
            if (FlagXpbl != null) FlagXpbl.SetValue(null, null);
            if (FlagXphw != null) FlagXphw.SetValue(null, null);
        }

        // Takes the switched-off ids out of the game's record and sets its flags to match.
        private static void Apply()
        {
            // Runs right after Reset, so removing ids from this set and from the set in field h
            // keeps both in line with the flags set below.
            var on = dk2.b();
            var kept = SetH == null ? null : SetH.GetValue(null) as HashSet<string>;
            foreach (var id in off)
            {
                on.Remove(id);
                if (kept != null) kept.Remove(id);
            }
            if (FlagXpbl != null) FlagXpbl.SetValue(null, on.Contains("xpbl"));
            if (FlagXphw != null) FlagXphw.SetValue(null, on.Contains("xphw"));
        }
    }

    // The expansions in play changed: Before what was on, Active what is.
    public sealed class ExpansionChange
    {
        /// <summary>
        /// The constructor is internal, so only SwitchOff creates these, with Before captured
        /// before Reset.
        /// </summary>
        internal ExpansionChange() { }
        public IList<string> Before { get; internal set; }
        public IList<string> Active { get; internal set; }
    }
}
