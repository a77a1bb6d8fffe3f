/*
 * Stand-in for the game's type dnh (not the real game): a dialog condition, asked with the
 * dialog's context.
 */
public abstract class dnh
{
    /// <summary>Whether the condition holds in the given context.</summary>
    public abstract bool cw(bq8 context, bq8 temp);
}
