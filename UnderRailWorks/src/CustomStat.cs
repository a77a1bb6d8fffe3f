/*
 * Mod-added abilities and skills whose points live in the owning mod's save data, under a key
 * built from the mod id and the content id. CustomStats registers them, returns the existing entry
 * when an id repeats, and raises Changed whenever Base is set. A skill's value scales its points
 * by the strongest of its tied abilities. Each of those is read from a registered mod ability or
 * from the game's base abilities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnderRailWorks.Internal;
using TimelapseVertigo.Rules.Characters;

namespace UnderRailWorks
{
    /// <summary>
    /// A value a mod adds to a character, kept in the save under the mod's
    /// own key.
    /// </summary>
    public abstract class CustomStat
    {
        internal WorksMod Owner;
        internal string SaveId;

        internal CustomStat() { }

        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }

        /// <summary>The value the character holds, without any modifier.</summary>
        public int Base
        {
            get
            {
                // When nothing is stored yet, Default is used; Convert.ToInt32 accepts whatever
                // numeric type the save hands back.
                object value = SaveData.CharacterOf(Owner).Get<object>(Key, null);
                return value == null ? Default : Convert.ToInt32(value);
            }
            set
            {
                SaveData.CharacterOf(Owner).SetOwn(Key, value);
                // Raised after every set, even when the value did not change.
                CustomStats.Raise(this);
            }
        }

        internal abstract string Key { get; }
        internal abstract int Default { get; }

        /// <summary>The value the character plays with right now.</summary>
        public abstract int Value { get; }
    }

    /// <summary>
    /// A base ability a mod adds; it starts at the value it was added with.
    /// </summary>
    public sealed class ModBaseAbility : CustomStat
    {
        internal int Start;

        internal ModBaseAbility() { }

        /// <summary>
        /// With mod id foo and ability id grit, the key is works_ability_foo.grit.
        /// </summary>
        internal override string Key { get { return "works_ability_" + SaveId; } }
        internal override int Default { get { return Start; } }
        public override int Value { get { return Base; } }
    }

    /// <summary>
    /// A skill a mod adds, with the abilities it is tied to. The points are
    /// the player's to raise; the ties say what the skill adds.
    /// </summary>
    public sealed class ModSkill : CustomStat
    {
        internal Dictionary<string, float> Abilities;

        internal ModSkill() { }

        internal override string Key { get { return "works_skill_" + SaveId; } }
        internal override int Default { get { return 0; } }

        /// <summary>What the character knows of it, with the abilities it is tied to in mind.</summary>
        public override int Value
        {
            get
            {
                var who = World.Player;
                // With no player, the raw points are returned unscaled.
                return who == null ? Base : ValueFor(who);
            }
        }

        /// <summary>The skill's value for a character; only the player has one.</summary>
        public int ValueFor(Character who)
        {
            // Any character but the player gets 0, because Base is not read per character.
            return who == null || !who.IsPlayer ? 0 : ValueFor(who.GameData, Base);
        }

        /// <summary>
        /// Scales a given point count instead of Base, and does not check for the player.
        /// </summary>
        public int ValueFor(Character who, int points)
        {
            return ValueFor(who == null ? null : who.GameData, points);
        }

        internal int ValueFor(efk data) { return ValueFor(data, Base); }

        internal int ValueFor(efk data, int points)
        {
            int value = points;
            // Zero or negative points, missing data, or no tied abilities return the points
            // unscaled.
            if (value <= 0 || data == null || Abilities == null || Abilities.Count == 0) return value;

            float bonus = 0;
            // Only the largest weighted bonus counts, and starting at 0 means negative products
            // never lower the value.
            foreach (var abilityBonus in Abilities)
                bonus = Math.Max(bonus, abilityBonus.Value * c2h.d(CustomStats.AbilityValue(data, abilityBonus.Key)));
            // The result is truncated: 10 points with a best bonus of 0.25 give (int)12.5 = 12.
            return (int)(value * (1f + bonus));
        }
    }

    public sealed class CustomStatChange
    {
        internal CustomStatChange() { }
        public CustomStat Stat { get; internal set; }
    }

    public static class CustomStats
    {
        internal static readonly List<ModBaseAbility> AbilityList = new List<ModBaseAbility>();
        internal static readonly List<ModSkill> SkillList = new List<ModSkill>();

        public static readonly Hook<Action<CustomStatChange>> Changed = new Hook<Action<CustomStatChange>>("CustomStats.Changed");

        /// <summary>
        /// Returns copies, so callers cannot add or remove registered stats.
        /// </summary>
        public static IList<ModBaseAbility> Abilities { get { return AbilityList.ToList(); } }
        public static IList<ModSkill> Skills { get { return SkillList.ToList(); } }

        public static ModBaseAbility AddBaseAbility(WorksMod mod, string id, string name, string description, int start = 5)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            ModIds.CheckContentId("ability", id);
            string full = ModIds.Qualified(mod.Id, id);
            var existing = AbilityList.FirstOrDefault(x => string.Equals(x.Id, full, StringComparison.OrdinalIgnoreCase));
            // A repeated id, in any letter case, returns the first registration unchanged; the new
            // name, description and start are ignored.
            if (existing != null) return existing;
            var stat = new ModBaseAbility { Owner = mod, Id = full, SaveId = mod.Id + "." + id, Name = name, Description = description, Start = start };
            AbilityList.Add(stat);
            return stat;
        }

        public static ModSkill AddSkill(WorksMod mod, string id, string name, string description, IDictionary<string, float> abilities = null)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            ModIds.CheckContentId("skill", id);
            string full = ModIds.Qualified(mod.Id, id);
            var existing = SkillList.FirstOrDefault(x => string.Equals(x.Id, full, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;
            // The ability weights are copied, so later changes to the caller's dictionary have no
            // effect on the skill.
            var stat = new ModSkill
            {
                Owner = mod, Id = full, SaveId = mod.Id + "." + id, Name = name, Description = description,
                Abilities = abilities == null ? new Dictionary<string, float>() : new Dictionary<string, float>(abilities, StringComparer.OrdinalIgnoreCase)
            };
            SkillList.Add(stat);
            return stat;
        }

        internal static void Raise(CustomStat stat)
        {
            // Skips building the change object when no handler is attached.
            if (!Changed.Any) return;
            var change = new CustomStatChange { Stat = stat };
            Changed.Run(h => h(change));
        }

        internal static int AbilityValue(efk data, string name)
        {
            // A registered mod ability matches by qualified id or by name, ignoring case. Its
            // value comes from the mod's save data, whatever data is passed.
            var mod = AbilityList.FirstOrDefault(a => string.Equals(a.Id, name, StringComparison.OrdinalIgnoreCase)
                                                   || string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            if (mod != null) return mod.Value;
            var basic = data.BaseAbilities.a(name);
            // Unknown names count as 0.
            return basic == null ? 0 : basic.g();
        }
    }
}
