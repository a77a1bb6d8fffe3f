/*
 * Stand-in for the game's type bmd (not the real game): one piece of rolled loot: the item (a())
 * and where it goes when picked up (an equip mode).
 */
using System;

public class bmd
{
    private readonly coh item;
    private readonly Enum equip;

    public bmd(coh item, Enum equip)
    {
        this.item = item;
        this.equip = equip;
    }

    /// <summary>The item.</summary>
    public coh a() { return item; }
}
