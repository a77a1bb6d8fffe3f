/*
 * Stand-in for the game's type ces (not the real game): a() is the game object (cnk), as the
 * game's registry holds it.
 */
public static class ces
{
    /// <summary>The game object, or null before it starts.</summary>
    public static cnk a() { return bpo.GetService<cnk>(); }
}
