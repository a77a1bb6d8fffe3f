/*
 * Stand-in for the game's type bnd (not the real game): a world view's fog of war; a is its mode
 * (edg.b shrouds what the observer has not seen).
 */
public class bnd
{
    public edg a;
}
