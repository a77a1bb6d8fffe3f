/*
 * Stand-in for the game's type cyt (not the real game): the state of the game being played: the
 * player's sheet, the difficulty, the global variables, the quest log, the current zone, the
 * world and turn clocks, and the factions' attitudes toward each other.
 */
using System;
using System.Collections.Generic;
using Ouroboros.Common.Data;
using TimelapseVertigo.Rules;

public class cyt : GameStateRules
{
    readonly PropertyCollection variables = new PropertyCollection();
    readonly bmw quests = new bmw();
    readonly Dictionary<string, Dictionary<string, h>> factions = new Dictionary<string, Dictionary<string, h>>();
    au2 player;
    c1a zone;
    GameDifficulty difficulty = GameDifficulty.Normal;
    TimeSpan worldTime;
    TimeSpan turnTime;

    /// <summary>The global variables.</summary>
    public PropertyCollection r()
    {
        return variables;
    }

    /// <summary>The faction definitions: each faction's attitude toward the others, by name.</summary>
    public Dictionary<string, Dictionary<string, h>> ac()
    {
        return factions;
    }

    /// <summary>The quest log.</summary>
    public bmw t()
    {
        return quests;
    }

    /// <summary>The player's sheet.</summary>
    public au2 v()
    {
        return player;
    }

    public void a(au2 sheet)
    {
        player = sheet;
    }

    /// <summary>The player character, as game text reads it.</summary>
    public au2 e()
    {
        return player;
    }

    /// <summary>The zone the player is in.</summary>
    public c1a c()
    {
        return zone;
    }

    public void a(c1a current)
    {
        zone = current;
    }

    public GameDifficulty i()
    {
        return difficulty;
    }

    /// <summary>The difficulty, as a character file records it.</summary>
    public GameDifficulty m()
    {
        return difficulty;
    }

    public void a(GameDifficulty d)
    {
        difficulty = d;
    }

    /// <summary>Game time passed in the world.</summary>
    public TimeSpan p()
    {
        return worldTime;
    }

    /// <summary>Game time passed in turn-based combat.</summary>
    public TimeSpan o()
    {
        return turnTime;
    }

    /// <summary>Moves the world clock on.</summary>
    public void a(TimeSpan elapsed)
    {
        worldTime += elapsed;
    }

    /// <summary>Moves the turn clock on.</summary>
    public void b(TimeSpan elapsed)
    {
        turnTime += elapsed;
    }
}
