/*
 * Stand-in for the game's type d3e (not the real game): a bonus a feat or an effect gives a
 * character's stats; each kind of bonus is a subclass holding its amount. Adds(stat) is what it
 * adds to the ability or skill of that name when the sheet is rebuilt.
 */
public abstract class d3e
{
    /// <summary>What the bonus adds to the named ability or skill; 0 when it is not for it.</summary>
    public virtual int Adds(string stat) { return 0; }
}
