/*
 * Stand-in for the game's type c8j (not the real game): the stores (merchants' stock books) by
 * id. a(id) reads the store with that id from its file, data/rules/stores/<id>.store under the
 * game's folder, each time it is asked: one "Key=Value" a line (blank lines and lines starting
 * with # are skipped):
 *   Shipment=<name> [once] [<item path>[*<count>] ...]   a shipment of those items (once: delivered once)
 */
using System;
using System.IO;

public static class c8j
{
    /// <summary>The store with that id, read from its file; null when there is no such file.</summary>
    public static p9 a(string id)
    {
        if (id == null) return null;
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "rules", "stores", id.Replace('\\', Path.DirectorySeparatorChar) + ".store");
        if (!File.Exists(file)) return null;
        var store = new p9();
        foreach (string raw in File.ReadAllLines(file))
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            if (line.Length == 0 || line.StartsWith("#") || eq < 0 || line.Substring(0, eq).Trim() != "Shipment") continue;
            string[] words = line.Substring(eq + 1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var shipment = new d6w();
            var items = new dcw();
            shipment.a(words[0]);
            shipment.a(items);
            for (int i = 1; i < words.Length; i++)
            {
                if (words[i] == "once")
                {
                    shipment.a(true);
                    continue;
                }
                string[] item = words[i].Split('*');
                coh stack = coh.Create(item[0]);
                if (stack == null) continue;
                if (item.Length > 1) stack.agh(int.Parse(item[1]));
                items.z3(stack, false);
            }
            store.b().Add(shipment);
        }
        return store;
    }
}
