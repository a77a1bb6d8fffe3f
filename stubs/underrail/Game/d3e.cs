/*
 * Stand-in for the game's type d3e (not the real game): a bonus a feat or an effect gives a
 * character's stats; each kind of bonus is a subclass holding its amount.
 */
public abstract class d3e
{
}
