/*
 * Stand-in for the game's type dhn (not the real game): the notes window.
 */
public class dhn : a9t
{
}
