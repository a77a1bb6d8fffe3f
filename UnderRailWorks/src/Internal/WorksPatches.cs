/*
 * Keeps Works' own Harmony patches on the game. Take scans every patched method, notes each patch
 * whose method is declared in Works' assembly under a key of kind, original, patch method and
 * owner, and picks about one in eight as sentinels. Until Take has run, every check returns 0.
 * Added merges in later patches, CheckQuick looks only at the sentinels and runs Check when one is
 * gone, and Check re-applies each noted patch missing from a fresh scan and reports the loss.
 * PatchOverlap reads the same Harmony data to log game methods patched by more than one owner and
 * to fill each mod's overlap list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Works' own harmony patches: noted, checked for, and put back on the game if a mod has taken them off.
    /// </summary>
    internal static class WorksPatches
    {
        /// <summary>One patch Works has put on, remembered so it can be looked for, and put back if it's gone.</summary>
        private sealed class Made
        {
            public MethodBase Original;
            public string Kind;     // "prefix" | "postfix" | "transpiler" | "finalizer"
            /// <summary>
            /// Harmony's record of the patch: its method, owner, priority and before/after lists
            /// are what Check re-applies it with.
            /// </summary>
            public Patch Patch;
        }

        /// <summary>
        /// Every patch Works has put on, noted by <see cref="Take"/> and by later checks.
        /// </summary>
        private static readonly Dictionary<string, Made> made = new Dictionary<string, Made>(StringComparer.Ordinal);

        /// <summary>
        /// A few of the noted patches, taken from the whole set at even intervals, checked by <see cref="CheckQuick"/>.
        /// </summary>
        private static readonly List<Made> sentinels = new List<Made>();

        /// <summary>
        /// False until <see cref="Take"/> has noted Works' patches; checking is off until then.
        /// </summary>
        private static bool taken;

        /// <summary>
        /// The patches by Works on the game now, keyed by <c>kind + " " + original.DeclaringType + "." + original + " <- " + patchMethod.DeclaringType.FullName + "." + patchMethod.Name + " " + owner</c>.
        /// </summary>
        private static Dictionary<string, Made> Now()
        {
            // Only patches whose method is declared in this assembly count, whatever owner id they
            // were put on with.
            Assembly works = typeof(WorksPatches).Assembly;
            Dictionary<string, Made> now = new Dictionary<string, Made>(StringComparer.Ordinal);
            // ToList takes a fixed list of patched methods before any per-method lookup begins.
            foreach (MethodBase method in Harmony.GetAllPatchedMethods().ToList())
            {
                Patches info = Harmony.GetPatchInfo(method);
                if (info == null) continue;
                void Take(string kind, IEnumerable<Patch> patches)
                {
                    foreach (Patch p in patches)
                    {
                        // Patches with no method or no declaring type are skipped, and so are
                        // patches from other assemblies.
                        if (p.PatchMethod == null || p.PatchMethod.DeclaringType == null || p.PatchMethod.DeclaringType.Assembly != works) continue;
                        // The owner is part of the key, so one patch method put on the same
                        // original under two owner ids gives two entries, and a patch put back
                        // under its old owner gets its old key again.
                        now[kind + " " + method.DeclaringType + "." + method + " <- " + p.PatchMethod.DeclaringType.FullName + "." + p.PatchMethod.Name + " " + p.owner] = new Made { Original = method, Kind = kind, Patch = p };
                    }
                }
                // The kind string set here is what Present and Check branch on later.
                Take("prefix", info.Prefixes); Take("postfix", info.Postfixes); Take("transpiler", info.Transpilers); Take("finalizer", info.Finalizers);
            }
            return now;
        }

        /// <summary>
        /// Notes patches Works has put on since <see cref="Take"/>; does nothing before it has run.
        /// </summary>
        internal static void Added()
        {
            try
            {
                if (!taken) return;            // not noted yet: the pending full pass takes these too
                // Later keys overwrite earlier ones, so a patch that is already noted is only
                // refreshed.
                foreach (KeyValuePair<string, Made> kv in Now()) made[kv.Key] = kv.Value;
            }
            catch (Exception e) { Log.Warn("patches: noting Works' own: " + e.Message); }
        }

        /// <summary>
        /// Notes every patch by Works on the game now, and picks a few of them as sentinels for quick checks.
        /// </summary>
        internal static void Take()
        {
            try
            {
                // Merges into what is already noted rather than replacing it.
                foreach (KeyValuePair<string, Made> kv in Now()) made[kv.Key] = kv.Value;
                // Set right after the scan and before sentinels are picked, so a failure while
                // picking still leaves checking on.
                taken = true;
                List<Made> list = made.Values.ToList();
                // With 20 noted patches every is 20 / 8 = 2, so indices 0, 2, ..., 18 give 10
                // sentinels; with 64 it is 8, giving 8; below 16 patches every is 1 and all of
                // them become sentinels.
                int every = Math.Max(1, list.Count / 8);            // a few, not all
                for (int i = 0; i < list.Count; i += every) sentinels.Add(list[i]);
                Log.Debug("patches: " + made.Count + " by Works noted");
            }
            catch (Exception e) { Log.Warn("patches: noting Works' own: " + e.Message); }
        }

        /// <summary>
        /// True when the patch is still on the game with the same patch method and owner, as Harmony's data for the original method says.
        /// </summary>
        private static bool Present(Made m)
        {
            Patches info = Harmony.GetPatchInfo(m.Original);
            if (info == null) return false; // every patch on the method is gone
            // Any kind other than prefix, postfix or transpiler is looked up among the finalizers.
            var list = m.Kind == "prefix" ? info.Prefixes : m.Kind == "postfix" ? info.Postfixes : m.Kind == "transpiler" ? info.Transpilers : info.Finalizers;
            // The patch counts only when both the patch method and the owner id match; the same
            // method on the game under another owner does not count.
            return list.Any(p => p.PatchMethod == m.Patch.PatchMethod && p.owner == m.Patch.owner);
        }

        /// <summary>
        /// Quick check: when any sentinel is no longer there, runs the full <see cref="Check"/>.
        /// </summary>
        internal static int CheckQuick(string when, ModInfo suspect)
        {
            if (!taken) return 0;
            // An empty sentinel list passes All, so no full check runs; an exception while looking
            // is swallowed and leads to the full Check, the same as a missing sentinel.
            try { if (sentinels.All(Present)) return 0; } catch { }
            return Check(when, suspect);
        }

        /// <summary>
        /// Compares Works' patches on the game with the noted ones, puts each missing one back with its original patch method, priority, before/after lists and owner, and reports the loss (against the suspect mod when one is given). Returns how many were put back.
        /// </summary>
        internal static int Check(string when, ModInfo suspect)
        {
            if (!taken) return 0;                   // nothing noted yet
            try
            {
                Dictionary<string, Made> now = Now();
                foreach (var kv in now) if (!made.ContainsKey(kv.Key)) made[kv.Key] = kv.Value;   // patches by Works added since the last check are checked too
                // Lost patches are keys noted earlier but absent from this scan.
                List<Made> lost = made.Where(kv => !now.ContainsKey(kv.Key)).Select(kv => kv.Value).ToList();
                if (lost.Count == 0) return 0;
                int repaired = 0;
                foreach (Made m in lost)
                {
                    try
                    {
                        Patch p = m.Patch;
                        // The patch method is wrapped again with its recorded priority and
                        // before/after lists, so it is ordered among other patches as before.
                        HarmonyMethod method = new HarmonyMethod(p.PatchMethod, p.priority, p.before, p.after);
                        Harmony patcher = new Harmony(p.owner);    // the owner is the name the patch is put back with
                        // The kind picks the Patch argument; anything that is not prefix, postfix
                        // or transpiler goes back as a finalizer, matching Present.
                        if (m.Kind == "prefix") patcher.Patch(m.Original, prefix: method);
                        else if (m.Kind == "postfix") patcher.Patch(m.Original, postfix: method);
                        else if (m.Kind == "transpiler") patcher.Patch(m.Original, transpiler: method);
                        else patcher.Patch(m.Original, finalizer: method);
                        // Counted only when Patch returns; a failure is logged and the loop goes
                        // on, so the count can be below lost.Count.
                        repaired++;
                    }
                    catch (Exception e) { Log.Warn("patches: putting back " + m.Kind + " " + m.Original.DeclaringType + "." + m.Original.Name + ": " + e.Message); }
                }
                // The message gives everything lost against what was repaired: with 3 lost and 1
                // failing it reads 3 removed and 2 put back.
                string text = lost.Count + " of UnderRailWorks' own patches on the game were removed" + (suspect != null ? " by " + suspect.Id + " (" + when + ")" : " (found " + when + "; which mod did it isn't known)") + "; " + repaired + " put back. A mod's harmony.UnpatchAll() with no id removes every mod's patches, not only its own: other mods' patches may be gone too until a restart.";
                Log.Error("UnderRailWorks: " + text);
                // A known suspect gets the problem on its own entry; otherwise the text goes to
                // Unattributed, which each such find overwrites.
                if (suspect != null) suspect.Problem = "it removed UnderRailWorks' own patches (" + when + "; Harmony's UnpatchAll() without its own id?): Works put them back, other mods' may be gone until a restart. Tell the mod's author.";
                else Unattributed = "Some of UnderRailWorks' own patches were removed (" + when + ") by a mod's code, which isn't known: Works put them back; other mods' may be gone until a restart. See UnderRailWorks.log.";
                // Both calls come after the problem text is stored.
                ModProblems.Changed();
                ModProblems.Tell();
                return repaired;
            }
            catch (Exception e) { Log.Warn("patches: checking Works' own: " + e.Message); return 0; }
        }

        /// <summary>A message not for any one mod, when Works' patches were removed and the mod that did it isn't known.</summary>
        internal static string Unattributed;
    }

    /// <summary>
    /// Which game method is patched by more than one owner (a mod, or Works), put to the log and to each mod's overlap list.
    /// </summary>
    internal static class PatchOverlap
    {
        /// <summary>The text of the most recent report, for not repeating the same report.</summary>
        private static string last = string.Empty;

        /// <summary>
        /// Which owner a patch is from: Works' own, the mod whose assembly declares the patch method, or else the owner's id (without a leading "mod.").
        /// </summary>
        private static string OwnerOf(Patch p)
        {
            // A patch with no method or no declaring type has no assembly and falls through to the
            // owner id checks.
            Assembly a = p.PatchMethod == null || p.PatchMethod.DeclaringType == null ? null : p.PatchMethod.DeclaringType.Assembly;
            // Every patch from this assembly maps to the one name UnderRailWorks, so Works counts
            // as one owner however many owner ids it uses.
            if (a == typeof(PatchOverlap).Assembly) return "UnderRailWorks";
            string mod = ModCode.ModOf(a);
            // A "?" from ModCode.ModOf is treated like no answer.
            if (mod != null && mod != "?") return mod;
            if (p.owner != null && p.owner.StartsWith("UnderRailWorks", StringComparison.Ordinal)) return "UnderRailWorks";
            // Example: owner "mod.foo" with no mod found from the assembly gives "foo".
            if (p.owner != null && p.owner.StartsWith("mod.", StringComparison.Ordinal)) return p.owner.Substring(4);
            // With no owner id at all the result is "?".
            return p.owner ?? "?";
        }

        /// <summary>What an owner is called: its mod's name when known, or the owner as is.</summary>
        private static string NameOf(string owner)
        {
            // Works itself is never looked up as a mod.
            ModInfo m = owner == "UnderRailWorks" ? null : ModLoader.Find(owner);
            return m != null ? m.Name : owner;
        }

        /// <summary>
        /// Fills each mod's overlap list and logs one line per game method patched by more than one owner, unless the report is the same as the last one.
        /// </summary>
        internal static void Check()
        {
            try
            {
                // Keys ignore case, so a mod's id finds its entry however OwnerOf spelled it.
                Dictionary<string, List<string>> byMod = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                List<string> lines = Lines(byMod);
                foreach (ModInfo m in ModLoader.Mods)
                {
                    // Each mod's list is cleared and refilled under a lock on that list, so a mod
                    // with no overlaps now ends up with an empty list.
                    lock (m.Overlaps)
                    {
                        m.Overlaps.Clear();
                        if (byMod.TryGetValue(m.Id, out List<string> list)) m.Overlaps.AddRange(list.OrderBy(x => x, StringComparer.Ordinal));
                    }
                }
                string text = string.Join("\n", lines.ToArray());
                // A repeated report is dropped; because last starts empty, a first pass with no
                // overlaps logs nothing.
                if (text == last) return;
                last = text;
                if (lines.Count == 0) { Log.Write("patches: no game method is patched by more than one owner now"); return; }
                Log.Write("patches: " + lines.Count + " game method(s) patched by more than one owner (Works' own count as one; they may skip or change each other's patches):");
                foreach (string line in lines) Log.Write("patches:   " + line);
            }
            catch (Exception e) { Log.Warn("patches: checking overlaps: " + e.Message); }
        }

        /// <summary>
        /// One line per game method patched by more than one owner, listing each owner with its patch kinds, sorted; when <paramref name="byMod"/> is given, each mod's overlaps are added to it under the mod's name.
        /// </summary>
        internal static List<string> Lines(Dictionary<string, List<string>> byMod)
        {
            List<string> lines = new List<string>();
            foreach (MethodBase method in Harmony.GetAllPatchedMethods().ToList())
            {
                Patches info = Harmony.GetPatchInfo(method);
                if (info == null) continue;
                // Owners are sorted ignoring case and kinds ordinally, so the same patches always
                // give the same line text, which the repeat test in Check depends on.
                SortedDictionary<string, SortedSet<string>> owners = new SortedDictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
                void Take(string kind, IEnumerable<Patch> patches)
                {
                    foreach (Patch p in patches)
                    {
                        string o = OwnerOf(p);
                        if (!owners.TryGetValue(o, out SortedSet<string> kinds)) owners[o] = kinds = new SortedSet<string>(StringComparer.Ordinal);
                        kinds.Add(kind);
                    }
                }
                Take("prefix", info.Prefixes); Take("postfix", info.Postfixes); Take("transpiler", info.Transpilers); Take("finalizer", info.Finalizers);
                // A method patched by one owner only, even with several kinds, is not an overlap.
                if (owners.Count < 2) continue;
                // Only the type's short name is used, not its namespace.
                string m = (method.DeclaringType == null ? method.Name : method.DeclaringType.Name + "." + method.Name);
                // Example: Foo.Bar with Works' prefix and transpiler and mod A's postfix gives
                // "Foo.Bar: A postfix; UnderRailWorks prefix, transpiler", with A shown by its mod
                // name when one is found.
                lines.Add(m + ": " + string.Join("; ", owners.Select(kv => NameOf(kv.Key) + " " + string.Join(", ", kv.Value)).ToArray()));
                if (byMod != null)
                {
                    foreach (string o in owners.Keys)
                    {
                        if (o == "UnderRailWorks") continue;       // Works' own: not listed for a mod
                        if (!byMod.TryGetValue(o, out List<string> list)) byMod[o] = list = new List<string>();
                        // Each mod's entry names the other owners, Works included; for the example
                        // above, A gets "Foo.Bar (also UnderRailWorks)".
                        list.Add(m + " (also " + string.Join(", ", owners.Keys.Where(k => !k.Equals(o, StringComparison.OrdinalIgnoreCase)).Select(NameOf).ToArray()) + ")");
                    }
                }
            }
            lines.Sort(StringComparer.Ordinal);
            return lines;
        }
    }
}
