/*
 * Stand-in for the game's type ery (not the real game): the loot aspect of a container or body:
 * it rolls its loot once, with its roller (f), into the body's or the container's bag.
 */
public class ery : Ouroboros.Common.Aspects.Aspect<c5x>
{
    readonly c9y roller;
    bool rolled;

    public ery(c5x owner, c9y roller) : base(owner)
    {
        this.roller = roller;
    }

    /// <summary>The roller the loot is rolled with.</summary>
    public c9y f()
    {
        return roller;
    }

    /// <summary>Whether the loot was rolled already.</summary>
    public bool a()
    {
        return rolled;
    }

    /// <summary>
    /// Rolls the loot, once, and gives it: the rolled items go into the bag of the creature (its
    /// sheet's) or else of the container.
    /// </summary>
    public void mx()
    {
        if (rolled) return;
        var creature = a8().GetAspect<amc>();
        var container = a8().GetAspect<bim>() as c7j;
        dbi bag = creature != null && creature.aa() != null ? creature.aa().m() : container == null ? null : container.air();
        if (bag != null && roller != null)
            foreach (var loot in roller.c())
                if (loot.a() != null) bag.z3(loot.a(), true);
        rolled = true;
    }
}
