/*
 * Stand-in for the game's type bl9 (not the real game): the interface's layout: b() lays the
 * interface out again for the interface size in the player's settings (the style wj uses).
 */
public static class bl9
{
    /// <summary>Lays the interface out again.</summary>
    public static void b()
    {
        var game = bpo.GetService<cnk>();
        var settings = game == null ? null : game.aq1();
        if (settings != null) wj.a(settings.b().a());
    }
}
