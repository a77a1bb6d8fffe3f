/*
 * Stand-in for the game's type bq1 (not the real game): the behaviour step that picks a target;
 * f7() runs the scan and gives the step found (field b, read by name): it keeps the NPC's current
 * target (bzv) while that one is alive, not passive and hostile, else takes the first remembered
 * one that is; with none the target is cleared and nothing is found.
 */
public class bq1 : abg
{
    /// <summary>What the last scan found, or null.</summary>
    public abg b;

    public bq1(e1k npc) : base(npc) { }

    /// <summary>Runs the scan: what it found.</summary>
    public abg f7()
    {
        var self = b().g();
        var memory = b().c();
        if (self == null || memory == null) return b = null;
        var view = new bzv(memory.y6());
        System.Func<amc, bool> fit = x => x != null && x.aa() != null && x.aa().v() && !x.aa().bb() && self.HostileTo(x);
        var target = fit(view.g()) ? view.g() : null;
        if (target == null)
            foreach (var known in view.a().Values)
                if (fit(known.e())) { target = known.e(); break; }
        view.a(target);
        return b = target == null ? null : this;
    }
}
