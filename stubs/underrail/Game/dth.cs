/*
 * Stand-in for the game's type dth (not the real game): a check on a faction's armour: jh(context)
 * answers it for the player. Wears(mark) tells whether the player has on an item whose code holds
 * the faction's mark (cb2 CAU, enj Tchortist, e7c Gray Army).
 */
using System;
using System.Linq;

public abstract class dth
{
    public abstract bool jh(object context);

    /// <summary>Whether the player wears an item whose code holds the mark.</summary>
    protected static bool Wears(string mark)
    {
        var game = bpo.GetService<cnk>();
        var state = game == null ? null : game.aqu();
        var player = state == null ? null : state.v();
        return player != null && player.w().i().Any(x => x.agj() != null && x.agj().a5() != null
            && x.agj().a5().IndexOf(mark, StringComparison.OrdinalIgnoreCase) >= 0);
    }
}
