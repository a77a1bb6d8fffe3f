/*
 * Stand-in for the game's type a96 (not the real game): the text feeds (the log among them): each
 * feed keeps its lines. a(line) adds a line to every feed it names; v8() is the feeds' font.
 */
using System.Collections.Generic;

public class a96 : aha
{
    private readonly string font;
    private readonly Dictionary<string, List<ecs>> feeds = new Dictionary<string, List<ecs>>();

    public a96(string font)
    {
        this.font = font;
    }

    /// <summary>The font the feeds write with.</summary>
    public string v8() { return font; }

    /// <summary>Adds the line to each feed it names.</summary>
    public void a(b2h line)
    {
        foreach (var name in line.b())
        {
            List<ecs> lines;
            if (!feeds.TryGetValue(name, out lines)) feeds[name] = lines = new List<ecs>();
            lines.Add(line.se());
        }
    }
}
