/*
 * Stand-in for the game's type c3p (not the real game): one row of the ability tab (e44): the
 * ability (j), the lowest value the row lets it go to (v, e(int) sets it), and whether it can be
 * raised now (a).
 */
public class c3p
{
    readonly to ability;
    int minimum;

    public c3p(to ability, int minimum)
    {
        this.ability = ability;
        this.minimum = minimum;
    }

    /// <summary>The row's ability.</summary>
    public to j()
    {
        return ability;
    }

    /// <summary>The lowest value the row lets the ability go to.</summary>
    public int v()
    {
        return minimum;
    }

    public void e(int value)
    {
        minimum = value;
    }

    /// <summary>Whether the row's ability can be raised: its sheet has an ability point left to spend.</summary>
    public bool a()
    {
        var sheet = ability.e() == null ? null : ability.e().re() as e3q;
        return sheet != null && sheet.g() > 0;
    }
}
