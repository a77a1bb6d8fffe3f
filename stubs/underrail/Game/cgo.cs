/*
 * Stand-in for the game's type cgo (not the real game): one component slot of a blueprint: which
 * items fit (a, an item filter), whether the slot may stay empty (b), its label (c) and how many
 * it takes (d), with the slot's share of the result's quality (e) and its look flags.
 */
public class cgo
{
    public eh0 a;
    public bool b;
    public string c;
    public int d;
    public float e;
    public bool f;
    public bool g;
    public string h;

    public cgo(eh0 filter, string label, bool optional, int count, float qualityShare, bool hidden, bool keepsItem, string tooltip)
    {
        a = filter;
        c = label;
        b = optional;
        d = count;
        e = qualityShare;
        f = hidden;
        g = keepsItem;
        h = tooltip;
    }
}
