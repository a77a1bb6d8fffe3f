/*
 * Applies CharacterRules to the game through four Harmony postfixes. They add point differences
 * when a sheet is created and when it levels up, change the level-one ability cap, and set ability
 * row minimums on the creation screen. Each patch adds only the difference between the rule and
 * the game's value, so with no rule set nothing changes. The private count fields are written
 * directly by reflection. RowMinimum lets CharacterCreation.LowerAbility read the minimum a row
 * holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnderRailWorks;
using TimelapseVertigo.Rules.Characters;

namespace UnderRailWorks.Internal
{
    internal static class CharacterRuleHooks
    {
        private const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Field reads e3q's own declared field, trying the m_ prefix first and the plain name
        /// second.
        /// </summary>
        private static readonly FieldInfo AbilityPoints = Field("c"), SkillPoints = Field("d"), FeatPoints = Field("e");
        private static readonly Type AbilityTab = typeof(c3p).Assembly.GetType("e44");
        /// <summary>
        /// Either field name is accepted. If neither exists, Rows is null and RowMinimum returns
        /// null.
        /// </summary>
        private static readonly FieldInfo Rows = AbilityTab.GetField("m_a", Inst) ?? AbilityTab.GetField("a", Inst);
        /// <summary>
        /// Picked by shape: a method d with no parameters that returns a9m. RowsBuilt does nothing
        /// if none matches.
        /// </summary>
        private static readonly MethodInfo Mode = AbilityTab.GetMethods(Inst)
            .FirstOrDefault(m => m.Name == "d" && m.GetParameters().Length == 0 && m.ReturnType == typeof(a9m));

        private static FieldInfo Field(string name)
        {
            return typeof(e3q).GetField("m_" + name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                ?? typeof(e3q).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        }

        private static void Add(FieldInfo f, e3q c, int delta)
        {
            // A zero delta writes nothing. Otherwise the field is unboxed, added to and boxed
            // back.
            if (delta != 0) f.SetValue(c, (int)f.GetValue(c) + delta);
        }

        private static void Created(e3q __instance)
        {
            try
            {
                // For example, were the game's count 18 and the rule set to 20, the field would
                // gain 2. With the rule unset the delta is 0 and nothing is written.
                Add(AbilityPoints, __instance, CharacterRules.AbilityPointsAtCreation - CharacterRules.GameAbilityPoints);
                Add(SkillPoints, __instance, CharacterRules.SkillPointsAtCreation - CharacterRules.GameSkillPoints);
                Add(FeatPoints, __instance, CharacterRules.FeatsAtCreation - CharacterRules.GameFeats);
            }
            catch (Exception e) { Log.Warn("rules: creation points: " + e); }
        }

        private static void LeveledUp(e3q __instance)
        {
            try { LevelPoints(__instance); }
            catch (Exception e) { Log.Warn("rules: level points: " + e); }
        }

        private static void LevelPoints(e3q __instance)
        {
            int level = __instance.q(); // after LevelUp; the level it has become
            // Any n of zero or less never matches, which also keeps the modulo from dividing by
            // zero.
            Func<int, bool> every = n => n > 0 && level % n == 0;
            // No ability point at or past the game's level cap
            int gameAbility = level >= CharacterRules.AbilityLevelCap ? 0 : (every(CharacterRules.GameAbilityEvery) ? 1 : 0);
            // Example with the game giving a point every 4 levels and the rule every 3: level 6
            // gives 1 - 0 = +1, level 8 gives 0 - 1 = -1, and level 12 gives 0. At or past
            // AbilityLevelCap both terms are 0.
            int ourAbility = level >= CharacterRules.AbilityLevelCap ? 0 : (every(CharacterRules.AbilityPointEveryLevels) ? 1 : 0);
            Add(AbilityPoints, __instance, ourAbility - gameAbility);
            // Skill points add the plain difference of per-level amounts on every level. Feats use
            // the same multiple test as abilities, but with no level cap.
            Add(SkillPoints, __instance, CharacterRules.SkillPointsPerLevel - CharacterRules.GameSkillPerLevel);
            Add(FeatPoints, __instance,
                (every(CharacterRules.FeatEveryLevels) ? 1 : 0) - (every(CharacterRules.GameFeatEvery) ? 1 : 0));
        }

        // `c3p.a`: whether an ability row may be raised; capped at level one.
        private static void CanRaise(c3p __instance, ref bool __result)
        {
            // While the cap equals the game's value, the game's answer stands untouched.
            if (CharacterRules.AbilityMaxAtCreation == CharacterRules.GameAbilityMax) return;
            try
            {
                var a = __instance.j();
                var c = a == null || a.e() == null ? null : a.e().re() as e3q;
                // Only level-one sheets are overridden; later levels keep the game's answer.
                if (c == null || c.q() != 1) return;
                if (a is av8 && c.b(d8o.CS_HIDE_SAVE)) return;
                // Allowed only below AbilityMaxAtCreation with at least one ability point, the
                // same test PointRules.RaiseAbility makes at level one.
                __result = a.f() < CharacterRules.AbilityMaxAtCreation && c.g() > 0;
            }
            catch (Exception e) { Log.Warn("rules: " + e.Message); }
        }

        /// <summary>
        /// The row the screen built for an ability, and its minimum. Null where there is no such row,
        /// as on the level-up screen.
        /// </summary>
        internal static int? RowMinimum(euz screen, to ability)
        {
            // Depth-first walk over the screen's controls through al(). Returns v() of the first
            // e44 row whose ability is the very same object, not merely one with the same name.
            if (Rows == null || screen == null || ability == null) return null;
            var todo = new Stack<euz>();
            todo.Push(screen);
            while (todo.Count > 0)
            {
                var w = todo.Pop();
                if (AbilityTab.IsInstanceOfType(w))
                {
                    var list = Rows.GetValue(w) as System.Collections.Generic.List<c3p>; // e44.a
                    var row = list == null ? null : list.FirstOrDefault(r => ReferenceEquals(r.j(), ability));
                    if (row != null) return row.v();
                }
                foreach (var c in w.al()) todo.Push(c);
            }
            return null;
        }

        private static void RowsBuilt(object __instance)
        {
            // Does nothing while the minimum matches the game's, or when Mode wasn't found.
            if (CharacterRules.AbilityMinAtCreation == CharacterRules.GameAbilityMin) return;
            if (Mode == null) return;
            try
            {
                // Only the new-character mode is changed; level-up rows keep their own minimum.
                if ((a9m)Mode.Invoke(__instance, null) != a9m.Builder) return; // e44.d
                var list = Rows.GetValue(__instance) as System.Collections.Generic.List<c3p>;  // e44.a
                if (list != null) foreach (var row in list) row.e(CharacterRules.AbilityMinAtCreation);
            }
            catch (Exception e) { Log.Warn("rules: " + e.Message); }
        }

        internal static void Install(Harmony harmony)
        {
            Func<string, HarmonyMethod> h = n =>
                new HarmonyMethod(typeof(CharacterRuleHooks).GetMethod(n, BindingFlags.Static | BindingFlags.NonPublic));
            // Both e3q postfixes target parameterless methods looked up by name: b() for creation
            // points, a() for level points.
            harmony.Patch(typeof(e3q).GetMethod("b", Inst, null, Type.EmptyTypes, null), postfix: h("Created"));
            harmony.Patch(typeof(e3q).GetMethod("a", Inst, null, Type.EmptyTypes, null), postfix: h("LeveledUp"));
            harmony.Patch(typeof(c3p).GetMethod("a", Inst, null, Type.EmptyTypes, null), postfix: h("CanRaise"));
            harmony.Patch(AbilityTab.GetMethod("a", Inst, null, new[] { typeof(e3q) }, null), postfix: h("RowsBuilt"));
            // Logs the game's values read at load, which are what unset rules fall back to.
            Log.Write("rules: the game's: abilities " + CharacterRules.GameAbilityPoints + " points, " +
                CharacterRules.GameAbilityMin + "-" + CharacterRules.GameAbilityMax + "; skills " +
                CharacterRules.GameSkillPoints + " + " + CharacterRules.GameSkillPerLevel +
                "/level; feats " + CharacterRules.GameFeats + ", every " + CharacterRules.GameFeatEvery +
                " levels; an ability point every " + CharacterRules.GameAbilityEvery + " levels");
        }
    }
}
