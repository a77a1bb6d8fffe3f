/*
 * Stand-in for the game's type ahu (not the real game): the crafting panel of one blueprint (b):
 * its component slots are its child controls, and i() crafts from what is in them.
 */
using System.Collections.Generic;
using System.Linq;

public class ahu : euz
{
    private readonly cwp b;
    private readonly efk crafter;

    public ahu(cwp blueprint, efk crafter)
    {
        b = blueprint;
        this.crafter = crafter;
    }

}
