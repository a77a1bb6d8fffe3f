/*
 * Stand-in for the game's type brl (not the real game): a feat's requirement (ai8.j0()); the kinds
 * (awr, bap, c6x) say what they need through ToString.
 */
public abstract class brl
{
}
