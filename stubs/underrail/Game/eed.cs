/*
 * Stand-in for the game's type eed (not the real game): the crafting window (an a9t). c() builds
 * its lists from the blueprints its crafter knows: all of them (field i), those the crafter's bag
 * can fill now (j, checked by a(blueprint)) and a row for each (k, made by c(blueprint)). b()
 * refreshes them and sets the Craft All button (e) on when anything can be crafted.
 */
using System.Collections.Generic;

public class eed : a9t
{
    private readonly e3q crafter;
    private List<cwp> i = new List<cwp>();
    private List<cwp> j = new List<cwp>();
    private Dictionary<cwp, zt> k = new Dictionary<cwp, zt>();
    private cao e = new cao();

    public eed(e3q crafter)
    {
        this.crafter = crafter;
        aox(e);
        b();
    }

    /// <summary>Builds the lists.</summary>
    private void c()
    {
        i.Clear();
        j.Clear();
        k.Clear();
        if (crafter == null) return;
        foreach (e3r known in crafter.d())
        {
            cwp blueprint = known.ao();
            if (blueprint == null) continue;
            i.Add(blueprint);
            if (a(blueprint)) j.Add(blueprint);
            k[blueprint] = c(blueprint);
        }
    }

    /// <summary>Whether the crafter's bag fills the blueprint's slots now: each slot takes the
    /// first item of the bag (the slot filter eh0 has no item test yet).</summary>
    private bool a(cwp blueprint)
    {
        var components = new Dictionary<string, coh>();
        foreach (var slot in blueprint.b())
        {
            foreach (coh item in ((efk)crafter).m().z2())
            {
                components[slot.Key] = item;
                break;
            }
        }
        return blueprint.b(components);
    }

    /// <summary>The row showing a blueprint.</summary>
    private zt c(cwp blueprint)
    {
        var row = new zt();
        row.g(blueprint.a());
        row.bm(blueprint);
        return row;
    }

    /// <summary>Refreshes the lists and the Craft All button.</summary>
    private void b()
    {
        c();
        e.ze(j.Count > 0);
    }
}
