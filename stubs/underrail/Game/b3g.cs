/*
 * Stand-in for the game's type b3g (not the real game): the ground beside an open inventory, a
 * place items are dropped on: yb(item, ..) takes the item out of its owner's bag onto the ground
 * and gives back what stays in hand (null when it was dropped, the item when it was not in the
 * bag).
 */
using System.Collections.Generic;

public class b3g : euz, ebk
{
    private readonly efk owner;
    private readonly List<coh> ground = new List<coh>();

    public b3g(efk owner)
    {
        this.owner = owner;
    }

    /// <summary>Drops the item on the ground; what stays in hand.</summary>
    public coh yb(coh item, bool wholeStack)
    {
        if (!owner.m().z5(item)) return item;
        ground.Add(item);
        return null;
    }
}
