/*
 * Stand-in for the game's type d39 (not the real game): the player house's logic state, kept in
 * the game's global variables: each element's state, and the state values used so far.
 */
using System.Collections.Generic;
using TimelapseVertigo.Playfield.CustomLogic.Data;

public static class d39
{
    private const string StateName = "cc_ph_houseState";
    private const string UsedName = "cc_ph_usedValues";

    /// <summary>The house's element states; a game without them starts with <paramref name="fresh"/>
    /// (a new, empty dictionary when null).</summary>
    public static Dictionary<PlayerHouseElement, string> a(cyt game, Dictionary<PlayerHouseElement, string> fresh)
    {
        var state = game.r().GetPropertyValue(StateName) as Dictionary<PlayerHouseElement, string>;
        if (state == null)
        {
            state = fresh ?? new Dictionary<PlayerHouseElement, string>();
            game.r()[StateName] = state;
        }
        return state;
    }

    /// <summary>The state values the house has been given so far.</summary>
    public static HashSet<string> a(cyt game)
    {
        var used = game.r().GetPropertyValue(UsedName) as HashSet<string>;
        if (used == null)
        {
            used = new HashSet<string>();
            game.r()[UsedName] = used;
        }
        return used;
    }
}
