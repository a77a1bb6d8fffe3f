/*
 * Uses Harmony patches on game methods to raise the status-effect and level hooks. Applying lets
 * handlers change turns and stacks or cancel an application. It can also reuse an answer computed
 * earlier through Ask and stored with Decided, so handlers are not asked twice for the same
 * application. Two loop methods are bracketed so that StatusEdit defers removals made inside them.
 * Handler exceptions are logged and are not passed on to the game.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
  internal static class ProgressHooks {
    /// <summary>
    /// Tries two field names and keeps whichever exists.
    /// </summary>
    private static readonly FieldInfo Owner = typeof(br5).GetField("m_a", BindingFlags.NonPublic | BindingFlags.Instance)
      ?? typeof(br5).GetField("a", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly PropertyInfo Context = typeof(els).GetProperty("Context", BindingFlags.NonPublic | BindingFlags.Instance);

    internal static void Install(Harmony harmony) {
      // Builds a HarmonyMethod from a method of this class found by name.
      Func<string, HarmonyMethod> hook = n => new HarmonyMethod(typeof(ProgressHooks).GetMethod(n,
        BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));

      // Picked by name, return type and parameter count. First throws if nothing matches, which
      // stops Install.
      harmony.Patch(typeof(br5).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
        .First(x => x.Name == "a" && x.ReturnType == typeof(ea4) && x.GetParameters().Length == 4),
        prefix: hook("Applying"), postfix: hook("Applied"));
      harmony.Patch(typeof(br5).GetMethod("c", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null,
        new[] { typeof(els) }, null), postfix: hook("Removed"));
      harmony.Patch(typeof(els).GetMethod("o", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null),
        postfix: hook("TurnTick"));
      harmony.Patch(typeof(els).GetMethod("e", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(double) }, null),
        postfix: hook("TimeTick"));
      harmony.Patch(typeof(br5).GetMethod("b", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null),
        prefix: hook("LoopStart"), finalizer: hook("LoopEnd"));
      harmony.Patch(typeof(br5).GetMethod("a", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(double), typeof(bool) }, null),
        prefix: hook("LoopStart"), finalizer: hook("LoopEnd"));

      harmony.Patch(typeof(amm).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
        .First(x => x.Name == "a" && x.DeclaringType == typeof(amm) && x.GetParameters().Length == 1
          && x.GetParameters()[0].ParameterType == typeof(cku)), postfix: hook("ScreenClosed"));
    }

    private static StatusApply Change(br5 effects, els e) {
      // Sets the fields directly, so the property clamps are not applied. The stored value is
      // divided by 5000, so 12500 becomes 2.5 turns.
      return new StatusApply {
        Character = Combat.OfData(Owner.GetValue(effects) as efk),
        Code = e.l(), Name = e.ah() ?? e.y8(), turns = e.q() / 5000.0, stacks = e.t()
      };
    }

    private static StatusChange Changed(br5 effects, els e) {
      return new StatusChange {
        Character = Combat.OfData(Owner.GetValue(effects) as efk),
        Code = e.l(), Name = e.ah() ?? e.y8(), Turns = e.q() / 5000.0, Stacks = e.t()
      };
    }

    /// <summary>
    /// One answer per thread, waiting for the next Applying call on that thread.
    /// </summary>
    [ThreadStatic]
    private static StatusApply decided;

    /// <summary>
    /// Runs the applying handlers for an effect about to be applied, and returns
    /// what they chose; null when no handler is registered.
    /// </summary>
    internal static StatusApply Ask(Character who, string code, string name, double turns, int stacks) {
      // Returns null when nothing is registered, so callers can tell that no handler ran.
      if (!StatusEffects.Applying.Any) return null;
      // Inputs are clamped the same way the properties are: -1 turns becomes 0 and 0 stacks
      // becomes 1.
      StatusApply c = new StatusApply { Character = who, Code = code, Name = name, turns = Math.Max(0d, turns), stacks = Math.Max(1, stacks) };
      try { StatusEffects.Applying.Run(h => h(c)); } catch (Exception ex) { Log.Warn("effects: " + ex.Message); }
      return c;
    }

    internal static void Decided(StatusApply c) { decided = c; }

    private static bool Applying(br5 __instance, els __0, ref ea4 __result) {
      // An answer already given for this effect is applied, not asked again.
      StatusApply kept = decided;
      // Cleared before checking, so a stored answer serves one call at most, even when its code
      // does not match.
      decided = null;
      // A cancelled stored answer is not applied here. The code falls through and runs the
      // handlers again.
      if (kept != null && __0 != null && kept.Code == __0.l() && !kept.Cancelled) {
        // Converted back by multiplying by 5000, so 2.5 turns becomes 12500, and written only if
        // it differs.
        int t = (int)Math.Round(kept.turns * 5000.0);
        if (t != __0.q()) __0.e(t);
        if (kept.stacks != __0.t()) __0.c(kept.stacks);
        return true;
      }
      if (!StatusEffects.Applying.Any || __0 == null) return true;
      try {
        StatusApply c = Change(__instance, __0);
        StatusEffects.Applying.Run(h => h(c));
        // Returning false skips the game's method, and Prevent becomes its result.
        if (c.Cancelled) { __result = ea4.Prevent; return false; }
        int turns = (int)Math.Round(c.turns * 5000.0);
        if (turns != __0.q()) __0.e(turns);
        if (c.stacks != __0.t()) __0.c(c.stacks);
      } catch (Exception ex) { Log.Warn("effects: " + ex.Message); }
      return true;
    }

    private static void Applied(br5 __instance, els __0, ea4 __result) {
      // Only Apply and Renew results are reported, so a cancelled application raises no Applied.
      if (!StatusEffects.Applied.Any || __0 == null || (__result != ea4.Apply
          && __result != ea4.Renew)) return;
      try {
        StatusChange c = Changed(__instance, __0);
        StatusEffects.Applied.Run(h => h(c));
      } catch (Exception ex) { Log.Warn("effects: " + ex.Message); }
    }

    private static void Removed(br5 __instance, els __0) {
      if (!StatusEffects.Removed.Any || __0 == null) return;
      try {
        StatusChange c = Changed(__instance, __0);
        StatusEffects.Removed.Run(h => h(c));
      } catch (Exception ex) { Log.Warn("effects: " + ex.Message); }
    }

    private static void LoopStart() { StatusEdit.Looping++; }

    private static Exception LoopEnd(Exception __exception) {
      try { StatusEdit.LoopDone(); }
      catch (Exception ex) { Log.Warn("effects: " + ex.Message); }
      // The exception is returned unchanged, so an exception from the original method still
      // reaches its caller.
      return __exception;
    }

    // One tick, from either route: a passing turn, or passing time.
    private static void TurnTick(els __instance) {
      try { Tick(__instance); }
      catch (Exception ex) { PatchGuard.Failed("StatusEffects.TurnTick", ex); }
    }

    private static void TimeTick(els __instance, bool __result) {
      // A time tick counts only when the original method returned true.
      try { if (__result) Tick(__instance); }
      catch (Exception ex) { PatchGuard.Failed("StatusEffects.TimeTick", ex); }
    }

    private static void Tick(els e) {
      if (!StatusEffects.Ticked.Any || e.l() == null) return;
      // If the Context property was not found, or has no data, no tick is reported.
      ll context = Context == null ? null : Context.GetValue(e) as ll;
      efk data = context == null ? null : context.a();
      if (data == null) return;

      StatusTick t = new StatusTick { Character = Combat.OfData(data), Code = e.l(), Stacks = e.t(),
        TurnsLeft = e.q() == 0 ? 0 : e.ae() / 5000.0, Effect = new StatusEffect(e, data.a7()) };
      StatusEffects.Ticked.Run(h => h(t));
    }

    /// <summary>
    /// Starts at 0 until Known or a screen close sets it.
    /// </summary>
    private static int lastLevel;

    // Reported when the character screen closes with a level that differs from
    // the last one known, not whenever the level rises by any route.
    private static void ScreenClosed(amm __instance, cku __0) {
      try {
        iw screen = __instance as iw;
        Character player = World.Player;
        // Acts only when the argument is cku.Left, the screen is an iw, its h() is a9m.Character,
        // and the player has stats.
        if (screen == null || player == null || !player.HasStats || __0 != cku.Left || screen.h() != a9m.Character) return;
        int level = player.Level;
        if (level != lastLevel && Progression.LeveledUp.Any) {
          LevelUp l = new LevelUp { Character = player, Level = level };
          Progression.LeveledUp.Run(h => h(l));
        }
        // Updated even when no handler is registered, so a handler added later is not given an
        // earlier change.
        lastLevel = level;
      } catch (Exception ex) { Log.Warn("levels: " + ex.Message); }
    }

    // Saving or loading an already-levelled character must not read as levels
    // being gained.
    internal static void Known(int level) { lastLevel = level; }
  }
}
