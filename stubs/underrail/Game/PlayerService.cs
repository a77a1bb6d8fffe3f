/*
 * Stand-in for the game's PlayerService (not the real game): answers the player's party. The
 * party is read from the game state (cnk) at each call: its current sheet is the party's own
 * character. The game registers one in its service registry.
 */
public class PlayerService
{
    /// <summary>The player's party; null outside a game.</summary>
    public PlayerParty GetParty()
    {
        var game = bpo.GetService<cnk>();
        var sheet = game == null || game.aqu() == null ? null : game.aqu().v();
        return sheet == null ? null : new PlayerParty(sheet);
    }
}

/// <summary>The player's party, led by the player's own character.</summary>
public class PlayerParty
{
    readonly efk character;

    public PlayerParty(efk character) { this.character = character; }

    /// <summary>The player's own character.</summary>
    public efk GetCharacter() => character;
}
