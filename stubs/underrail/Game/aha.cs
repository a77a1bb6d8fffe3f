/*
 * Stand-in for the game's type aha (not the real game): the text feed service, by which the game
 * finds it (bpo.GetService<aha>()).
 */
public interface aha
{
}
