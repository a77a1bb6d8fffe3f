/*
 * Stand-in for the game's type bm6 (not the real game): the AI aspect of an NPC: its behaviour
 * tree, its memory of targets and places, whom it has noticed, and its turn. It sees a tile of its
 * own area within its sheet's sight range (efk.ay()); its awareness poll notices and remembers every
 * creature of its area it sees. On its turn in a fight its mind (an @or over its creature) decides.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class bm6 : Ouroboros.Common.Aspects.Aspect<c5x>
{
    el7 behaviour;
    e1k mind;
    TimeSpan? ab;
    readonly Dictionary<string, object> memory = new Dictionary<string, object>();
    readonly HashSet<amc> noticed = new HashSet<amc>();

    public bm6(c5x owner, el7 behaviour) : base(owner)
    {
        this.behaviour = behaviour;
    }

    /// <summary>What the NPC remembers, by key.</summary>
    public Dictionary<string, object> y6()
    {
        return memory;
    }

    /// <summary>Whether the NPC has noticed this character.</summary>
    public bool e(amc other)
    {
        return other != null && noticed.Contains(other);
    }

    /// <summary>Whether the NPC sees this character now (on the tile it stands on); <paramref name="remember"/> notices it when seen, and remembers where.</summary>
    public bool b(amc other, bool remember)
    {
        var body = other == null ? null : other.a8();
        var area = body == null ? null : body.ag();
        if (area == null || area != a8().ag()) return false;
        var at = body.aj();
        var seen = a(area.b((int)Math.Round(at.X), (int)Math.Round(at.Y)));
        if (!seen || !remember) return seen;
        noticed.Add(other);
        new bzv(memory).a()[((cae)body).qe()] = new blk(other, new bt4(area.Name, at), true);
        return seen;
    }

    /// <summary>Whether the NPC sees this tile: one of its own area within its sight range.</summary>
    public bool a(ak1 tile)
    {
        var self = a8();
        var area = self.ag();
        var creature = self.GetAspect<amc>();
        var sheet = creature == null ? null : creature.aa();
        if (tile == null || area == null || sheet == null) return false;
        var at = tile.n();
        if (area.b(at.X, at.Y) != tile) return false;
        var from = self.aj();
        double dx = at.X - from.X, dy = at.Y - from.Y;
        return dx * dx + dy * dy <= sheet.ay() * sheet.ay();
    }

    /// <summary>The awareness poll of a turn: every other creature of the area the NPC sees is noticed.</summary>
    void a(eds turn)
    {
        var area = a8().ag();
        if (area == null) return;
        foreach (var other in area.d().OfType<c5x>().Where(x => x != a8()).Select(x => x.GetAspect<amc>()).Where(x => x != null).ToList())
            b(other, true);
    }

    /// <summary>The NPC's AI turn: awareness first, then its decisions; true when the turn is over.</summary>
    public bool r7(eds turn)
    {
        a(turn);
        if (mind == null) mind = new @or(a8().GetAspect<amc>());
        return mind.avi();
    }
}
