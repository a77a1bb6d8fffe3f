/*
 * Stand-in for the game's type c3r (not the real game): something floating over an entity in the
 * world for a while (a bark's text, a damage number); the kinds derive from it.
 */
public abstract class c3r
{
}
