/*
 * Stand-in for the game (not the real game): a light source on the map, as a light stamp (c3y)
 * names it; aej() is its light.
 */
public class ae7
{
    private readonly ae8 light;

    public ae7(ae8 light)
    {
        this.light = light;
    }

    /// <summary>The light it gives.</summary>
    public ae8 aej() { return light; }
}
