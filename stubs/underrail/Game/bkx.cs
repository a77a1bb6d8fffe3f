/*
 * Stand-in for the game's type bkx (not the real game): a view of the world that layers are
 * drawn for (the world view a7m is one).
 */
public interface bkx
{
}
