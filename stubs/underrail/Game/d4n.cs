/*
 * Stand-in for the game's type d4n (not the real game): one fighter's record in a battle, its
 * action and movement points for the turn.
 */
public class d4n
{
    // What a turn starts with.
    const double TurnActionPoints = 50;
    const double TurnMovementPoints = 0;

    public crp e;
    public amc b;
    public double c;
    public double d;

    public d4n(crp manager, amc fighter)
    {
        e = manager;
        b = fighter;
    }

    /// <summary>Gives the fighter the points a turn starts with.</summary>
    public void a()
    {
        c = TurnActionPoints;
        d = TurnMovementPoints;
    }

    /// <summary>Ends this fighter's turn, of its own will, and hands the turn on.</summary>
    public void f()
    {
        if (e != null) e.ahq(this, true, true, true, false, true);
    }
}
