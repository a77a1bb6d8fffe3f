/*
 * Holds the progression numbers the rule hooks apply. Each is either set by a mod or falls back to
 * the value read from the game's aiy fields when the type first loads. A setting is stored with
 * the mod in ModScope when it was made, so a later override by another mod is logged, and Forget
 * drops everything a removed mod set. CharacterRuleHooks reads these properties and applies only
 * the difference from the game's value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnderRailWorks.Internal;
using TimelapseVertigo.Rules.Characters;

namespace UnderRailWorks
{
    /// <summary>
    /// The progression constants the game reads from its own rules. Overridable from anywhere —
    /// a config file or another mod's load method.
    /// </summary>
    public static class CharacterRules
    {
        /// <summary>Ability points at level one; the character creation form.</summary>
        public static int AbilityPointsAtCreation { get { return Get("AbilityPointsAtCreation", GameAbilityPoints); } set { Set("AbilityPointsAtCreation", value); } }

        /// <summary>
        /// Skill points at level one; by default the game's per-level amount times the game's own count of levels.
        /// </summary>
        public static int SkillPointsAtCreation { get { return Get("SkillPointsAtCreation", GameSkillPoints); } set { Set("SkillPointsAtCreation", value); } }

        /// <summary>Feat points at level one.</summary>
        public static int FeatsAtCreation { get { return Get("FeatsAtCreation", GameFeats); } set { Set("FeatsAtCreation", value); } }

        /// <summary>Skill points each level-up gives.</summary>
        public static int SkillPointsPerLevel { get { return Get("SkillPointsPerLevel", GameSkillPerLevel); } set { Set("SkillPointsPerLevel", value); } }

        /// <summary>
        /// A level-up whose number is a multiple of this gives an ability point.
        /// </summary>
        public static int AbilityPointEveryLevels { get { return Get("AbilityPointEveryLevels", GameAbilityEvery); } set { Set("AbilityPointEveryLevels", value); } }

        /// <summary>
        /// The same, for feat points.
        /// </summary>
        public static int FeatEveryLevels { get { return Get("FeatEveryLevels", GameFeatEvery); } set { Set("FeatEveryLevels", value); } }

        /// <summary>
        /// An ability's floor at the character creation screen, shown as the row's minimum.
        /// </summary>
        public static int AbilityMinAtCreation { get { return Get("AbilityMinAtCreation", GameAbilityMin); } set { Set("AbilityMinAtCreation", value); } }

        /// <summary>
        /// An ability's cap at the character creation screen.
        /// </summary>
        public static int AbilityMaxAtCreation { get { return Get("AbilityMaxAtCreation", GameAbilityMax); } set { Set("AbilityMaxAtCreation", value); } }

        // The game's own. Read once; these are what "nothing set" means.
        internal static readonly int GameAbilityPoints = G("t");
        /// <summary>
        /// Product of two game fields, G("ai") being the per-level amount below. A missing field
        /// reads 0 and makes the product 0.
        /// </summary>
        internal static readonly int GameSkillPoints = G("ak") * G("ai");
        internal static readonly int GameFeats = G("al");
        internal static readonly int GameSkillPerLevel = G("ai");
        internal static readonly int GameAbilityEvery = G("u");
        internal static readonly int GameFeatEvery = G("am");
        internal static readonly int GameAbilityMin = G("y");
        internal static readonly int GameAbilityMax = G("x");
        /// <summary>
        /// At or past this level, LevelPoints gives no ability point, whatever
        /// AbilityPointEveryLevels says.
        /// </summary>
        internal static readonly int AbilityLevelCap = G("bk");

        /// <summary>
        /// Returns 0 when no public static field of that name exists on aiy.
        /// </summary>
        private static int G(string field)
        {
            var f = typeof(aiy).GetField(field, BindingFlags.Static | BindingFlags.Public);
            return f == null ? 0 : (int)f.GetValue(null);
        }

        /// <summary>
        /// Maps each rule name to the owning mod and its value. An absent key means the game's
        /// value applies.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, int>> @set
            = new Dictionary<string, KeyValuePair<string, int>>();

        /// <summary>
        /// Once set, a rule keeps its stored value until Forget, even if it was set to the game's
        /// own number.
        /// </summary>
        private static int Get(string rule, int game)
        {
            KeyValuePair<string, int> v;
            return @set.TryGetValue(rule, out v) ? v.Value : game;
        }

        private static void Set(string rule, int value)
        {
            // Whoever changes a rule last wins; a change over another mod's setting is logged.
            // `ModScope` says whose word it is.
            var mod = ModScope.Current ?? string.Empty;
            KeyValuePair<string, int> was;
            // Nothing is logged when the same mod changes the rule again, or when the earlier
            // setting was made with no mod scope.
            if (@set.TryGetValue(rule, out was) && was.Key != mod && was.Key != string.Empty)
                Log.Write("rules: " + mod + " changes CharacterRules." + rule +
                    " that " + was.Key + " set (" + was.Value + " -> " + value + ")");
            @set[rule] = new KeyValuePair<string, int>(mod, value);
        }

        // The ones a mod set are forgotten with it.
        internal static void Forget(string mod)
        {
            // Owner names compare ignoring case. The keys are copied into a list first, because a
            // Dictionary can't be changed while it is being enumerated.
            foreach (var rule in @set.Where(kv => string.Equals(kv.Value.Key, mod,
                StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList())
                @set.Remove(rule);
        }
    }
}
