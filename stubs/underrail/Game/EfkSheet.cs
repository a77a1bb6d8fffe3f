/*
 * Stand-in for the game (not the real game): the part of a character's sheet (efk) that holds its
 * name, bag, gear and bonus list (the field z, read by reflection) with the rebuild (bl), under the
 * game's names and the readable ones Works' Inventory uses. A separate base because efk also has
 * a method z(). The sheet kinds derive from efk: au2 (a sheet like the player's), Player, e3q.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using TimelapseVertigo.Rules.Characters;

public abstract class EfkSheet
{
    /// <summary>How many quick slots the gear has.</summary>
    protected const int QuickSlots = 4;

    protected readonly dcw bag = new dcw();
    protected readonly acd gear = new acd();

    /// <summary>The bonuses and effects the last rebuild gathered (efk.ak()).</summary>
    protected readonly List<RequirementRestrictedElementContainer<d3e>> z = new List<RequirementRestrictedElementContainer<d3e>>();

    public string Name { get; set; }

    /// <summary>The character's bag.</summary>
    public dbi DefaultInventory => bag;

    /// <summary>The character's bag.</summary>
    public dcw m() => bag;

    /// <summary>The character's gear.</summary>
    public acd w() => gear;

    /// <summary>The quick slot count.</summary>
    public int n() => QuickSlots;

    /// <summary>Rebuilds the character's values (after a change of gear, feats or stats); the
    /// sheet (efk) declares it, as Works patches it there.</summary>
    public abstract void bl();

    /// <summary>
    /// The stacks of the item code the character holds, at most <paramref name="max"/> of them:
    /// the bag's first, then (with <paramref name="includeGear"/>) what is worn.
    /// </summary>
    public IEnumerable<coh> GetStacks(string code, int max, bool includeGear)
    {
        IEnumerable<coh> all = bag.z2();
        if (includeGear) all = all.Concat(gear.i());
        return all.Where(i => i.Definition != null && i.Definition.ItemCode == code).Take(max).ToList();
    }

    /// <summary>
    /// Takes <paramref name="stacks"/> of the item code out of the bag, splitting a stack when
    /// it holds more, and returns them as one loose stack; null when none was taken. Without
    /// <paramref name="partial"/>, nothing is taken unless the bag holds all of them.
    /// </summary>
    public coh Withdraw(string code, int stacks, bool partial)
    {
        var found = bag.z2().Where(i => i.Definition != null && i.Definition.ItemCode == code).ToList();
        if (found.Count == 0 || !partial && found.Sum(i => i.Stacks) < stacks) return null;
        coh taken = null;
        var count = 0;
        foreach (var stack in found)
        {
            if (count >= stacks) break;
            var n = Math.Min(stack.Stacks, stacks - count);
            if (taken == null) taken = stack.Copy();
            if (n == stack.Stacks) bag.Remove(stack);
            else stack.SetStacks(stack.Stacks - n);
            count += n;
        }
        taken.SetStacks(count);
        return taken;
    }
}
