/*
 * Stand-in for the game's type d02 (not the real game): the service type the combat manager (crp)
 * is registered under.
 */
public interface d02
{
}
