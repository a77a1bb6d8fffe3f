/*
 * Show writes the combat manager's private fields through reflection, finding most of them by
 * type, and reuses existing entries so the game keeps the objects it already holds. Install puts
 * prefixes on ahq, ahn and ahs that skip the originals while the game is a mirror, unless an Apply
 * is running. The showing flag lets ahq run normally while Show itself is rebuilding the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnderRailWorks;

namespace UnderRailWorks.Internal
{
    // Shows a scripted combat in a mirror: the combat manager's entries are
    // rebuilt in the given order and its state set as in a fight, while the
    // mirror's own turn endings and combat starts and ends are blocked.
    internal static class CombatViewHooks
    {
        /// <summary>
        /// Instance fields only, public or not.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic
                                       | BindingFlags.Instance;

        // The manager's fields, found by their types.
        private static readonly FieldInfo OrderField = typeof(crp).GetFields(Any)
            .First(f => f.FieldType == typeof(List<d4n>));
        /// <summary>
        /// First throws during type initialisation if no field of the type exists; each picks the
        /// first field it finds.
        /// </summary>
        private static readonly FieldInfo ByFighter = typeof(crp).GetFields(Any)
            .First(f => f.FieldType == typeof(Dictionary<efk, d4n>));
        private static readonly FieldInfo State = typeof(crp).GetFields(Any)
            .First(f => f.FieldType == typeof(azz));
        private static readonly FieldInfo Phase = typeof(crp).GetFields(Any)
            .First(f => f.FieldType == typeof(bh3));
        /// <summary>
        /// The first int field the manager declares.
        /// </summary>
        private static readonly FieldInfo Index = typeof(crp).GetFields(Any)
            .First(f => f.FieldType == typeof(int));

        // The second bool field the manager declares.
        private static readonly FieldInfo Ended = typeof(crp).GetFields(Any)
            .Where(f => f.FieldType == typeof(bool)).Skip(1).First();
        private static readonly FieldInfo FighterField = typeof(d4n).GetField("b");
        private static readonly ConstructorInfo EntryCtor = typeof(d4n)
            .GetConstructor(new[] { typeof(crp), typeof(amc) });

        /// <summary>
        /// Per thread; set only while Show runs.
        /// </summary>
        [ThreadStatic] private static bool showing;

        internal static List<d4n> Order(crp m) { return (List<d4n>)OrderField.GetValue(m); }

        // An existing entry for the same fighter is reused, so the game's
        // lookups keep the entries they already hold.
        internal static void Show(crp m, CombatView view)
        {
            ps panel = bpo.GetService<ps>();
            bool inCombat = m.ahg();

            showing = true;
            try
            {
                // An inactive view clears the state, index, order and lookup, but only while ahg()
                // is true.
                if (!view.Active)
                {
                    if (!inCombat) return;

                    State.SetValue(m, (azz)0);
                    Index.SetValue(m, -1);
                    Order(m).Clear();
                    ((Dictionary<efk, d4n>)ByFighter.GetValue(m)).Clear();
                    if (panel != null) panel.am6();
                    return;
                }

                var byKey = (Dictionary<efk, d4n>)ByFighter.GetValue(m);
                var entries = new List<d4n>();
                int current = -1;

                for (int i = 0; i < view.Fighters.Count; i++)
                {
                    CombatFighter fighter = view.Fighters[i];

                    // Fighters with no c5x entity, no amc aspect or no key are skipped.
                    c5x entity = fighter.Character == null ? null : fighter.Character.Entity as c5x;
                    amc aspect = entity == null ? null : entity.GetAspect<amc>();
                    efk key = aspect == null ? null : aspect.aa();
                    if (key == null) continue;

                    d4n entry;
                    // An entry is reused only when the lookup has one for this key whose b field
                    // is this same aspect; otherwise a new one is built.
                    if (!byKey.TryGetValue(key, out entry) || FighterField.GetValue(entry) != aspect)
                        entry = (d4n)EntryCtor.Invoke(new object[] { m, aspect });

                    // Points are set on reused and new entries alike.
                    Combat.SetAp(entry, fighter.ActionPoints);
                    Combat.SetMp(entry, fighter.MovementPoints);

                    // Current indexes view.Fighters, but entries skips fighters, so it is
                    // translated: with [A, B without entity, C] and Current 2, C lands at position
                    // 1. If Current points at a skipped fighter, no one holds the turn.
                    if (i == view.Current) current = entries.Count;
                    entries.Add(entry);
                }

                // The lookup is rebuilt from the shown entries only; a fighter listed twice keeps
                // the later entry here while the order holds both.
                byKey.Clear();
                foreach (d4n entry in entries) byKey[((amc)FighterField.GetValue(entry)).aa()] = entry;

                List<d4n> order = Order(m);
                // Cleared and refilled in place, so the manager keeps its own list object.
                order.Clear();
                order.AddRange(entries);

                Index.SetValue(m, current);
                Combat.Round = view.Round;
                Phase.SetValue(m, (bh3)1);
                Ended.SetValue(m, false);
                State.SetValue(m, (azz)1);

                // am5() is called only when ahg() was false before the show.
                if (!inCombat && panel != null) panel.am5();
            }
            finally { showing = false; }
        }

        // In a mirror the game's own turn ending is blocked; the player ending
        // their turn is handed to PlayerOrdering as an EndTurn order.
        private static bool EndingTurn(crp __instance, d4n __0, bool __1, bool __5)
        {
            // The original runs outside a mirror, inside Apply, or while Show is running.
            if (!Simulation.IsMirror || Simulation.Applying || showing) return true;

            try
            {
                Character player = World.Player;
                amc fighter = __0 == null ? null : FighterField.GetValue(__0) as amc;

                // An order is raised only for the player's own entry, when it holds the turn and
                // both __1 and __5 are true.
                if (player != null && __1 && __5 && fighter != null
                    && Character.Of(fighter.a8()) == player && ReferenceEquals(__0, __instance.ahe()))
                {
                    var order = new PlayerOrder { Kind = PlayerOrderKind.EndTurn };
                    Simulation.PlayerOrdering.Run(h => h(order));
                }
            }
            catch (Exception e) { Log.Warn("combat view: end turn: " + e.Message); }

            // In a mirror the original is skipped in every other case, including after an order or
            // an error.
            return false;
        }

        // In a mirror the manager neither starts nor ends a combat of its own.
        private static bool Starting()
        {
            // Returning false makes Harmony skip ahn.
            return !Simulation.IsMirror || Simulation.Applying;
        }

        private static bool Ending(ref bool __result)
        {
            if (!Simulation.IsMirror || Simulation.Applying) return true;

            // The original is skipped and its caller sees false.
            __result = false;
            return false;
        }

        internal static void Install(Harmony harmony)
        {
            Func<string, HarmonyMethod> A = n => new HarmonyMethod(typeof(CombatViewHooks).GetMethod(n,
                BindingFlags.NonPublic | BindingFlags.Static));

            // Prefixes only; a prefix returning false skips the original.
            harmony.Patch(typeof(crp).GetMethod("ahq", Any), A("EndingTurn"));
            harmony.Patch(typeof(crp).GetMethod("ahn", Any), A("Starting"));
            harmony.Patch(typeof(crp).GetMethod("ahs", Any), A("Ending"));
        }
    }
}
