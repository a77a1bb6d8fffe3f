/*
 * Stand-in for the game's type dcw (not the real game): an item collection of its own (a
 * character's bag, a shipment's items). It declares its own f and g, which hear of every stack
 * removed and added, so that patches on them touch this kind of collection only.
 */
public class dcw : dbi
{
    /// <summary>Told after a stack left.</summary>
    protected override void f(coh item) { base.f(item); }

    /// <summary>Told after a stack was added.</summary>
    protected override void g(coh item) { base.g(item); }
}
