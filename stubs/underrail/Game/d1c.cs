/*
 * Stand-in for the game's type d1c (not the real game): how a container is watched; Normal for
 * one nobody guards.
 */
public enum d1c
{
    Normal,
    Guarded
}
