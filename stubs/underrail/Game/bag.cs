/*
 * Stand-in for the game's type bag (not the real game): whom a world view measures its fog from:
 * d is the observer mask (1 is the player).
 */
public class bag
{
    public long d = 1L;
}
