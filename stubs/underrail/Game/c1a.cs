/*
 * Stand-in for the game's type c1a (not the real game): a zone (a level): its id, its areas and
 * its variables. a(string) loads one from its file.
 */
using System.Collections.Generic;
using System.IO;
using Ouroboros.Common.Data;

public class c1a
{
    private readonly string id;
    private readonly List<aud> areas = new List<aud>();
    private readonly PropertyCollection variables = new PropertyCollection();

    public c1a(string id) { this.id = id; }

    /// <summary>Loads the zone in a file, named after the file; null when there is no such file.</summary>
    public static c1a a(string file)
    {
        return File.Exists(file) ? new c1a(Path.GetFileNameWithoutExtension(file)) : null;
    }

    /// <summary>The zone's id.</summary>
    public string b() { return id; }

    /// <summary>The zone's areas.</summary>
    public List<aud> j() { return areas; }

    /// <summary>The zone's variables.</summary>
    public PropertyCollection h() { return variables; }
}
