/*
 * Stand-in for the game's type bb3 (not the real game): the ability to disarm a trap, as the
 * game's rules hold it.
 */
public class bb3 : c3n
{
}
