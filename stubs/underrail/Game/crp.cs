/*
 * Stand-in for the game's type crp (not the real game): the combat manager. It holds the fighters'
 * records (d4n) in turn order and by sheet, whose turn it is, and starts and ends combats, turns
 * and rounds. A fighter's turn starts with a turn passing for its status effects; the player's
 * lasts until he ends it, another's is taken by its AI (bm6) in the combat's frame (aho). A dead
 * fighter leaves, and the combat ends once no fighter left is hostile to another. Each round
 * moves the game's turn clock on a turn. Works finds its
 * fields by type and its methods by name.
 */
using System.Collections.Generic;

public class crp : d02
{
    /// <summary>The fighters' records in turn order.</summary>
    List<d4n> h = new List<d4n>();

    /// <summary>The fighters' records by sheet.</summary>
    Dictionary<efk, d4n> j = new Dictionary<efk, d4n>();

    /// <summary>The state: none, or a combat under way.</summary>
    azz k;

    /// <summary>The phase of the combat.</summary>
    bh3 l;

    /// <summary>Whose turn it is, as an index into the order; -1 for no one.</summary>
    int m = -1;

    /// <summary>True while the combat is being ended.</summary>
    bool i;

    /// <summary>True once the combat has ended.</summary>
    bool n;

    /// <summary>Whether a combat is under way.</summary>
    public bool ahg() { return k != azz.a; }

    /// <summary>The record whose turn it is, or null.</summary>
    public d4n ahe() { return m >= 0 && m < h.Count ? h[m] : null; }

    /// <summary>The record of the fighter with this sheet, or null.</summary>
    public d4n ahu(efk sheet)
    {
        d4n found;
        return sheet != null && j.TryGetValue(sheet, out found) ? found : null;
    }

    /// <summary>Adds a fighter to the combat, starting the combat when none is under way.</summary>
    public void ahn(amc fighter, bool quiet)
    {
        if (fighter == null || fighter.aa() == null || j.ContainsKey(fighter.aa())) return;
        var entry = new d4n(this, fighter);
        h.Add(entry);
        j[fighter.aa()] = entry;
        if (ahg()) return;
        k = azz.b;
        l = bh3.b;
        n = false;
        m = 0;
        f();
    }

    /// <summary>Takes a fighter out of the combat.</summary>
    internal void a(amc fighter)
    {
        int at = h.FindIndex(e => e.b == fighter);
        if (at < 0) return;
        h.RemoveAt(at);
        if (fighter.aa() != null) j.Remove(fighter.aa());
        // The turn stays with the fighter who held it; past the end it wraps to the first.
        if (at < m) m--;
        if (m >= h.Count) m = h.Count == 0 ? -1 : 0;
    }

    /// <summary>
    /// Ends a fighter's turn and hands the turn on. With onlyCurrent set, a record that does not
    /// hold the turn is left alone; without keepPoints the points left are forfeit.
    /// </summary>
    public void ahq(d4n entry, bool voluntary, bool advance, bool startNext, bool keepPoints, bool onlyCurrent)
    {
        if (entry == null || !ahg() || (onlyCurrent && entry != ahe())) return;
        if (!keepPoints)
        {
            entry.c = 0;
            entry.d = 0;
        }
        if (!advance || h.Count == 0) return;
        m++;
        if (m >= h.Count)
        {
            c();
            m = 0;
        }
        if (startNext) f();
    }

    /// <summary>Starts the turn of the record that holds it: its points are refilled and a turn
    /// passes for its status effects.</summary>
    void f()
    {
        var entry = ahe();
        if (entry == null) return;
        entry.a();
        var sheet = entry.b == null ? null : entry.b.aa();
        if (sheet != null) sheet.a7().b();
        if (entry.b != null && entry.b.@as()) d();
        else g();
    }

    /// <summary>The player's turn has started; it lasts until the player ends it.</summary>
    void d()
    {
    }

    /// <summary>Another fighter's turn has started; its AI takes it in the combat's frame.</summary>
    void g()
    {
    }

    /// <summary>A round has ended: every fighter has had a turn, and the turn clock moves on a
    /// turn (five seconds).</summary>
    void c()
    {
        var game = bpo.GetService<cnk>();
        if (game != null && game.aqu() != null) game.aqu().b(System.TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// The combat's frame: with no one holding the turn, the first fighter's turn starts; on
    /// another's turn than the player's its AI acts, and without one, or once it is done, the turn
    /// is handed on.
    /// </summary>
    public void aho(e6d time)
    {
        if (!ahg() || h.Count == 0) return;
        var entry = ahe();
        if (entry == null)
        {
            m = 0;
            f();
            return;
        }
        if (entry.b == null || entry.b.@as()) return;
        var ai = entry.b.a8() == null ? null : entry.b.a8().GetAspect<bm6>();
        if (ai == null || ai.r7(new eds())) ahq(entry, true, true, true, false, true);
    }

    /// <summary>A fighter has died: it leaves, and the combat ends when no one left is hostile to another.</summary>
    internal void b(amc fighter)
    {
        if (!ahg() || ahu(fighter.aa()) == null) return;
        bool held = ahe() != null && ahe().b == fighter;
        a(fighter);
        if (!h.Exists(x => h.Exists(y => x.b.HostileTo(y.b)))) ahr();
        else if (held) f();
    }

    /// <summary>
    /// Asks to end the combat; true when it ended. Unless forced, it ends only on the player's own
    /// turn. Quiet asks show nothing.
    /// </summary>
    public bool ahs(bool quiet, bool force)
    {
        if (!ahg()) return false;
        var entry = ahe();
        if (!force && (entry == null || entry.b == null || !entry.b.@as())) return false;
        ahr();
        return true;
    }

    /// <summary>Ends the combat: every record is dropped.</summary>
    public void ahr()
    {
        i = true;
        try
        {
            h.Clear();
            j.Clear();
            m = -1;
            k = azz.a;
            l = bh3.a;
            n = true;
        }
        finally { i = false; }
    }
}
