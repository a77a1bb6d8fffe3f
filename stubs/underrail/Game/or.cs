/*
 * Stand-in for the game's type or (not the real game): an NPC's combat behaviour: its root branch
 * choice (j) and the branch it takes to flee (k); the creature it steers is its e1k's. It flees
 * (and so does nothing more on its turn) below a quarter of its health, else it looks for a target.
 */
public class @or : e1k
{
    private fh j;
    private abg k;

    public @or(amc creature) : base(creature)
    {
        k = new Flee(this);
        j = new fh(this);
        j.a.Add(new arr(k, npc => npc.g().aa().a6().q().zo() < npc.g().aa().a6().q().zm() / 4));
        j.a.Add(new arr(new bq1(this), null));
    }

    /// <summary>The branch the root choice takes.</summary>
    protected override abg Step()
    {
        return j.f7();
    }

    /// <summary>Running away: the stand-in's NPC ends its turn.</summary>
    class Flee : abg
    {
        public Flee(e1k npc) : base(npc) { }
    }
}
