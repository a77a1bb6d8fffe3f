/*
 * Stand-in for the game's type or (not the real game): an NPC's combat behaviour: its root branch
 * choice (j), the branch it takes to flee (k), and the creature it perceives as its target (g()).
 */
public class @or : e1k
{
    private fh j;
    private abg k;
    private amc target;

    /// <summary>The perceived target, or null.</summary>
    public amc g() { return target; }
}
