/*
 * Stand-in for the game's type c2w (not the real game): a request to travel to a zone, the zone's
 * id and the entry point to arrive at.
 */
public class c2w
{
    private readonly string zone;
    private readonly string entry;

    public c2w(string zone, string entry)
    {
        this.zone = zone;
        this.entry = entry;
    }

    /// <summary>The zone's id.</summary>
    public string b() { return zone; }

    /// <summary>The entry point.</summary>
    public string c() { return entry; }
}
