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

    /// <summary>Crafts the blueprint from the items in the slots.</summary>
    public cfe i()
    {
        var components = new Dictionary<string, coh>();
        foreach (var slot in al().OfType<emy>())
        {
            if (slot.x6() != null) components[slot.d()] = slot.x6();
        }
        return b.a(crafter, components);
    }
}
