/*
 * Stand-in for the game's type e1k (not the real game): an NPC's mind in a fight: the creature it
 * steers (g()), that creature's memory (c()), and its turn (avi()).
 */
public class e1k
{
    private amc creature;

    public e1k() { }

    public e1k(amc creature)
    {
        this.creature = creature;
    }

    /// <summary>The NPC's creature, or null.</summary>
    public amc g() { return creature; }

    /// <summary>The NPC's memory (the AI aspect of its entity), or null.</summary>
    public bm6 c()
    {
        return creature == null || creature.a8() == null ? null : creature.a8().GetAspect<bm6>();
    }

    /// <summary>Takes the NPC's turn; true when the turn is over. The stand-in's NPCs have nothing to do, so the turn ends.</summary>
    public bool avi()
    {
        return true;
    }
}
