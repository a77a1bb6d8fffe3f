/*
 * Stand-in for the game's type e2b (not the real game): the flags of a c5x entity. Works reads
 * and writes them as numbers; the value-8 bit marks the player.
 */
[System.Flags]
public enum e2b
{
    /// <summary>The player's entity.</summary>
    d = 8
}
