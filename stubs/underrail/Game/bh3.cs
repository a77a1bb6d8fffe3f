/*
 * Stand-in for the game's type bh3 (not the real game): the combat manager's phase; 0 before the
 * first turn, 1 while turns are taken.
 */
public enum bh3
{
    a = 0,
    b = 1
}
