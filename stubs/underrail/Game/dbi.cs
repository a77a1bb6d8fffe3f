/*
 * Stand-in for the game's type dbi (not the real game): a list of item stacks, with the game's own
 * member names (z2, z3, z5) beside the readable ones Works' Inventory uses (it names it Bag). A
 * character's bag (dcw) derives from it and hears of every item added (g) and removed (f).
 */
using System.Collections.Generic;

public class dbi
{
    /// <summary>The stacks held, in the order they came.</summary>
    protected readonly List<coh> items = new List<coh>();

    /// <summary>The stacks held, as a list of their own.</summary>
    public List<coh> Contents => new List<coh>(items);

    /// <summary>
    /// Takes the stack in. With <paramref name="merge"/>, its items first fill the stacks of the
    /// same code already here, up to the stack size; what is left stays in the stack, which joins
    /// the bag. A made-unique stack neither merges nor is merged into. The stack told of (g) is the
    /// one that now holds the items: the stack itself when it joined, else the last one it filled.
    /// </summary>
    public void Add(coh item, bool merge)
    {
        var stack = (coh)item;
        var holder = stack;
        var def = stack.Definition;
        if (merge && def != null && !string.IsNullOrEmpty(def.ItemCode) && def.StackSize > 1 && !stack.Branded)
            foreach (var other in items)
            {
                if (stack.Stacks == 0) break;
                if (other.Branded || other.Definition == null || other.Definition.ItemCode != def.ItemCode) continue;
                var moved = System.Math.Min(stack.Stacks, def.StackSize - other.Stacks);
                if (moved <= 0) continue;
                other.SetStacks(other.Stacks + moved);
                stack.SetStacks(stack.Stacks - moved);
                holder = other;
            }
        if (stack.Stacks > 0) items.Add(holder = stack);
        g(holder);
    }

    /// <summary>Takes this very stack out; false when it was not here.</summary>
    public bool Remove(coh item)
    {
        var stack = item as coh;
        if (stack == null || !items.Remove(stack)) return false;
        f(stack);
        return true;
    }

    /// <summary>The stacks held (the bag's own list).</summary>
    public List<coh> z2() => items;

    /// <summary>Adds a stack, merged into stacks of the same code when <paramref name="merge"/> is set.</summary>
    public void z3(coh item, bool merge) => Add(item, merge);

    /// <summary>Removes this very stack; false when it was not here.</summary>
    public bool z5(coh item) => Remove(item);

    /// <summary>Empties the bag.</summary>
    public void z7()
    {
        foreach (var i in items.ToArray()) Remove(i);
    }

    /// <summary>Told after a stack left the bag.</summary>
    protected virtual void f(coh item) { }

    /// <summary>Told after a stack was added (merged or not).</summary>
    protected virtual void g(coh item) { }

}
