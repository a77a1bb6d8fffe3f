/*
 * Stand-in for the game's type azz (not the real game): the combat manager's state; 0 is no
 * combat, 1 a combat under way.
 */
public enum azz
{
    a = 0,
    b = 1
}
