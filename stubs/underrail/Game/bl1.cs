/*
 * Stand-in for the game's type bl1 (not the real game): the keeper of the zones left behind:
 * yp(key, zone, leaving) stores a zone under a key (leaving says the zone is left for good), and
 * puts its state into the save's store (bmg) beside its first level file (<key>_L1.uzl): the zone
 * with what stands in it (<key>.uzdm) and its variables (<key>.ap), each written as the game
 * writes a save's state.
 */
using System.Collections.Generic;
using System.IO;
using Ouroboros.Common.Data;

public class bl1
{
    private readonly Dictionary<string, c1a> stored = new Dictionary<string, c1a>();

    /// <summary>Stores the zone under the key.</summary>
    public void yp(string key, c1a zone, bool leaving)
    {
        stored[key] = zone;
        a(key + ".uzdm", zone);
        a(key + ".ap", zone.h());
    }

    /// <summary>Puts what is written of the object into the save's store under the file name.</summary>
    private static void a(string name, object graph)
    {
        string file = Path.GetTempFileName();
        try
        {
            CompressedSerializer.SerializeToBinaryFileCompressed(file, graph, SaveGameSerializerBinder.Instance, NameEncodeStrategyEnum.FULL, true);
            byte[] bytes = File.ReadAllBytes(file);
            bmg.b().a(Path.Combine(d5x.x, name).ToLowerInvariant(), bytes, 0, bytes.Length, null);
        }
        finally { File.Delete(file); }
    }
}
