/*
 * Stand-in for the game's type f (not the real game): one of a character's specializations, with
 * the points put into it (c()).
 */
public class f
{
    private int points;

    /// <summary>The points put into the specialization.</summary>
    public int c() { return points; }

    public void a(int value) { points = value; }
}
