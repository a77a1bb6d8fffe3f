/*
 * Stand-in for the game's type d67 (not the real game): the service the game registers once it
 * has read its installed expansions.
 */
public interface d67
{
}
