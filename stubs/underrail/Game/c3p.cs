/*
 * Stand-in for the game's type c3p (not the real game): one row of the ability tab, an ability
 * and whether it can be raised now.
 */
public class c3p
{
    int points;

    public c3p(int points)
    {
        this.points = points;
    }

    /// <summary>Whether the row's ability can be raised: a point is left to spend.</summary>
    public bool a()
    {
        return points > 0;
    }
}
