/*
 * Stand-in for the game's type abg (not the real game): a node of an NPC's behaviour, which
 * knows the NPC whose behaviour it is.
 */
public abstract class abg
{
    private readonly e1k npc;

    protected abg(e1k npc) { this.npc = npc; }

    /// <summary>The NPC.</summary>
    public e1k b() { return npc; }
}
