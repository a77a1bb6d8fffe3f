/*
 * Carries status-effect details to handlers, and edits an effect list without disturbing loops
 * over it. StatusApply is editable and can be cancelled, StatusChange reports, and StatusTick also
 * exposes the effect. Removals requested while a loop is running are queued and carried out when
 * the outermost loop ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
  /// <summary>
  /// Handlers edit this. Turns is clamped to zero or more and Stacks to one or more, so setting
  /// Stacks to 0 stores 1.
  /// </summary>
  public sealed class StatusApply : Cancellable {
    internal double turns;
    internal int stacks;

    internal StatusApply() { }

    public Character Character { get; internal set; }
    public string Code { get; internal set; }
    public string Name { get; internal set; }
    public double Turns { get { return turns; } set { turns = Math.Max(0d, value); } }
    public int Stacks { get { return stacks; } set { stacks = Math.Max(1, value); } }
  }

  public sealed class StatusChange {
    internal StatusChange() { }

    public Character Character { get; internal set; }
    public string Code { get; internal set; }
    public string Name { get; internal set; }
    public double Turns { get; internal set; }
    public int Stacks { get; internal set; }
  }

  public sealed class StatusTick {
    internal StatusTick() { }

    public Character Character { get; internal set; }
    public string Code { get; internal set; }
    public int Stacks { get; internal set; }
    public double TurnsLeft { get; internal set; }

    /// <summary>
    /// What it actually is, for editing its damage or resistances in place.
    /// </summary>
    public StatusEffect Effect { get; internal set; }
  }

  // Removals from <c>br5</c>'s effect list are not something to do underneath
  // an enumeration of it. Nested loops share the count, so the deferred edits
  // apply only when the outermost one ends.
  internal static class StatusEdit {
    /// <summary>
    /// Queued removals, at most one entry per effect.
    /// </summary>
    private static readonly List<KeyValuePair<els, br5>> Deferred = new List<KeyValuePair<els, br5>>();

    /// <summary>
    /// Nesting depth of loops now running. It is raised and lowered around the game's loops.
    /// </summary>
    internal static int Looping;

    internal static void Remove(els e, br5 owner) {
      if (e == null || owner == null) return;
      if (Looping > 0) {
        if (!Deferred.Any(kv => kv.Key == e)) Deferred.Add(new KeyValuePair<els, br5>(e, owner));
        return;
      }
      owner.d(e);
    }

    internal static void LoopDone() {
      // An inner loop ending does nothing more. A count that has dropped below zero is reset to
      // zero.
      if (--Looping > 0) return;
      if (Looping < 0) Looping = 0;
      while (Deferred.Count > 0) {
        // The queue is copied and cleared before removing, so removals queued during this pass run
        // in the next round of the while loop.
        List<KeyValuePair<els, br5>> pending = Deferred.ToList();
        Deferred.Clear();
        foreach (KeyValuePair<els, br5> kv in pending) kv.Value.d(kv.Key);
      }
    }

    // <c>Stacks</c> and the modifiers are computed from a stored stack count, so
    // this unregisters with the value it registered with, changes it, and
    // registers again. A plain assignment leaves them describing the old count.
    internal static void SetStacks(els e, br5 owner, int stacks) {
      // Clamped to between 1 and e.y(), treated as at least 1. Example: with e.y() at 5, a request
      // of 7 gives 5, and 0 gives 1.
      int value = Math.Max(1, Math.Min(stacks, Math.Max(1, e.y())));
      // Nothing changes if the count is already this value or the effect is not in the owner's
      // list.
      if (value == e.t() || !owner.d().Contains(e)) return;
      efk owner2 = Owner == null ? null : Owner.GetValue(owner) as efk;
      // If a reflection lookup failed, only the count is set.
      if (owner2 == null || Unregister == null || Register == null) { e.c(value); return; }
      // Copied to a list before the count changes, so the unregistration uses the values that were
      // registered.
      Unregister.Invoke(owner2, new object[] { e.v().ToList() });
      e.c(value);
      Register.Invoke(owner2, new object[] { e.v(), null, null });
      owner2.bl();
    }

    private static readonly FieldInfo Owner = typeof(br5).GetField("m_a", BindingFlags.NonPublic | BindingFlags.Instance)
      ?? typeof(br5).GetField("a", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly MethodInfo Unregister = typeof(efk).GetMethod("a", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
      null, new Type[] { typeof(System.Collections.Generic.IEnumerable<d3e>) }, null);
    private static readonly MethodInfo Register = typeof(efk).GetMethod("a", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
      null, new Type[] { typeof(System.Collections.Generic.IEnumerable<d3e>), typeof(System.Object), typeof(c6m) }, null);
  }
}
