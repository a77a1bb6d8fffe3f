/*
 * Install attaches each static method below to one game method, located by reflection from its
 * name and exact parameter types. Most prefixes return true at once when their hook has no
 * handlers. Otherwise they build an event object and run the handlers, then return false when one
 * set Cancelled, which makes Harmony skip the original. Where the original returns a value, the
 * prefix also writes __result, so the skipped call still gives its caller an answer. Exceptions
 * are logged and the original runs, so a throwing handler never blocks the game. Craft and the
 * Refreshed postfix are linked only through the static craftRefused flag.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Ouroboros.Common.Aspects;
using Ouroboros.Common.Game.Inventory;
using TimelapseVertigo.Rules.Characters;

namespace UnderRailWorks.Internal
{
    /// <summary>Prefixes that let handlers veto native actions: trading, opening and
    /// looting containers, dropping and equipping items, leaving a zone, switching
    /// weapons and crafting.</summary>
    internal static class CancelHooks
    {
        /// <summary>
        /// Looked up under m_d first, then under d declared on dcu itself; it is null when neither
        /// exists, and Switch then skips its same-weapon check.
        /// </summary>
        internal static readonly FieldInfo CurrentWeapon =
            typeof(dcu).GetField("m_d", PrivateInstance) ?? typeof(dcu).GetField("d", PrivateInstance | BindingFlags.DeclaredOnly);

        /// <summary>
        /// The handler methods are found by name through P, so renaming one of them below breaks
        /// its patch.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            HarmonyMethod P(string n) =>
                new HarmonyMethod(typeof(CancelHooks).GetMethod(n, BindingFlags.Static | BindingFlags.NonPublic));

            // dka has more than one amw, so the overload is picked by having exactly two
            // parameters; First takes the first such match and throws when there is none, which
            // stops Install here.
            harmony.Patch(
                original: typeof(dka).GetMethods(Everything)
                    .First(x => x.Name == "amw" && x.GetParameters().Length == 2),
                prefix: P("Trade"));

            harmony.Patch(
                typeof(c7j).GetMethod("mz", Everything,
                    null, new[] { typeof(c5x), typeof(string) }, null),
                prefix: P("Open"));

            harmony.Patch(
                typeof(c7j).GetMethod("kj", Everything,
                    null, new[] { typeof(dbi), typeof(coh), typeof(object) }, null),
                prefix: P("Take"));

            harmony.Patch(
                typeof(b3g).GetMethod("yb", Everything,
                    null, new[] { typeof(coh), typeof(bool) }, null),
                prefix: P("Drop"));

            harmony.Patch(
                typeof(c69).GetMethod("a", PublicStatic,
                    null, new[] { typeof(ebk), typeof(ebk), typeof(coh), typeof(bool) }, null),
                prefix: P("Move"));

            harmony.Patch(
                typeof(a0l).GetMethod("a", PublicStatic,
                    null, new[] { typeof(c5x), typeof(c2w), typeof(int), typeof(Point?) }, null),
                prefix: P("Leave"));

            // A refused craft switches Craft All off once the dialog has refreshed.
            harmony.Patch(
                typeof(eed).GetMethod("b", PrivateInstance,
                    null, Type.EmptyTypes, null),
                postfix: P("Refreshed"));

            harmony.Patch(
                typeof(dcu).GetMethod("a", PublicInstance,
                    null, new[] { typeof(WeaponKey) }, null),
                prefix: P("Switch"));

            harmony.Patch(
                typeof(ahu).GetMethod("i", PublicInstance,
                    null, Type.EmptyTypes, null),
                prefix: P("Craft"));
        }

        /// <summary>A single recipe, before anything is paid out; false refuses it.</summary>
        static bool Craft(ahu __instance, ref cfe __result)
        {
            try
            {
                // With no handlers the recipe runs untouched and no event objects are built.
                if (!Crafting.Attempting.Any) return true;

                // rs is null whenever the field's value is not a cwp.
                var rs = Blueprint.GetValue(__instance) as cwp;

                // Ingredients are keyed by p.d(). Entries with an empty key or a null x6() are
                // skipped, and a later part with the same key replaces the earlier one, so two
                // parts both keyed x leave only the second.
                var ings = new System.Collections.Generic.Dictionary<string, Item>();
                foreach (var p in __instance.al().OfType<emy>())
                    if (!string.IsNullOrEmpty(p.d()) && p.x6() != null)
                        ings[p.d()] = new Item(p.x6());

                var e = new CraftAttempt
                {
                    Character = World.Player,
                    Recipe = Recipe.Of(rs),
                    Components = ings,
                };
                Crafting.Attempting.Run(h => h(e));
                if (!e.Cancelled) return true;

                // The button is switched off by the refresh that follows.
                craftRefused = true;
                // Returning false skips the original, so nothing is paid out, and the caller
                // receives null; the flag set above makes the next Refreshed call act.
                __result = null;
                return false;
            }
            catch (Exception x) { PatchGuard.Failed("Cancellable.Craft", x); return true; }
        }

        /// <summary>After <c>eed.b</c> - switches Craft All off once a craft has been refused.</summary>
        static void Refreshed(eed __instance)
        {
            try
            {
                // The flag is cleared before the button is read, so one refusal acts on exactly
                // one refresh even when the lookup below finds nothing.
                if (!craftRefused) return;
                craftRefused = false;

                // Nothing happens when neither field name exists or the value is not an euz.
                var button = CraftAllButton == null
                    ? null : CraftAllButton.GetValue(__instance) as euz;
                if (button != null) button.ze(false);
            }
            catch (Exception x) { PatchGuard.Failed("Cancellable.Refreshed", x); }
        }

        /// <summary>
        /// Set by Craft on a refusal and cleared by the next Refreshed call; this is the only link
        /// between the two patches.
        /// </summary>
        static bool craftRefused;
        /// <summary>
        /// Both fields try the m_-prefixed name first and fall back to the bare one, and either may
        /// end up null.
        /// </summary>
        static readonly FieldInfo Blueprint =
            typeof(ahu).GetField("m_b", PrivateInstance) ?? typeof(ahu).GetField("b", PrivateInstance);
        static readonly FieldInfo CraftAllButton =
            typeof(eed).GetField("m_e", PrivateInstance) ?? typeof(eed).GetField("e", PrivateInstance);

        /// <summary>Only a placement onto a person's equipment is a gear change.</summary>
        static bool IsGearSlot(Type t)
        {
            // Walks from t up through its base types, so any control deriving from a closed
            // PlayerGearItemSlotControl<T> counts; comparing generic definitions lets every T
            // match.
            for (Type c = t; c != null; c = c.BaseType)
                if (c.IsGenericType && c.GetGenericTypeDefinition() ==
                    typeof(TimelapseVertigo.UI.Controls.PlayerGearItemSlotControl<>))
                    return true;
            return false;
        }

        static bool Move(ebk __0, ebk __1, coh __2, ref bool __result)
        {
            // ItemMoveHooks is consulted for every move before the equip checks; its refusal skips
            // the original and makes it report false.
            if (!ItemMoveHooks.Allow(__0, __1, __2)) { __result = false; return false; }

            // An equip check needs a destination, an item and a player; without any of them, or
            // with no handlers, the move proceeds.
            if (!Equipment.Equipping.Any || __1 == null || __2 == null || World.Player == null)
                return true;

            // Moves whose destination is not a gear slot never raise EquipAttempt.
            if (!IsGearSlot(__1.GetType())) return true;

            try
            {
                var e = new EquipAttempt { Character = World.Player, Item = new Item(__2) };
                Equipment.Equipping.Run(h => h(e));
                if (!e.Cancelled) return true;
                __result = false;
                return false;
            }
            catch (Exception x) { Log.Warn("equip: " + x.Message); return true; }
        }

        static bool Open(c7j __instance, c5x __0)
        {
            try
            {
                if (!Containers.Opening.Any) return true;

                var e = new ContainerOpen
                {
                    Container = new Container(__instance),
                    Character = __0 == null ? null : Character.Of(__0),
                };
                // Handlers run through Party.As with the opening character, which is null when the
                // game passes no c5x.
                Party.As(e.Character, () => Containers.Opening.Run(h => h(e)));
                return !e.Cancelled;
            }
            catch (Exception x) { PatchGuard.Failed("Cancellable.Open", x); return true; }
        }

        static bool Take(c7j __instance, coh __1, object __2, ref bool __result)
        {
            try
            {
                if (!Containers.ItemTaking.Any || __1 == null) return true;

                // The taker comes from __2 only when it is an amc; any other value, null included,
                // credits the take to World.Player.
                var e = new ItemTake
                {
                    Container = new Container(__instance),
                    Item = new Item(__1),
                    Character = __2 is amc taker ? Character.Of(taker.a8()) : World.Player,
                };
                Party.As(e.Character, () => Containers.ItemTaking.Run(h => h(e)));
                // A refusal skips the original and makes it report false.
                if (!e.Cancelled) return true;
                __result = false;
                return false;
            }
            catch (Exception x) { PatchGuard.Failed("Cancellable.Take", x); return true; }
        }

        static bool Drop(coh __0, ref coh __result)
        {
            try
            {
                if (!Items.Dropping.Any || __0 == null) return true;

                var e = new ItemDrop { Item = new Item(__0), Character = World.Player };
                Items.Dropping.Run(h => h(e));
                if (!e.Cancelled) return true;
                // On refusal the original is skipped and its result is the very item that was
                // passed in.
                __result = __0;
                return false;
            }
            catch (Exception x) { PatchGuard.Failed("Cancellable.Drop", x); return true; }
        }

        static bool Leave(c5x __0, c2w __1)
        {
            // Without a mover or a destination there is nothing to ask, so the exit proceeds.
            if (__0 == null || __1 == null) return true;

            // The party check runs even when Leaving has no handlers. If it throws, a warning is
            // logged and the checks below still decide.
            try { if (!Party.Allows(PartyNeed.EnterZone, __1.b(), Character.Of(__0))) return false; }
            catch (Exception x) { Log.Warn("party: " + x.Message); }

            bool player = __0.o();

            // With no handlers the exit always proceeds, and followers are packed whenever player
            // is true.
            if (!Zones.Leaving.Any)
            {
                if (player) World.PackFollowers();
                return true;
            }

            try
            {
                var e = new ZoneLeave
                {
                    From = World.ZoneId,
                    To = __1.b(),
                    Entry = __1.c(),
                    Character = Character.Of(__0),
                    IsPlayer = player,
                };
                Zones.Leaving.Run(h => h(e));

                // A refused exit never happens, so the followers are only packed
                // when the player really leaves.
                if (player && !e.Cancelled) World.PackFollowers();

                return !e.Cancelled;
            }
            catch (Exception x) { Log.Warn("zone leave: " + x.Message); return true; }
        }

        static bool Trade(object __1)
        {
            try
            {
                if (!UnderRailWorks.Trade.Opening.Any) return true;
                // Only a second argument that is a b0b becomes the merchant; any other value lets
                // the trade start without asking handlers.
                if (!(__1 is b0b self)) return true;

                var e = new TradeStart { Merchant = Character.Of(self) };
                UnderRailWorks.Trade.Opening.Run(h => h(e));
                return !e.Cancelled;
            }
            catch (Exception x) { PatchGuard.Failed("Cancellable.Trade", x); return true; }
        }

        static bool Switch(dcu __instance, WeaponKey __0)
        {
            // Checked before the try, so with no handlers neither the field nor a1() is ever read.
            if (!Combat.WeaponSwitching.Any) return true;

            try
            {
                // Already the current weapon - nothing to switch.
                if (CurrentWeapon != null && Equals(CurrentWeapon.GetValue(__instance), __0)) return true;

                // A dcu whose a1() maps to no Character switches without raising the event.
                Character c = Combat.OfData(__instance.a1());
                if (c == null) return true;

                // ToSecondary is true only for WeaponKey.Secondary; every other key counts as not
                // secondary.
                var e = new WeaponSwitch { Character = c, ToSecondary = __0 == WeaponKey.Secondary };
                Combat.WeaponSwitching.Run(h => h(e));
                return !e.Cancelled;
            }
            catch (Exception x) { Log.Warn("weapon switch: " + x.Message); return true; }
        }

        /// <summary>
        /// Everything matches static and instance members of any visibility, and is used where the
        /// target's modifiers are not pinned down.
        /// </summary>
        private const BindingFlags Everything = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags PublicInstance = BindingFlags.Instance | BindingFlags.Public;
        private const BindingFlags PublicStatic = BindingFlags.Static | BindingFlags.Public;
        private const BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
    }
}
