/*
 * Lets mods change a character's stats in two ways. Bonuses can be added through Stats.Modify
 * while the game rebuilds a character's stats, and each mod can set a skill's ability weights and
 * synergies. A StatBonus holds a factory rather than a game object, so each rebuild gets fresh
 * bonus objects, and StatRebuild collects them for one rebuild. Skill weights are copied into
 * case-insensitive dictionaries and kept per mod in OwnedStacks, which Forget clears for a mod.
 */
using System;
using System.Collections.Generic;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    // One bonus to add to a character's stats, as one of the game's own bonus types.
    public sealed class StatBonus {
        /// <summary>
        /// Called once per rebuild that takes this bonus, so one StatBonus added to many rebuilds
        /// never shares a game object between them.
        /// </summary>
        internal readonly Func<d3e> Make;
        StatBonus(string text, Func<d3e> make) { Text = text; Make = make; }
        ///Short text for the log: "Perception 2".
        public string Text { get; private set; }
        /// Ability and Skill bonuses take the ability's or skill's name as the game knows it.
        public static StatBonus Ability(string ability, int amount) { return new StatBonus(ability + " " + amount, () => new ax6(ability, amount)); }
        public static StatBonus Skill(string skill, int amount) { return new StatBonus(skill + " " + amount, () => new dpw(skill, amount)); }
        public static StatBonus Evasion(int amount) { return new StatBonus("Evasion " + amount, () => new a6z(amount)); }
        public static StatBonus Dodge(int amount) { return new StatBonus("Dodge " + amount, () => new bel(amount)); }
        public static StatBonus Fortitude(int amount) { return new StatBonus("Fortitude " + amount, () => new ddl(amount)); }
        public static StatBonus Resolve(int amount) { return new StatBonus("Resolve " + amount, () => new ciw(amount)); }
        public static StatBonus Initiative(int amount) { return new StatBonus("Initiative " + amount, () => new b5x(amount)); }
        public static StatBonus Detection(int amount) { return new StatBonus("Detection " + amount, () => new ds1(amount)); }
        public static StatBonus Health(int amount) { return new StatBonus("Health " + amount, () => new dxd(amount)); }
        public static StatBonus CarryCapacity(int amount) { return new StatBonus("Carry capacity " + amount, () => new bgl(amount)); }
        public static StatBonus Psi(int amount) { return new StatBonus("Psi " + amount, () => new d72(amount)); }
        public static StatBonus PsiRegeneration(int amount) { return new StatBonus("Psi regeneration " + amount, () => new emn(amount)); }
    }

    ///What mods add to a character's stats while they are rebuilt.
    public sealed class StatRebuild {
        /// <summary>
        /// Read by the rebuild prefix after all Modify hooks have run. An empty list leaves the
        /// rebuild as the game does it.
        /// </summary>
        internal readonly List<StatBonus> Added = new List<StatBonus>();
        internal StatRebuild() {}
        public Character Character { get; internal set; }
        /// <summary>
        /// A null bonus is dropped without error.
        /// </summary>
        public void Add(StatBonus bonus) { if (bonus != null) Added.Add(bonus); }
    }

    public static class Stats {
        /// Rebuild a character's stats, so they show any change to what makes them up. Nothing for
        /// no character.
        public static void Refresh(Character c) {
            var data = c == null ? null : c.GameData;
            if (data != null) data.bl();
        }

        /// Runs while a character's stats are rebuilt; bonuses added through StatRebuild.Add count
        /// for that rebuild.
        public static readonly Hook<Action<StatRebuild>> Modify = new Hook<Action<StatRebuild>>("Stats.Modify");
    }

    public static class Skills {
        /// <summary>
        /// Clears everything the mod set, in both stacks, under its id.
        /// </summary>
        internal static void Forget(string mod) {
            Abilities.Forget(mod);
            Synergies.Forget(mod);
        }

        /// Sets the ability weights of a skill, by the game's ability names.
        public static void SetAbilities(WorksMod mod, string skill, IDictionary<string, float> weights) {
            if (mod == null) throw new ArgumentNullException("mod");
            if (skill == null) throw new ArgumentNullException("skill");
            if (weights == null) throw new ArgumentNullException("weights");
            // The copy keeps later changes to the caller's dictionary from reaching the game and
            // lets ability names match in any case. Two keys that differ only in case make the
            // copy throw ArgumentException.
            Abilities.Set(mod.Id, skill, new Dictionary<string, float>(weights, StringComparer.OrdinalIgnoreCase));
            Log.Write("stats: " + mod.Id + " sets " + skill + "'s abilities");
        }

        /// Sets the synergies of a skill, by the game's skill names.
        public static void SetSynergies(WorksMod mod, string skill, IDictionary<string, float> weights) {
            if (mod == null) throw new ArgumentNullException("mod");
            if (skill == null) throw new ArgumentNullException("skill");
            if (weights == null) throw new ArgumentNullException("weights");
            // Copied the same way as the ability weights. The keys are skill names, matched
            // case-insensitively when they are mapped to skill types.
            Synergies.Set(mod.Id, skill, new Dictionary<string, float>(weights, StringComparer.OrdinalIgnoreCase));
            Log.Write("stats: " + mod.Id + " sets " + skill + "'s synergies");
        }

        /// <summary>
        /// Entries are set under the mod's id and the skill name and ranked by Stacks.Rank.
        /// </summary>
        internal static readonly OwnedStack<Dictionary<string, float>> Abilities = Stacks.Make<Dictionary<string, float>>("skill abilities");
        internal static readonly OwnedStack<Dictionary<string, float>> Synergies = Stacks.Make<Dictionary<string, float>>("skill synergies");
    }
}
