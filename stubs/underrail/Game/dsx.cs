/*
 * Stand-in for the game's type dsx (not the real game): hands out the player's sheet: the sheet
 * of the game being played, as it is now (null outside a game).
 */
using Ouroboros.Common;

public class dsx : IProvider<efk>
{
    public efk Value
    {
        get
        {
            var game = bpo.GetService<cnk>();
            var state = game == null ? null : game.aqu();
            return state == null ? null : state.v();
        }
    }
}
