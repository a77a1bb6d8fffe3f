/*
 * Stand-in for the game's type brl (not the real game): a feat's requirement (ai8.j0()); the kinds
 * (awr, bap, c6x) say what they need through ToString and whether a character meets it (MetBy).
 */
public abstract class brl
{
    /// <summary>Whether the character meets the requirement.</summary>
    public abstract bool MetBy(efk character);
}
