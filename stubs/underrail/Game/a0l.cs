/*
 * Stand-in for the game's type a0l (not the real game): moving entities: a(mover, request, ..)
 * asks for travel to another zone (kept in b until the game's frame carries it out), and
 * a(entity, area, at, facing, teleport) puts an entity at a point of an area.
 */
using Microsoft.Xna.Framework;
using Ouroboros.Playfield.Space;

public static class a0l
{
    /// <summary>The travel asked for and not yet carried out; null when none.</summary>
    public static c2w b;

    /// <summary>Asks for the mover's travel to the request's zone and entry; the game's next
    /// update (d6f) carries it out.</summary>
    public static void a(c5x mover, c2w request, int delay, Point? at)
    {
        b = request;
    }

    /// <summary>Puts the entity at a point of the area, turned to the facing when one is given.</summary>
    public static void a(c5x entity, aud area, Vector3 at, HorizontalDirection? facing, bool teleport)
    {
        if (entity.ag() != area)
        {
            entity.an();
            area.a(entity);
        }
        entity.acs(at);
        if (facing.HasValue) entity.a(facing.Value);
    }
}
