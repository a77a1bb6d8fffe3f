/*
 * Stand-in for the game's type dr3 (not the real game): where the game's resources are reached:
 * a() is the resource service (cne) the game registered, or null before it has.
 */
public static class dr3
{
    /// <summary>The game's resources.</summary>
    public static cne a() { return bpo.GetService<cne>(); }
}
