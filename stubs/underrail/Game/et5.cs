/*
 * Stand-in for the game's type et5 (not the real game): puts a loot bag on a tile of the zone
 * being played: an entity of that name with a container aspect (c7j) holding the items and the
 * properties aspect (a3f) that says it is a loot bag (IsLootbag), owned by
 * the owner's kind (none without one). The three switches are the game's; they change nothing here.
 */
using System.Collections.Generic;
using System.Linq;

public static class et5
{
    /// <summary>The container's entity; null when the tile is in no area of the zone being played.</summary>
    public static c5x a(ak1 tile, string name, List<coh> items, bool first, bool second, bool third, efk owner)
    {
        var game = bpo.GetService<cnk>();
        var zone = game == null ? null : game.aqw();
        var area = zone == null ? null : zone.j().FirstOrDefault(x => x.b(tile.n().X, tile.n().Y) == tile);
        if (area == null) return null;
        var entity = new c5x();
        entity.q(name);
        var container = new c7j(entity);
        container.a(owner == null ? ctz.NoOwner : ctz.Owned);
        foreach (var item in items) container.air().z3(item, true);
        entity.SetAspect<bim>(container);
        var properties = new a3f(entity);
        properties.a()["IsLootbag"] = true;
        entity.SetAspect(properties);
        entity.acs(new Microsoft.Xna.Framework.Vector3(tile.n().X, tile.n().Y, 0));
        area.a(entity);
        return entity;
    }
}
