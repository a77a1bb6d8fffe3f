/*
 * Stand-in for the game's type asp (not the real game): faction keys: a is the player's faction,
 * under which a character holds its attitude to the player.
 */
public static class asp
{
    public const string a = "Player";
}
