/*
 * Stand-in for the game's type e1k (not the real game): an NPC's mind in a fight: the creature it
 * steers (g()), that creature's memory (c()), and its turn (avi()): the step its behaviour takes
 * (a target scan, bq1, unless a kind of mind decides otherwise), and with a target found it attacks
 * it (the Attack ability through cp.b); either way one act ends the turn.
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

    /// <summary>Takes the NPC's turn; true when the turn is over.</summary>
    public bool avi()
    {
        var sheet = creature == null ? null : creature.aa();
        var scan = sheet == null || !sheet.v() ? null : Step() as bq1;
        if (scan == null || c() == null) return true;
        scan.f7();
        var target = new bzv(c().y6()).g();
        if (target != null && target.a8() != null) cp.b(new eu7(dgk.Get<Attack>(), null), creature.a8(), target.a8());
        return true;
    }

    /// <summary>The step the NPC's behaviour takes this turn.</summary>
    protected virtual abg Step()
    {
        return new bq1(this);
    }
}
