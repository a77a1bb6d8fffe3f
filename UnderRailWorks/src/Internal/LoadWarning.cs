/*
 * Compares the mods recorded in a save with those running and shows the result on the load screen.
 * Install finds the screen's fields and methods by type and name, then adds a postfix on save
 * selection (Selected) and a prefix on the load button (Pressed). Both call Compare on the save's
 * folder. Selected writes a short summary into two labels made under the version label. Pressed
 * holds the load behind a Ui.Choose dialog when the save's zone mod or mods that kept data in it
 * are off. A confirmed choice calls the load button method again, and the confirmed field lets
 * that one call through the prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Microsoft.Xna.Framework;
using TimelapseVertigo.UI;

namespace UnderRailWorks.Internal
{
    /// Load game screen: shows under the version label how the mods that
    /// are running differ from those the chosen save was made with, and
    /// asks before loading a save whose zone mod or data-keeping mods are
    /// off.
    internal static class LoadWarning
    {
        /// <summary>
        /// DeclaredOnly limits lookups to members that arv itself declares.
        /// </summary>
        private const BindingFlags Inst =
            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Set by Install before any patch runs; ModeField and SaveField are the first fields of
        /// arv with those field types.
        /// </summary>
        private static FieldInfo ModeField;
        private static FieldInfo SaveField;
        private static FieldInfo VersionLabel;
        private static MethodInfo LoadButton;

        // The screen whose load was confirmed: its next press goes through.
        private static arv confirmed;

        /// <summary>
        /// Keyed weakly by screen: each screen gets its labels once, and the table doesn't keep a
        /// closed screen alive.
        /// </summary>
        private static readonly ConditionalWeakTable<arv, avo[]> labels = new ConditionalWeakTable<arv, avo[]>();

        /// <summary>
        /// Missing, Added and Updated hold display lines for the summary. MissingWithData lists off
        /// mods that kept data, each of which is also counted in Missing. Zone and ZoneMod are set
        /// only when the save's zone mod is off.
        /// </summary>
        internal sealed class Report
        {
            internal string Zone;
            internal string ZoneMod;
            internal List<string> Missing = new List<string>();
            internal List<string> Added = new List<string>();
            internal List<string> Updated = new List<string>();
            internal List<string> MissingWithData = new List<string>();
        }

        internal static void Install(Harmony harmony)
        {
            ModeField = typeof(arv).GetFields(Inst).First(f => f.FieldType == typeof(SavedGameManipulationMode));
            SaveField = typeof(arv).GetFields(Inst).First(f => f.FieldType == typeof(a3r));
            // The label field is looked up under either name; if neither is an avo field, Install
            // throws instead of patching with no label to place lines under.
            VersionLabel = new[] { typeof(arv).GetField("i", Inst), typeof(arv).GetField("m_i", Inst) }
                .FirstOrDefault(f => f != null && f.FieldType == typeof(avo));
            if (VersionLabel == null || VersionLabel.FieldType != typeof(avo))
                throw new MissingFieldException("arv: the version label");
            // arv.a(a3r): a save is selected.
            MethodInfo select = typeof(arv).GetMethod("a", Inst, null, new[] { typeof(a3r) }, null);
            // arv.c(object, b25): the load button is pressed.
            LoadButton = typeof(arv).GetMethods(Inst).First(m =>
                !m.IsStatic && m.ReturnType == typeof(void)
                && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(object), typeof(b25) })
                && m.Name == "c");
            // Postfix: Selected runs after the screen has handled the selection.
            harmony.Patch(select, null,
                new HarmonyMethod(typeof(LoadWarning).GetMethod("Selected", BindingFlags.Static | BindingFlags.NonPublic)));
            // Prefix: when Pressed returns false, the press doesn't reach the game.
            harmony.Patch(LoadButton,
                new HarmonyMethod(typeof(LoadWarning).GetMethod("Pressed", BindingFlags.Static | BindingFlags.NonPublic)));
        }

        private static bool Loading(arv w)
        {
            // Compared by enum name, so only Load mode counts and other modes get no warning.
            return ModeField.GetValue(w).ToString() == "Load";
        }

        /// How the running mods differ from those the save in
        /// <c>folder</c> was made with; null if they don't.
        internal static Report Compare(string folder)
        {
            // running is keyed by mod id, ignoring case; a repeated running id makes ToDictionary
            // throw, and the callers' catch blocks turn that into no report.
            SaveFiles.SaveMods save = SaveFiles.Read(folder);
            Dictionary<string, string> running = Mods.Running(false).Select(Split)
                .ToDictionary(p => p[0], p => p[1], StringComparer.OrdinalIgnoreCase);
            var report = new Report();
            // Shows the loaded mod's name when ModLoader knows the id, and the id itself
            // otherwise.
            Func<string, string> name = id =>
            {
                ModInfo info = ModLoader.Find(id);
                return info == null ? id : info.Name;
            };
            // saved is null when the save recorded no running list; for a repeated id there, the
            // first version is kept.
            Dictionary<string, string> saved = save.Running == null
                ? null
                : save.Running.Select(Split)
                    .GroupBy(p => p[0], StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First()[1], StringComparer.OrdinalIgnoreCase);

            // Mods whose ids start with UnderRailWorks are never reported as missing with data.
            foreach (KeyValuePair<string, string> mod in save.WithData)
            {
                if (mod.Key.StartsWith("UnderRailWorks", StringComparison.OrdinalIgnoreCase) || running.ContainsKey(mod.Key))
                    continue;
                // Example: version 1.4 and a known name give "Name 1.4"; an empty version leaves
                // just the name.
                string line = name(mod.Key) + (mod.Value.Length > 0 ? " " + mod.Value : string.Empty);
                report.MissingWithData.Add(line);
                // Added to Missing here only when the saved running list won't report it, so no
                // mod is counted twice; either way, every MissingWithData line is counted in
                // Missing.
                if (saved == null || !saved.ContainsKey(mod.Key)) report.Missing.Add(line);
            }

            if (saved != null)
            {
                foreach (KeyValuePair<string, string> mod in saved)
                    if (!running.ContainsKey(mod.Key))
                        report.Missing.Add(name(mod.Key) + " " + mod.Value);
                foreach (KeyValuePair<string, string> mod in running)
                    if (!saved.ContainsKey(mod.Key))
                        report.Added.Add(name(mod.Key));
                // Lines read like "Name 1.0 -> 1.1", with the saved version first.
                foreach (KeyValuePair<string, string> mod in saved)
                    if (running.ContainsKey(mod.Key) && !SameVersion(running[mod.Key], mod.Value))
                        report.Updated.Add(name(mod.Key) + " " + mod.Value + " -> " + running[mod.Key]);
            }

            // The zone name falls back from the loaded mod's name to the name kept in the save,
            // then to the bare id.
            if (save.ZoneMod != null && !running.ContainsKey(save.ZoneMod))
            {
                ModInfo zoneMod = ModLoader.Find(save.ZoneMod);
                report.ZoneMod = zoneMod != null ? zoneMod.Name : save.ZoneModName ?? save.ZoneMod;
                report.Zone = "Made in " + report.ZoneMod + "'s zone " + (save.ZoneName ?? save.Zone);
            }

            // Null only when nothing is missing, added or updated and no zone is flagged; since
            // each MissingWithData entry is in Missing, a null report never hides a data-keeping
            // mod.
            return report.Missing.Count + report.Added.Count + report.Updated.Count == 0 && report.Zone == null
                ? null
                : report;
        }

        internal static bool SameVersion(string a, string b)
        {
            Version va = ModInfo.ParseVersion(a);
            Version vb = ModInfo.ParseVersion(b);
            // If both strings parse, ModIds.Compare decides, with the pre-release parts from
            // PreOf; otherwise the strings must match exactly, case included.
            return va != null && vb != null
                ? ModIds.Compare(va, ModIds.PreOf(a), vb, ModIds.PreOf(b)) == 0
                : a == b;
        }

        // "id@version" into id and version.
        private static string[] Split(string s)
        {
            int at = s.LastIndexOf('@');
            return at < 0 ? new[] { s, string.Empty } : new[] { s.Substring(0, at), s.Substring(at + 1) };
        }

        internal static string Summary(Report r)
        {
            var parts = new List<string>();
            if (r.Missing.Count > 0) parts.Add(r.Missing.Count + " missing");
            if (r.Added.Count > 0) parts.Add(r.Added.Count + " added");
            if (r.Updated.Count > 0) parts.Add(r.Updated.Count + " updated");
            // Example: two missing and one updated give "Mods: 2 missing, 1 updated since this
            // save".
            return parts.Count == 0
                ? "Mods: as when saved"
                : "Mods: " + string.Join(", ", parts.ToArray()) + " since this save";
        }

        private static void Selected(arv __instance, a3r __0)
        {
            try
            {
                // Labels are made on a screen's first selection; a screen with no version label
                // gets no labels and no warning.
                avo[] lines = LabelsOf(__instance);
                if (lines == null) return;
                // Both lines are given null first, so the text from a previous selection goes away
                // even when this save needs no warning.
                foreach (avo line in lines) line.g((string)null);
                // A null save, one for which f() is true, or a screen not in Load mode leaves the
                // lines empty.
                if (__0 == null || __0.f() || !Loading(__instance)) return;
                Report report = Compare(__0.c());
                if (report == null) return;
                // The zone line takes the first label when present and the summary takes the next
                // free one, so both fit in the two labels.
                int next = 0;
                if (report.Zone != null)
                {
                    lines[next].g(report.Zone);
                    lines[next++].l(Color.Red);
                    Log.Write("load game: " + __0.c() + ": " + report.Zone + " (not running)");
                }
                if (report.Missing.Count + report.Added.Count + report.Updated.Count > 0)
                {
                    lines[next].g(Summary(report));
                    // Red when mods that kept data are off; orange-red when the differences are
                    // only added, updated, or missing without data.
                    lines[next].l(report.MissingWithData.Count > 0 ? Color.Red : Color.OrangeRed);
                }
            }
            catch (Exception e)
            {
                // Exceptions go to PatchGuard instead of into the game's selection code.
                PatchGuard.Failed("LoadWarning.Selected", e);
            }
        }

        /// Two labels under the screen's version label, made once per
        /// screen.
        private static avo[] LabelsOf(arv w)
        {
            avo[] lines;
            if (labels.TryGetValue(w, out lines)) return lines;
            avo version = VersionLabel.GetValue(w) as avo;
            if (version == null) return null;
            lines = new avo[2];
            // Example: a height of 20 gives a gap of 4, so the lines sit 24 and 48 below the
            // version label; the gap never drops below 2.
            int height = UnderrailDropdownScroll.H(version.a3());
            int gap = Math.Max(2, height / 5);
            for (int i = 0; i < lines.Length; i++)
            {
                avo line = lines[i] = new avo();
                ((d7w)line).a(((d7w)version).g());
                line.g(new Point(version.ah().X, version.ah().Y + (height + gap) * (i + 1)));
                line.d(version.a3());
                line.j(true);
                w.aox(line);
            }
            // Stored only after both lines are built and added to the screen.
            labels.Add(w, lines);
            return lines;
        }

        private static bool Pressed(arv __instance, object __0, b25 __1)
        {
            try
            {
                // Presses in other modes go straight through.
                if (!Loading(__instance)) return true;
                // This is the press that Pressed itself repeats after a confirmed dialog: the mark
                // is cleared and this one call goes to the game.
                if (object.ReferenceEquals(confirmed, __instance))
                {
                    confirmed = null;
                    return true;
                }
                a3r save = SaveField.GetValue(__instance) as a3r;
                if (save == null || save.f()) return true;
                Report report = Compare(save.c());
                // Only a missing zone mod or missing data-keeping mods stop the load; added,
                // updated or other missing mods show only on the labels.
                if (report == null || report.MissingWithData.Count == 0 && report.Zone == null) return true;

                // The message is built from the zone part, then the data part, each only when it
                // applies, then the question.
                string text = string.Empty;
                if (report.Zone != null)
                    text = report.Zone.Replace("Made in", "This save was made in")
                        + ", and that mod isn't running: the game can't load the save without it. The save stays as it is: switch the mod on to continue it.";
                if (report.MissingWithData.Count > 0)
                    text = text + (text.Length > 0 ? " " : string.Empty)
                        + "Mods that kept data in this save aren't running: "
                        + string.Join(", ", report.MissingWithData.ToArray())
                        + ". What they added won't be there while they're off (their data stays in the save).";
                text += " Load anyway?";

                Log.Write("load: " + save.c() + ": "
                    + (report.Zone != null ? report.Zone + " (" + report.ZoneMod + " not running); " : string.Empty)
                    + Summary(report) + "; with data: " + string.Join(", ", report.MissingWithData.ToArray()));

                arv screen = __instance;
                // The prefix returns the opposite of Ui.Choose, so when that returns true the
                // game's load waits for the player's answer.
                return !Ui.Choose(null, report.Zone != null ? "Mod zone" : "Mods missing", text, i =>
                {
                    // Option 0 is "Load anyway"; Cancel leaves the screen as it is.
                    if (i != 0) return;
                    confirmed = screen;
                    // Calls the same method again with the original arguments; the prefix sees
                    // confirmed and lets it through.
                    LoadButton.Invoke(screen, new object[] { __0, __1 });
                }, new[] { "Load anyway", "Cancel" });
            }
            catch (Exception e)
            {
                PatchGuard.Failed("LoadWarning.Pressed", e);
                // A failure lets the load go ahead instead of blocking it.
                return true;
            }
        }
    }
}
