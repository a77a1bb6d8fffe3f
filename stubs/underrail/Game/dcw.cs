/*
 * Stand-in for the game's type dcw (not the real game): an item collection of its own (a
 * character's bag, a shipment's items), which can also take a stack in at a given place. It
 * declares its own f and g, which hear of every stack removed and added, so that patches on them
 * touch this kind of collection only.
 */
public class dcw : dbi
{
    /// <summary>Puts a stack in at a place in the list (at the end when the place is past it).</summary>
    public void z4(int at, coh item)
    {
        items.Insert(System.Math.Max(0, System.Math.Min(at, items.Count)), item);
        g(item);
    }

    /// <summary>Told after a stack left.</summary>
    protected override void f(coh item) { base.f(item); }

    /// <summary>Told after a stack was added.</summary>
    protected override void g(coh item) { base.g(item); }
}
