/*
 * Stand-in for the game's type esc (not the real game): an effect a dialogue node runs (dzc.e()):
 * d5(context, temp) runs it and answers its outcome.
 */
public abstract class esc
{
    /// <summary>Runs the effect in the dialogue's context; the outcome.</summary>
    public abstract int d5(bq8 context, bq8 temp);
}
