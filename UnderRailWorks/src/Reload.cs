/*
 * Raises Combat.Reloading before and Combat.Reloaded after the game's reload step, through a
 * Harmony prefix and postfix on it. The prefix works out the character, weapon and ammunition,
 * lets handlers cancel, and hands the attempt to the postfix through Harmony's __state, so the
 * done event repeats the same data.
 */
using System;
using System.Reflection;
using HarmonyLib;
using GameReloadActivity = nh;
using GameActivity = a6k;
using GameOperationState = dc4;
using GameAction = ad5;
using GameTarget = av;
using GameEntity = c5x;
using GameAspectHolder = b0b;
using GameCharacterAspect = amc;
using GameItem = coh;

namespace UnderRailWorks
{
    using Internal;
    /// <summary>A character about to reload their weapon, as <c>Combat.Reloading</c> sees it: the weapon and, where
    /// known, the ammunition. Cancel it to stop the reload.</summary>
    public sealed class ReloadAttempt : Cancellable
    {
        internal ReloadAttempt() { }
        public Character Character { get; internal set; }
        public Item Weapon { get; internal set; }
        public Item Ammo { get; internal set; }
    }

    /// <summary>A character having reloaded, as <c>Combat.Reloaded</c> sees it.</summary>
    public sealed class ReloadDone
    {
        internal ReloadDone() { }
        public Character Character { get; internal set; }
        public Item Weapon { get; internal set; }
        public Item Ammo { get; internal set; }
    }
}

namespace UnderRailWorks.Internal
{
    internal static class ReloadHooks
    {
        // the mode the reload runs in
        static readonly FieldInfo Mode = typeof(GameReloadActivity).GetField("m_a", BindingFlags.NonPublic | BindingFlags.Instance) ?? typeof(GameReloadActivity).GetField("a", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);

        internal static void Install(Harmony harmony)
        {
            Func<string, HarmonyMethod> hook = n => new HarmonyMethod(typeof(ReloadHooks).GetMethod(n, BindingFlags.Static | BindingFlags.NonPublic));
            harmony.Patch(typeof(GameReloadActivity).GetMethod("fr", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(TimeSpan), typeof(TimeSpan) }, null), hook("Reloading"), hook("Reloaded"));
        }

        // a character reloads: which weapon and ammunition
        static bool Reloading(GameReloadActivity __instance, ref GameOperationState __result, ref ReloadAttempt __state)
        {
            // Null state makes the postfix do nothing; it is set only once the attempt has gone
            // through.
            __state = null;
            // The attempt is still built when only Reloaded has handlers, since the postfix needs
            // its data.
            if (!Combat.Reloading.Any && !Combat.Reloaded.Any) return true;
            try
            {
                GameAction action = ((GameActivity)__instance).vg();
                GameEntity holder = action == null ? null : action.q();
                GameCharacterAspect aspect = holder == null ? null : ((GameAspectHolder)holder).GetAspect<GameCharacterAspect>();
                // A holder without the character aspect reloads untouched and raises no events.
                if (aspect == null) return true;
                int mode = Mode == null ? 0 : Convert.ToInt32(Mode.GetValue(__instance));
                object target = action.e() == null ? null : ((GameTarget)action.e()).b9();
                // Mode 0 takes the weapon from the character aspect, mode 2 takes the target as
                // the weapon with no ammo, any other mode takes fm() as the weapon and the target
                // as ammo; a value of another type becomes null.
                GameItem weaponSlot = mode == 0 ? aspect.aa().u().u() : mode == 2 ? target as GameItem : ((GameActivity)__instance).fm() as GameItem;
                GameItem ammoSlot = mode == 2 ? null : target as GameItem;
                ReloadAttempt attempt = new ReloadAttempt
                {
                    Character = Character.Of(holder),
                    Weapon = weaponSlot == null ? null : new Item(weaponSlot),
                    Ammo = ammoSlot == null ? null : new Item(ammoSlot)
                };
                if (Combat.Reloading.Any) Combat.Reloading.Run(h => h(attempt));
                // Returning false skips the game's method with Cancelled as its result; the
                // postfix still runs but sees null state.
                if (attempt.Cancelled) { __result = GameOperationState.Cancelled; return false; }
                __state = attempt;
            }
            catch (Exception e) { Log.Warn("reload: " + e.Message); }
            return true;
        }

        // ...and reloaded
        static void Reloaded(GameOperationState __result, ReloadAttempt __state)
        {
            // Reloaded fires only when this call returned Completed, not on any other result.
            if (__state == null || __result != GameOperationState.Completed || !Combat.Reloaded.Any) return;
            try { ReloadDone done = new ReloadDone { Character = __state.Character, Weapon = __state.Weapon, Ammo = __state.Ammo }; Combat.Reloaded.Run(h => h(done)); }
            catch (Exception e) { Log.Warn("reload: " + e.Message); }
        }
    }
}
