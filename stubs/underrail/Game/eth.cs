/*
 * Stand-in for the game's type eth (not the real game): where an NPC is sent to look, from what
 * its AI remembers under ddq.an: g() reads a place (bt4: an area by name and a point in it), f()
 * an entity (the tile it stands on). Either gives null when the memory holds the other kind.
 */
using System.Linq;

public static class eth
{
    /// <summary>The tile of the place the NPC is to investigate, or null.</summary>
    public static ak1 g(bm6 npc)
    {
        object memory;
        var place = npc.y6().TryGetValue(ddq.an, out memory) ? memory as bt4 : null;
        var own = npc.a8() == null ? null : npc.a8().ag();
        if (place == null || own == null) return null;
        var area = own.Name == place.a() ? own : own.i().j().FirstOrDefault(x => x.Name == place.a());
        return area == null ? null : area.b((int)place.b().X, (int)place.b().Y);
    }

    /// <summary>The tile of the entity the NPC is to investigate, or null.</summary>
    public static ak1 f(bm6 npc)
    {
        object memory;
        var entity = npc.y6().TryGetValue(ddq.an, out memory) ? memory as b0b : null;
        var area = entity == null ? null : entity.ag();
        return area == null ? null : area.b((int)entity.aj().X, (int)entity.aj().Y);
    }
}
