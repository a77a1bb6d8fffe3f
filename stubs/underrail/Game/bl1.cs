/*
 * Stand-in for the game's type bl1 (not the real game): the keeper of the zones left behind:
 * yp(key, zone, leaving) stores a zone under a key (leaving says the zone is left for good), and
 * puts its state into the save's store (bmg) beside its first level file (<key>_L1.uzl): the zone
 * with what stands in it (<key>.uzdm) and its variables (<key>.ap), each written as the game
 * writes a save's state. yq(key) reads a zone stored under a key back from the store, as entering
 * it does.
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

    /// <summary>The zone stored under the key, read back from the save's store (<key>.uzdm, its
    /// variables with it) without the player's body it held; null when the store has none.</summary>
    public c1a yq(string key)
    {
        var data = bmg.b().d(Path.Combine(d5x.x, key + ".uzdm"));
        if (data == null) return null;
        string file = Path.GetTempFileName();
        try
        {
            using (var copy = File.Create(file)) copy.Write(data.a, (int)data.b, (int)data.c);
            var zone = CompressedSerializer.DeserializeFromBinaryFileCompressed<c1a>(file, SaveGameSerializerBinder.Instance, true);
            foreach (var area in zone.j())
                area.d().FindAll(x => x is c5x && ((c5x)x).o()).ForEach(x => x.an());
            return zone;
        }
        finally { File.Delete(file); }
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
