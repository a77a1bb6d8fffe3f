/*
 * Stand-in for the game's type ale (not the real game): the movement aspect of a creature's
 * entity. It takes walking orders: to a tile (a), to an exit on a tile (a(tile, exit)) or up to a
 * thing within reach (b). The order given is the tile walked to; it stays until the next one.
 */
public class ale : Ouroboros.Common.Aspects.Aspect<c5x>
{
    private ak1 destination;
    private ya exit;
    private double within;

    public ale(c5x owner) : base(owner) { }

    /// <summary>Orders a walk to the tile, to stop within so many tiles of it; the tile walked
    /// to, or null when there is none.</summary>
    public ak1 a(ak1 tile, double stopWithin, int speed, int reserve, bool run)
    {
        if (tile == null) return null;
        destination = tile;
        within = stopWithin;
        exit = null;
        return tile;
    }

    /// <summary>Orders a walk to the tile and out through the exit on it.</summary>
    public ak1 a(ak1 tile, ya through)
    {
        if (tile == null) return null;
        destination = tile;
        within = 0;
        exit = through;
        return tile;
    }

    /// <summary>Orders a walk up to a thing, to stop within reach of it; the tile walked to, or
    /// null when the thing stands on none.</summary>
    public ak1 b(c5x target, float reach, int speed, bool adjacent, object then)
    {
        aud area = target == null ? null : target.ag();
        var at = target == null ? default(Microsoft.Xna.Framework.Vector3) : target.aj();
        ak1 tile = area == null ? null : area.b((int)at.X, (int)at.Y);
        if (tile == null) return null;
        destination = tile;
        within = adjacent ? 1 : reach;
        exit = null;
        return tile;
    }
}
