/*
 * Stand-in for the game's type a7v (not the real game): posting a line (a combat line, an item
 * message) to the text feeds it names: a(line) hands it to the feed service.
 */
public static class a7v
{
    /// <summary>Posts the line to the feeds.</summary>
    public static void a(b2h line)
    {
        var feeds = bpo.GetService<aha>() as a96;
        if (feeds != null) feeds.a(line);
    }
}
