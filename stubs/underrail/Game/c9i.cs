/*
 * Stand-in for the game's type c9i (not the real game): a status effect made from data (Works
 * makes its mods' effects with it): a name and the stat bonuses it gives. Source, icon, sound and
 * description are taken but nothing reads them back.
 */
using System.Collections.Generic;

public class c9i : els
{
    private readonly d3e[] bonuses;

    public c9i(string source, string name, string icon, d3e[] bonuses, string sound, string description, int duration)
        : base(null, name)
    {
        this.bonuses = bonuses ?? new d3e[0];
        Duration = duration;
    }

    public override IEnumerable<d3e> v() { return bonuses; }
}
