/*
 * Builds a plain-text index of the game's content ids for mod authors, defines the experience and
 * level-up event types, and installs Harmony patches that route the game's experience-needed,
 * level-point and experience-gain values through the Progression handlers. ContentIndex.Write
 * scans the data folder and writes one sectioned file. Each hook builds an event object from the
 * game's values, lets handlers edit it, then writes the clamped result back. A thread-static
 * reason string is set before and cleared after the game's two reason-carrying award calls, which
 * is how an experience gain can report why it happened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Microsoft.Xna.Framework;
using TimelapseVertigo.Rules.Characters;
using GameXpTable = c2h;
using GameCharacterStats = e3q;
using GameCreature = efk;
using GameXpAwards = awq;
using GameCharacterAspect = amc;
using GameOwned = au2;
using GameEntity = c5x;

namespace UnderRailWorks
{
    using Internal;
    /// <summary>
    /// The content index: one file listing every item code, blueprint path, store, character template, dialog
    /// (with its node names), zone id and status effect code, so a mod targets by id and can see what's there to
    /// target.
    /// </summary>
    public static class ContentIndex
    {
        /// <summary>Writes <c>UnderRailWorks-content.txt</c>: item paths and codes, blueprint paths, store paths,
        /// character templates, dialogs and their node names, the zone id of every zone map, and status effect
        /// codes. Returns its path.</summary>
        public static string Write()
        {
            // Every scan is rooted at the data folder under the app domain's base directory; a
            // missing subfolder gives an empty section instead of an error.
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            StringBuilder b = new StringBuilder();
            b.Append("UnderRail content ids, written by UnderRailWorks ").Append("0.0.1").Append('\n');
            // ids lists the files with extension ext under data/dir, recursively, as paths
            // relative to that folder, sorted case-insensitively, without the extension and with
            // forward slashes turned into backslashes. For example, with "rules/items" and
            // ".item", data\rules\items\weapons\knife.item becomes "weapons\knife": the substring
            // starts one past the folder path to skip the separator, and its length also drops the
            // five characters of ".item".
            Func<string, string, IEnumerable<string>> ids = (dir, ext) =>
                Directory.Exists(Path.Combine(data, dir))
                    ? Directory.GetFiles(Path.Combine(data, dir), "*" + ext, SearchOption.AllDirectories)
                        .Select(f => f.Substring(Path.Combine(data, dir).Length + 1,
                            f.Length - Path.Combine(data, dir).Length - 1 - ext.Length).Replace('/', '\\'))
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    : Enumerable.Empty<string>();

            b.Append("\n[items] path = code (name): Inventory.Add takes the path, Has/Take the code\n");
            // Items.Code and Items.Name may give null for a path; "?" is printed then, so every
            // item file still gets its line.
            foreach (string itemPath in ids("rules/items", ".item")) b.Append(itemPath).Append(" = ").Append(Items.Code(itemPath) ?? "?").Append(" (").Append(Items.Name(itemPath) ?? "?").Append(")\n");
            b.Append("\n[blueprints] for placements (creatures, objects...)\n");
            foreach (string x in ids("meta/playfield/blueprints/locale", ".upeb")) b.Append(x).Append('\n');
            b.Append("\n[stores] for Placement.Store / MakeMerchant\n");
            foreach (string x in ids("rules/stores", ".store")) b.Append(x).Append('\n');
            b.Append("\n[characters] the game's character templates (data/rules/characters; some characters carry theirs as Character.Id, the player \"player\"; many placed NPCs carry none). Content packs' \"character\" picks by a blueprint path above first\n");
            foreach (string x in ids("rules/characters", ".char")) b.Append(x).Append('\n');
            b.Append("\n[dialogs] the game's conversations (Dialogs.Override can point a character at one)\n");
            // Kept as a list because it is walked twice, once for the dialog section and again for
            // the node names.
            List<string> dialogPaths = ids("dialogs", ".udlg").ToList();
            foreach (string x in dialogPaths) b.Append(x).Append('\n');
            b.Append("\n[dialog lines] node names of each dialog's NPC lines and player options (\"<start of the text> (<GUID>)\"): what dialog patches' \"at\" and \"option\" pick first, by the whole name or the GUID\n");
            foreach (string x in dialogPaths)
            {
                List<string> names;
                // A dialog that fails to read gets one line with the exception message and the
                // loop moves on, so one bad file doesn't stop the index; dialogs with no node
                // names are left out of this section.
                try { names = Dialogs.NodeNames(x); }
                catch (Exception e) { b.Append(x).Append(": couldn't read (").Append(e.Message).Append(")\n"); continue; }
                if (names.Count == 0) continue;
                b.Append(x).Append('\n');
                foreach (string n in names) b.Append("  ").Append(n).Append('\n');
            }
            b.Append("\n[zones] zone ids by their map files (lower case; World.ZoneId gives the game's spelling, e.g. LU-SouthGateStation-N)\n");
            // Zone maps come from three folders; only the non-locale ones are suffixed with their
            // folder, so a zone under events reads "<id>   (events)".
            foreach (string x in new[] { "locale", "events", "transports" })
                foreach (string zone in ids("maps/" + x + "/static", ".uz"))
                    b.Append(zone).Append(x == "locale" ? string.Empty : "   (" + x + ")").Append('\n');
            b.Append("\n[status effects] codes for StatusEffects.Apply\n");
            foreach (string x in StatusEffects.Codes) b.Append(x).Append('\n');

            // The whole text is built in memory and written in one call, replacing any earlier
            // index; the path is logged and returned.
            string path = WorksHome.File("UnderRailWorks-content.txt");
            File.WriteAllText(path, b.ToString());
            Log.Write("content index: " + path);
            return path;
        }
    }

    /// <summary>A level's XP bar, as <c>Progression.ModifyXpNeeded</c> sees it: the game's own experience needed
    /// for reaching <see cref="Level"/>. Set <see cref="Needed"/> to change the bar.</summary>
    public sealed class XpNeeded
    {
        internal XpNeeded() { }
        /// <summary>The level being leveled to.</summary>
        public int Level { get; internal set; }
        /// <summary>Whether the game uses the oddity experience system for it.</summary>
        public bool UsesOdditySystem { get; internal set; }
        /// <summary>The experience needed for the level -- set it to change it (never below 1).</summary>
        public int Needed { get; set; }
    }

    /// <summary>What one level grants, as <c>Progression.ModifyLevelPoints</c> changes it: the ability, skill
    /// and feat points the game granted with the level.</summary>
    public sealed class LevelPoints
    {
        internal LevelPoints() { }
        /// <summary>The level.</summary>
        public int Level { get; internal set; }
        /// <summary>The level's ability points, as the game granted them.</summary>
        public int Ability { get; set; }
        /// <summary>The level's skill points, as the game granted them.</summary>
        public int Skill { get; set; }
        /// <summary>The level's feat points, as the game granted them.</summary>
        public int Feat { get; set; }
    }

    /// <summary>A character's gain of experience points, as <c>Progression.ModifyXp</c> sees it: set
    /// <see cref="Amount"/> to change the gain, checking <see cref="Reason"/> or <see cref="Character"/>.</summary>
    public sealed class XpGain
    {
        internal XpGain() { }
        /// <summary>Whether the character uses the oddity experience system.</summary>
        public bool UsesOdditySystem { get; internal set; }
        /// <summary>The character gaining the experience, if known.</summary>
        public Character Character { get; internal set; }
        /// <summary>The reason the game gave for the gain -- null when the game gives none.</summary>
        public string Reason { get; internal set; }
        /// <summary>Whether the gain comes from studying an oddity (its <see cref="Reason"/> starts with
        /// "studying an oddity").</summary>
        public bool FromOddity { get { return Reason != null && Reason.StartsWith("studying an oddity", StringComparison.OrdinalIgnoreCase); } }
        /// <summary>The amount -- set it to change it (never below 0).</summary>
        public int Amount { get; set; }
    }

    /// <summary>A gain of experience points, after it was made.</summary>
    public sealed class XpGained
    {
        internal XpGained() { }
        /// <summary>The character who gained the experience.</summary>
        public Character Character { get; internal set; }
        /// <summary>The amount gained.</summary>
        public int Amount { get; internal set; }
        /// <summary>The reason the game gave for the gain -- null when the game gives none.</summary>
        public string Reason { get; internal set; }
    }

    /// <summary>A character about to take their level-up in the level-up window.</summary>
    public sealed class LevelUpAccept
    {
        internal LevelUpAccept() { }
        /// <summary>The character choosing.</summary>
        public Character Character { get; internal set; }
    }

    /// <summary>A character who's leveled up.</summary>
    public sealed class LevelUp
    {
        internal LevelUp() { }
        /// <summary>The character.</summary>
        public Character Character { get; internal set; }
        /// <summary>The level they've got.</summary>
        public int Level { get; internal set; }
    }

    /// <summary>
    /// The Harmony patch methods behind Progression's events. Each hook returns at once when its
    /// event has no handlers and catches its own exceptions, so a failing handler doesn't reach the
    /// game's call.
    /// </summary>
    internal static class ProgressionHooks
    {
        // the reason the game gave for the gain currently being granted (the gain itself gets only the number), set around the game's
        // gain-with-reason calls
        [ThreadStatic]
        internal static string XpReason;

        internal static void Install(Harmony harmony)
        {
            // hook finds a method of this class by name alone, so each hook name must stay unique
            // here or the lookup becomes ambiguous.
            Func<string, HarmonyMethod> hook = n => new HarmonyMethod(typeof(ProgressionHooks).GetMethod(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance));
            // Needed is a postfix on GameXpTable's (int, ExperienceSystem, int) overload, so it
            // runs after the original and can replace its return value.
            harmony.Patch(typeof(GameXpTable).GetMethod("a", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null, new[] { typeof(int), typeof(ExperienceSystem), typeof(int) }, null), null, hook("Needed"));
            // PointsBefore and PointsAfter bracket the parameterless overload; the prefix's
            // __state array carries the values read before the call to the postfix.
            harmony.Patch(typeof(GameCharacterStats).GetMethod("a", BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null), hook("PointsBefore"), hook("PointsAfter"));
            // Gain is a prefix taking the int argument by ref, so it can change the amount before
            // the original uses it.
            harmony.Patch(typeof(GameCharacterStats).GetMethod("c", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(int) }, null), hook("Gain"), null);
            Harmony h = harmony;
            // The same pair goes on two (int, string) overloads: Giving as prefix and Given as
            // finalizer, Patch's fifth argument, which Harmony runs even when the original throws,
            // so XpReason is cleared on every exit.
            MethodInfo give = typeof(GameXpAwards).GetMethod("a", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(int), typeof(string) }, null);
            HarmonyMethod giving = hook(nameof(Giving)), given = hook(nameof(Given));
            h.Patch(give, giving, null, null, given);
            h = harmony;
            give = typeof(GameCharacterAspect).GetMethod("a", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(int), typeof(string) }, null);
            giving = hook(nameof(Giving)); given = hook(nameof(Given));
            h.Patch(give, giving, null, null, given);
        }

        static void Needed(int __0, ExperienceSystem __1, ref int __result)
        {
            try
            {
                if (!Progression.ModifyXpNeeded.Any) return;
                XpNeeded x = new XpNeeded { Level = __0, UsesOdditySystem = __1 == ExperienceSystem.OddityExperienceSystem, Needed = __result };
                Progression.ModifyXpNeeded.Run(h => h(x));
                // The requirement never drops below 1: a handler setting Needed to 0 or -50 yields
                // 1.
                __result = Math.Max(1, x.Needed);
            }
            catch (Exception e) { PatchGuard.Failed("Progression.Needed", e); }
        }

        // bracketing the game's own grant of the level's ability, skill and feat points (g/h/j read them, b/d/f set them): a mod's change
        // is applied as a difference on what the game granted
        static void PointsBefore(GameCharacterStats __instance, out int[] __state)
        {
            // With no level-point handlers the state is null, which makes PointsAfter return at
            // once; on failure it is nulled too, so the postfix never reads a half-made array.
            try { __state = Progression.ModifyLevelPoints.Any ? new[] { __instance.g(), __instance.h(), __instance.j() } : null; }
            catch (Exception e) { PatchGuard.Failed("Progression.PointsBefore", e); __state = null; }
        }

        static void PointsAfter(GameCharacterStats __instance, int[] __state)
        {
            if (__state == null) return;
            try
            {
                // Points are reported as what the call added: 2 ability points before and 3 after
                // make Ability 1.
                LevelPoints x = new LevelPoints { Level = ((GameCreature)__instance).q(), Ability = __instance.g() - __state[0], Skill = __instance.h() - __state[1], Feat = __instance.j() - __state[2] };
                int a = x.Ability, s = x.Skill, f = x.Feat;
                Progression.ModifyLevelPoints.Run(h => h(x));
                // Only a changed field is written back, as the before-value plus the handler's
                // amount, floored at 0: raising Ability from 1 to 2 in that example sets 2 + 2 =
                // 4, and setting it to -5 sets 0.
                if (x.Ability != a) __instance.b(Math.Max(0, __state[0] + x.Ability));
                if (x.Skill != s) __instance.d(Math.Max(0, __state[1] + x.Skill));
                if (x.Feat != f) __instance.f(Math.Max(0, __state[2] + x.Feat));
            }
            catch (Exception e) { Log.Warn("progression: " + e.Message); }
        }

        static void Giving(string __1)
        {
            // __1 is the string argument of the hooked calls; it stays in XpReason while the call
            // runs, so any Gain during it picks up the reason.
            try { XpReason = __1; }
            catch (Exception e) { PatchGuard.Failed("Progression.Giving", e); }
        }

        /// <summary>
        /// A gain outside those calls therefore sees a null reason.
        /// </summary>
        static void Given() { XpReason = null; }

        static void Gain(GameCharacterStats __instance, ref int __0)
        {
            try
            {
                if (!Progression.ModifyXp.Any) return;
                // If the stats object isn't a GameOwned, or its b() isn't a GameEntity, Character
                // stays null instead of failing.
                GameOwned owned = (object)__instance as GameOwned;
                GameEntity entity = owned == null ? null : (object)owned.b() as GameEntity;
                XpGain x = new XpGain { UsesOdditySystem = __instance.e() == ExperienceSystem.OddityExperienceSystem,
                    Amount = __0, Character = entity == null ? null : Character.Of(entity), Reason = XpReason };
                Progression.ModifyXp.Run(h => h(x));
                // Floored at 0: a handler can cancel a gain by setting 0 but never make it
                // negative.
                __0 = Math.Max(0, x.Amount);
            }
            catch (Exception e) { PatchGuard.Failed("Progression.Gain", e); }
        }
    }
}
