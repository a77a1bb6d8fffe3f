/*
 * Stand-in for the game's type h (not the real game): the attitude one side holds toward another,
 * from hostile (0) to ally (4), as Works maps it onto its Attitude values.
 */
public enum h
{
    Hostile,
    Unfriendly,
    Neutral,
    Friendly,
    Ally
}
