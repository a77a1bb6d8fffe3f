/*
 * Stand-in for the game's type c9b (not the real game): how an attempt on a lock came out.
 */
public enum c9b
{
    Failed,
    Success,
}
