/*
 * Stand-in for the game's type e3c (not the real game): a quest's state in the quest log:
 * a active, b completed, c failed.
 */
public enum e3c
{
    a,
    b,
    c,
}
