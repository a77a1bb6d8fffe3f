/*
 * Installs the Harmony patches that carry the SDK's stat and skill settings into the game. A
 * prefix and a finalizer wrap the stats rebuild. The prefix runs Stats.Modify, appends the mods'
 * bonus containers to the character's list and passes them on through Harmony's __state. The
 * finalizer removes exactly those containers, even when the rebuild throws. Postfixes on every
 * skill class's fi and fj replace their result with the weights a mod set, once the names are
 * mapped to the game's ability and skill types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TimelapseVertigo.Rules.Characters;

namespace UnderRailWorks.Internal {
    static class StatHooks {
        internal static void Install(Harmony harmony) {
            Func<string, HarmonyMethod> m = n => new HarmonyMethod(typeof(StatHooks).GetMethod(n, BindingFlags.Static | BindingFlags.NonPublic));
            // Stats are rebuilt in one method: the prefix adds the mods' bonuses, the finalizer takes
            // them out again.
            harmony.Patch(typeof(efk).GetMethod("bl", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null), prefix: m("Rebuilding"), finalizer: m("Rebuilt"));
            // Each skill class's own ability weights and synergies, where a mod set them.
            foreach (var type in typeof(csn).Assembly.GetTypes().Where(t => typeof(csn).IsAssignableFrom(t))) {
                var abilities = type.GetMethod("fi", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                var synergies = type.GetMethod("fj", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (abilities != null && !abilities.IsAbstract) harmony.Patch(abilities, postfix: m("AbilityBonuses"));
                if (synergies != null && !synergies.IsAbstract) harmony.Patch(synergies, postfix: m("SkillSynergies"));
            }
        }

        static readonly FieldInfo Effects = typeof(efk).GetField("z", BindingFlags.Instance | BindingFlags.NonPublic);
        // A rebuild that starts within a rebuild of the same character adds nothing.
        static readonly System.Collections.Generic.HashSet<efk> rebuilding = new System.Collections.Generic.HashSet<efk>();

        // The ability types by their game names: "Strength", "Dexterity", "Agility", "Perception",
        // "Constitution", "Intelligence", "Will".
        internal static readonly System.Collections.Generic.Dictionary<string, Type> AbilityTypes = new System.Collections.Generic.Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase) {
            { "Strength", typeof(d3m) }, { "Dexterity", typeof(cwu) }, { "Agility", typeof(dqg) }, { "Perception", typeof(eav) },
            { "Constitution", typeof(axa) }, { "Intelligence", typeof(av8) }, { "Will", typeof(axr) }
        };

        // The skill types by their game names (the first loaded type with a name).
        internal static readonly System.Collections.Generic.Dictionary<string, Type> SkillTypes = typeof(csn).Assembly.GetTypes()
            .Where(t => typeof(csn).IsAssignableFrom(t) && !t.IsAbstract)
            .Select(t => new { t, a = t.GetCustomAttributes(typeof(a1), false).OfType<a1>().FirstOrDefault() })
            .Where(x => x.a != null && x.a.a() != null)
            .GroupBy(x => x.a.a(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().t, StringComparer.OrdinalIgnoreCase);

        static void Rebuilding(efk __instance, ref List<RequirementRestrictedElementContainer<d3e>> __state) {
            __state = null;
            // __state stays null when no hook is registered, the rebuild is nested, no character
            // matches or no bonus was added. The finalizer then has nothing to remove.
            if (!Stats.Modify.Any || !rebuilding.Add(__instance)) return;
            try {
                var character = Combat.OfData(__instance);
                if (character == null) return;
                var rebuild = new StatRebuild { Character = character };
                Stats.Modify.Run(h => h(rebuild));
                if (rebuild.Added.Count == 0) return;
                // The mods' bonuses join the character's effect containers for this rebuild.
                __instance.ak();
                var effects = (List<RequirementRestrictedElementContainer<d3e>>)Effects.GetValue(__instance);
                // Each Make call builds a new game object, wrapped with null for the container's
                // other two arguments. The same list goes into __state, so the finalizer removes
                // these instances and no others.
                __state = rebuild.Added.Select(b => new RequirementRestrictedElementContainer<d3e>(b.Make(), null, null)).ToList();
                effects.AddRange(__state);
            } catch (Exception e) { Log.Warn("stats: " + e.Message); } finally { rebuilding.Remove(__instance); }
        }

        static Exception Rebuilt(efk __instance, List<RequirementRestrictedElementContainer<d3e>> __state, Exception __exception) {
            if (__state != null) {
                try {
                    var effects = (List<RequirementRestrictedElementContainer<d3e>>)Effects.GetValue(__instance);
                    foreach (var c in __state) effects.Remove(c);
                } catch (Exception e) { Log.Warn("stats: " + e.Message); }
            }
            // Returning the exception unchanged lets Harmony rethrow it, so the cleanup above
            // never hides a failure of the rebuild.
            return __exception;
        }

        // The patches aren't transitive: a patched method's GetAbilities dispatch doesn't reach a
        // class that overrides the method.
        static void AbilityBonuses(csn __instance, ref Dictionary<Type, float> __result) {
            try {
                Dictionary<string, float> weights;
                // With no entry for this skill, the game's own result stands.
                if (Skills.Abilities.Count == 0 || !Skills.Abilities.TryGet(__instance.fh(), out weights)) return;
                var mapped = new Dictionary<Type, float>();
                foreach (var w in weights) { Type t; if (AbilityTypes.TryGetValue(w.Key, out t)) mapped[t] = w.Value; }
                // The mod's entry replaces the game's weights outright, and names not in
                // AbilityTypes are dropped. For example, {"strength": 0.5, "Luck": 1} gives
                // Strength's type at 0.5 and nothing else.
                __result = mapped;
            } catch (Exception e) { PatchGuard.Failed("Stats.AbilityBonuses", e); }
        }

        static void SkillSynergies(csn __instance, ref Dictionary<Type, float> __result) {
            try {
                Dictionary<string, float> synergies;
                if (Skills.Synergies.Count == 0 || !Skills.Synergies.TryGet(__instance.fh(), out synergies)) return;
                var mapped = new Dictionary<Type, float>();
                // Synergy names are mapped through SkillTypes the same way. A set whose names all
                // miss leaves the skill with an empty synergy dictionary.
                foreach (var s in synergies) { Type t; if (SkillTypes.TryGetValue(s.Key, out t)) mapped[t] = s.Value; }
                __result = mapped;
            } catch (Exception e) { PatchGuard.Failed("Stats.SkillSynergies", e); }
        }
    }
}
