/*
 * Stand-in for the game's type ctz (not the real game): who owns a container; NoOwner for one
 * anyone may take from.
 */
public enum ctz
{
    NoOwner,
    Owned
}
