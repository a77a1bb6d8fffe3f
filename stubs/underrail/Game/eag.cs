/*
 * Stand-in for the game's type eag (not the real game): the ability to pick a pocket.
 */
public class eag : c3n
{
}
