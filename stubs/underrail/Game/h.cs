/*
 * Stand-in for the game's type h (not the real game): the attitude one side holds toward another,
 * from hostile (a, 0) through unfriendly (b), neutral (c) and friendly (d) to ally (e, 4), as Works
 * maps it onto its Attitude values.
 */
public enum h
{
    a,
    b,
    c,
    d,
    e
}
